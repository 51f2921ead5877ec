using System.Reflection;
using System.Text.RegularExpressions;

// net48 has no regex source generator: the attribute it reads and the body it
// would generate for CentralArchive.FileName, built from the attribute at run time.
namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;

        internal static Regex Build(Type owner, string method)
        {
            var attribute = owner.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.GetCustomAttribute<GeneratedRegexAttribute>()!;
            return new Regex(attribute.Pattern, attribute.Options);
        }
    }
}

namespace Drametor.Downloads
{
    public static partial class CentralArchive
    {
        private static Regex? fileName;
        private static partial Regex FileName() => fileName ??= GeneratedRegexAttribute.Build(typeof(CentralArchive), nameof(FileName));
    }
}
