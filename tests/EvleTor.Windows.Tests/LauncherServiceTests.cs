/*
 * Drives LauncherService through real files, the registry and the served content. Each test
 * instance gets its own scratch folder, points the state folder and the registry library path into
 * it, and undoes both in Dispose. Tests that edit or delete served files rely on Dispose copying
 * the stub content back. Two helpers at the end find the stubs folder by walking upwards and
 * mirror a file tree.
 */
using System.IO.Compression;
using Microsoft.Win32;

namespace EvleTor.Windows.Tests;

/// <summary>
/// Runs LauncherService against the content host stand-in (stubs/content-host, started by .ci/run, serving
/// a scratch copy of stubs/content/) and a scratch copy of the sample Steam library in stubs/steam/.
/// The state folder (XDG_DATA_HOME), the served files and the SteamPath registry value are put back after
/// each test. Needs MONO_IOMAP=all under Mono, as the launcher does.
/// </summary>
public sealed class LauncherServiceTests : IDisposable
{
    /// <summary>
    /// Resolved once, by climbing from the test binary's folder until a directory containing stubs
    /// is found.
    /// </summary>
    private static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
    /// <summary>
    /// A fixed folder shared by all tests. Unlike scratch it is not unique per test, so its
    /// contents are restored rather than deleted.
    /// </summary>
    private static readonly string Served = Path.Combine(Path.GetTempPath(), "evletor-content");
    /// <summary>
    /// Unique per test instance, so separate tests do not share state or library files.
    /// </summary>
    private readonly string scratch = Path.Combine(Path.GetTempPath(), "evletor-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor overrides it, so Dispose can put it back, including a null
    /// that clears the variable.
    /// </summary>
    private readonly string? oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly object? oldSteamPath;
    private readonly string steam;

    public LauncherServiceTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(scratch, "data"));
        steam = Path.Combine(scratch, "steam");
        Copy(Path.Combine(Stubs, "steam"), steam);
        // Copy carries files only, so this empty workshop item folder has to be created
        // explicitly.
        Directory.CreateDirectory(Path.Combine(steam, "steamapps", "workshop", "content", "108600", "3000000003"));
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam");
        // Read before overwriting. A null result means the value did not exist, and Dispose turns
        // that into a delete.
        oldSteamPath = key.GetValue("SteamPath");
        key.SetValue("SteamPath", steam);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
        {
            // The false argument keeps DeleteValue from throwing when the value is already absent.
            if (oldSteamPath is null) key.DeleteValue("SteamPath", false); else key.SetValue("SteamPath", oldSteamPath);
        }
        // Overwrites the served tree with the stub copy. This undoes the edits made by the theory
        // and the deletion of v1 in the offline test.
        Copy(Path.Combine(Stubs, "content"), Served);
        Directory.Delete(scratch, true);
    }

    private string StateRoot => Path.Combine(scratch, "data", "EvleTor");
    private string GameDirectory => Path.Combine(steam, "steamapps", "common", "ProjectZomboid");

    [Fact]
    public async Task Check_online_fetches_validates_caches_and_finds_game_and_workshops()
    {
        var state = await new LauncherService().InspectAsync(CancellationToken.None);

        Assert.False(state.UsedCache);
        Assert.Equal(3, state.Catalog.CatalogVersion);
        Assert.Equal(GameDirectory, state.GameDirectory);
        Assert.Equal(new[] { "Instalado", "Instalado", "Incompleto", "Ausente" }, state.Workshops.Select(x => x.Status));
        foreach (var name in new[] { "catalog.json", "project-zomboid-manifest.json", "project-zomboid-content.json" })
            Assert.True(File.Exists(Path.Combine(StateRoot, name)), name);
    }

    [Fact]
    public async Task Check_offline_uses_the_cache_and_fails_without_one()
    {
        await new LauncherService().InspectAsync(CancellationToken.None);
        // Removing v1 leaves nothing to serve, which forces the second inspection onto the files
        // cached by the first.
        Directory.Delete(Path.Combine(Served, "v1"), true);

        var state = await new LauncherService().InspectAsync(CancellationToken.None);
        Assert.True(state.UsedCache);
        Assert.Equal(3, state.Catalog.CatalogVersion);
        Assert.Equal(4, state.Workshops.Count);

        // With the cache gone as well there is nothing to fall back on, and the call fails with
        // FileNotFoundException.
        Directory.Delete(StateRoot, true);
        await Assert.ThrowsAsync<FileNotFoundException>(() => new LauncherService().InspectAsync(CancellationToken.None));
    }

    [Theory]
    [InlineData("v1/catalog.json", "https://content.gamehost.example/v1/games", "https://elsewhere.example/v1/games", "O catálogo contém origem não autorizada.")]
    [InlineData("v1/catalog.json", "\"games\": [", "\"games\": [ { \"id\": \"PROJECT-ZOMBOID\", \"manifestUrl\": \"https://content.gamehost.example/x.json\" },", "Catálogo vazio ou duplicado.")]
    [InlineData("v1/games/project-zomboid/manifest.json", "\"host\": \"play.gamehost.example\"", "\"host\": \"other.example\"", "Servidor fora da política permitida.")]
    [InlineData("v1/games/project-zomboid/manifest.json", "\"expectedWorkshopCount\": 4", "\"expectedWorkshopCount\": 3", "Contagem de Workshops divergente.")]
    [InlineData("v1/games/project-zomboid/manifest.json", "\"expectedModIdCount\": 5", "\"expectedModIdCount\": 4", "Contagem de Mod IDs divergente.")]
    public async Task Check_refuses_bad_catalog_manifest_and_content(string file, string from, string to, string message)
    {
        var path = Path.Combine(Served, file);
        var text = File.ReadAllText(path);
        // Guards each row: if the search text were missing, Replace would change nothing and the
        // test would run against an unmodified file.
        Assert.Contains(from, text);
        File.WriteAllText(path, text.Replace(from, to));

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new LauncherService().InspectAsync(CancellationToken.None));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void Memory_rewrites_every_xmx_with_a_backup_and_refuses_what_it_must()
    {
        var service = new LauncherService();
        // Only the Java memory settings are filled; ConfigureMemory must not read the null! parts
        // for this test to pass. 8192 becomes -Xmx8192m, and as 8192 / 1024 it becomes the 8 GB in
        // the message.
        var manifest = new GameManifest(1, 1, "project-zomboid", "", "", "", null!, null!, null!, null!, new FeatureInfo(new JavaMemoryInfo(true, 8192, 1024), null!), null!);
        var json = Path.Combine(GameDirectory, "ProjectZomboid64.json");
        var original = "{\"mainClass\": \"zombie.gameStates.MainScreenState\", \"vmArgs\": [\"-Xms1g\", \"-Xmx3g\", \"-Xmx2048m\"]}";
        File.WriteAllText(json, original);

        Assert.Equal("Memória Java configurada em 8 GB. Backup criado.", service.ConfigureMemory(manifest, GameDirectory));
        // Every -Xmx is rewritten whatever its unit (3g and 2048m), while -Xms1g stays as it was.
        Assert.Equal(original.Replace("-Xmx3g", "-Xmx8192m").Replace("-Xmx2048m", "-Xmx8192m"), File.ReadAllText(json));
        Assert.Equal(original, File.ReadAllText(json + ".talvilor-backup"));
        // A second call recognises the rewritten file and reports that the setting is already in
        // place.
        Assert.Equal("Memória Java já configurada em 8 GB.", service.ConfigureMemory(manifest, GameDirectory));

        Assert.Throws<InvalidOperationException>(() => service.ConfigureMemory(manifest, null!));
        // Three inputs that must be refused: a 9g minimum heap above the 8192m target, a server
        // main class, and an -Xmx value that is not a number.
        foreach (var refused in new[] { original.Replace("-Xms1g", "-Xms9g"), original.Replace("MainScreenState", "ServerMain"), "{\"mainClass\": \"zombie.gameStates.MainScreenState\", \"vmArgs\": [\"-Xmx${max}\"]}" })
        {
            File.WriteAllText(json, refused);
            Assert.Throws<InvalidDataException>(() => service.ConfigureMemory(manifest, GameDirectory));
            // A refusal must leave the file exactly as it was written.
            Assert.Equal(refused, File.ReadAllText(json));
        }
        // Set in the process environment and cleared in finally so that later tests do not inherit
        // it.
        Environment.SetEnvironmentVariable("JAVA_TOOL_OPTIONS", "-Xmx2g");
        try { Assert.Throws<InvalidOperationException>(() => service.ConfigureMemory(manifest, GameDirectory)); }
        finally { Environment.SetEnvironmentVariable("JAVA_TOOL_OPTIONS", null); }
    }

    [Fact]
    public void Diagnostics_zip_holds_report_and_sanitised_log_and_game_logs_only_when_asked()
    {
        var service = new LauncherService();
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        service.Log("Arquivo em " + Path.Combine(profile, "jogo"));
        var zomboid = Path.Combine(profile, "Zomboid");
        var console = Path.Combine(zomboid, "console.txt");
        var hadZomboid = Directory.Exists(zomboid);
        // The test writes into the real user profile, so the earlier console file and folder state
        // is recorded for the finally block.
        var oldConsole = File.Exists(console) ? File.ReadAllBytes(console) : null;
        Directory.CreateDirectory(zomboid);
        File.WriteAllText(console, "LOG : General > jogo iniciado");
        try
        {
            using (var archive = ZipFile.OpenRead(service.BuildDiagnostics(null, true)))
            {
                // Entry order is asserted; the game console log is included only because the
                // second argument is true.
                Assert.Equal(new[] { "report.json", "launcher.log", "zomboid/console.txt" }, archive.Entries.Select(x => x.FullName));
                using var log = new StreamReader(archive.GetEntry("launcher.log")!.Open());
                var text = log.ReadToEnd();
                // The logged profile path must appear as %USERPROFILE%, never as the literal
                // profile folder.
                Assert.Contains("%USERPROFILE%", text);
                Assert.DoesNotContain(profile, text);
            }
            var withoutLogs = service.BuildDiagnostics(null, false);
            Assert.StartsWith(Path.Combine(StateRoot, "Diagnostics"), withoutLogs);
            using (var archive = ZipFile.OpenRead(withoutLogs))
                Assert.Equal(new[] { "report.json", "launcher.log" }, archive.Entries.Select(x => x.FullName));
        }
        finally
        {
            // Restores the old bytes, or deletes only the file when the folder existed beforehand,
            // or deletes the whole folder the test created.
            if (oldConsole is not null) File.WriteAllBytes(console, oldConsole);
            else if (hadZomboid) File.Delete(console);
            else Directory.Delete(zomboid, true);
        }
    }

    /// <summary>
    /// Recurses to the parent folder until stubs is found. The trailing separator is trimmed so
    /// that GetDirectoryName moves up one level.
    /// </summary>
    private static string FindStubs(string directory) =>
        Directory.Exists(Path.Combine(directory, "stubs")) ? Path.Combine(directory, "stubs") : FindStubs(Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar))!);

    private static void Copy(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Rebuilds the target path by swapping the source prefix, so from/a/b.json becomes
            // to/a/b.json. Existing files are overwritten.
            var target = to + file.Substring(from.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }
}
