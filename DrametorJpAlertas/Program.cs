/*
 * Starts DRAMETOR.exe from this executable's folder with the same arguments and returns without
 * waiting for it. If the file is missing or the start fails, it shows a message and sets exit code
 * 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Executável de compatibilidade.
/// Abre o DRAMETOR.exe da mesma pasta, repassando os argumentos recebidos.
/// </summary>
internal class Program
{
    private static void Main(string[] args)
    {
        try
        {
            string targetPath = Path.Combine(AppContext.BaseDirectory, "DRAMETOR.exe");
            if (!File.Exists(targetPath))
                throw new FileNotFoundException();

            var startInfo = new ProcessStartInfo(targetPath)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory
            };
            // ArgumentList keeps each argument separate, so arguments that contain spaces reach
            // the target unchanged.
            foreach (string argument in args)
                startInfo.ArgumentList.Add(argument);

            using Process _ = Process.Start(startInfo) ?? throw new InvalidOperationException();
        }
        catch
        {
            MessageBox.Show(
                "Não foi possível abrir o DRAMETOR. Use o instalador atual do site Zalrivex.",
                "DRAMETOR");
            // A nonzero exit code tells the caller that the launch failed.
            Environment.ExitCode = 1;
        }
    }
}
