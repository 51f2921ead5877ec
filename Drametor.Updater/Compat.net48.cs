using System.Diagnostics;

namespace Drametor.Updater;

/// <summary>The member that net48 lacks and the updater calls.</summary>
static class Compat
{
    extension(Process process)
    {
        public bool WaitForExit(TimeSpan timeout) => process.WaitForExit((int)timeout.TotalMilliseconds);
    }
}
