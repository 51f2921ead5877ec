namespace Drametor.Updater;

/// <summary>The start-up settings that the .NET 6+ WinForms SDK generates; written out for net48.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
