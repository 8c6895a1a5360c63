/*
 * Declares the immutable records that carry catalog, game, diagnostics and Workshop data into
 * LauncherState, plus the entry point that installs crash handlers and runs Form1.
 */
namespace EvleTor.Windows;

internal sealed record CatalogDocument(
    int SchemaVersion,
    int CatalogVersion,
    string Channel,
    DateTimeOffset GeneratedUtc,
    List<CatalogGame> Games);
internal sealed record CatalogGame(
    string Id,
    string DisplayName,
    string Adapter,
    Uri ManifestUrl,
    bool Enabled);

internal sealed record JavaMemoryInfo(bool Enabled, int DefaultMaxMb, int MinTotalRamMbExclusive);
internal sealed record ProjectThiccenerInfo(bool Enabled, string WorkshopId);
internal sealed record DiagnosticsInfo(bool Enabled, bool UploadRequiresConsent, int MaxCompressedBytes, List<string> Profiles);

internal sealed record WorkshopDocument(
    int SchemaVersion,
    string GameId,
    int Version,
    List<WorkshopEntry> Workshops);

internal sealed record WorkshopEntry(
    int Order,
    string WorkshopId,
    string Name,
    List<string> ModIds,
    List<string> Requires,
    string Origin);

/// <summary>
/// Snapshot returned by InspectAsync and held by Form1; UsedCache switches the catalog label to the
/// offline-cache wording.
/// </summary>
internal sealed record LauncherState(
    CatalogDocument Catalog,
    GameManifest Manifest,
    WorkshopDocument Content,
    string GameDirectory,
    string WorkshopDirectory,
    IReadOnlyList<WorkshopState> Workshops,
    bool UsedCache);

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // CatchException mode sends UI-thread exceptions to ThreadException instead of the default
        // error dialog, and it must be set before any form is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, args) => WriteFatal(args.Exception);
        // Covers exceptions from other threads. A non-Exception object is wrapped in a generic
        // exception, so WriteFatal always receives one.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteFatal(args.ExceptionObject as Exception ?? new Exception("Falha não gerenciada."));
        Application.Run(new Form1());
    }

    private static void WriteFatal(Exception exception)
    {
        // Appends a FATAL line with a round-trip ("O") timestamp to launcher.log under local app
        // data, then shows the message. The empty catch keeps a failure while reporting from
        // raising another exception.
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
