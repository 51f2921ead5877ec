using System.Security.Cryptography;
using System.Text.Json;

namespace Drametor.Jp.Desktop;

/// <summary>The app's local data: one <c>name.dat</c> file per name, holding JSON
/// protected with DPAPI for the current Windows user.</summary>
public sealed class LocalStore(string? folder)
{
    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalrivex", "DrametorJpAlertas");

    private readonly string folder = folder ?? DirectoryPath;

    public T? Read<T>(string name)
    {
        var path = PathOf(name);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))
            : default;
    }

    public void Write<T>(string name, T value)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(PathOf(name), ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), null, DataProtectionScope.CurrentUser));
    }

    public void Delete(string name) => File.Delete(PathOf(name));

    private string PathOf(string name) => Path.Combine(folder, name + ".dat");
}
