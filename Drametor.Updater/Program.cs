/*
 * Opens the uninstall form when the first argument is --uninstall, otherwise the update form; each
 * receives every argument.
 */
namespace Drametor.Updater;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(args.Length > 0 && args[0] == "--uninstall"
            ? new UninstallForm(args)
            : new UpdateForm(args));
    }
}
