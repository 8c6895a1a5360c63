/*
 * Marks the assembly Windows-only and sets rendering defaults that must be applied before the
 * first window is created.
 */
using System.Runtime.Versioning;

[assembly: SupportedOSPlatform("windows")]

internal static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
