namespace EvleTor.Windows;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // Routes UI-thread exceptions to ThreadException instead of terminating, so they are
        // logged and shown.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, args) => WriteFatal(args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteFatal(args.ExceptionObject as Exception ?? new Exception("Falha não gerenciada."));
        Application.Run(new Form1());
    }

    /// <summary>
    /// Writes to the same launcher.log as LauncherService without depending on it; any failure here
    /// is swallowed so reporting cannot raise a second crash.
    /// </summary>
    private static void WriteFatal(Exception exception)
    {
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvleTor");
            Directory.CreateDirectory(root);
            File.AppendAllText(Path.Combine(root, "launcher.log"), $"{DateTimeOffset.Now:O} FATAL {exception}{Environment.NewLine}");
            MessageBox.Show(exception.Message, "Rossilândia Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch { }
    }
}
