/*
 * Checks an installed game against a remote catalog and manifest, changes its Java heap limit, and
 * packs diagnostics. InspectAsync downloads the catalog, takes the single enabled game entry,
 * follows its manifest to a content list, validates both, then uses SteamDiscovery to find the
 * game and Workshop folders and grade each Workshop item. Each successful download is also saved
 * under the per-user state folder, and later runs read these copies back when the network fails.
 * ConfigureMemory and BuildDiagnostics take the manifest and state that InspectAsync returns, and
 * all three write to the shared launcher log.
 */
namespace EvleTor.Windows;

using Microsoft.Win32;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

internal sealed class LauncherService
{
    /// <summary>
    /// Entry point of every inspection; DownloadJsonAsync refuses any URI outside this scheme and
    /// host, so the manifest and content links must stay under it too.
    /// </summary>
    public static readonly Uri CatalogUri = new("https://content.gamehost.example/v1/catalog.json");
    /// <summary>
    /// Web defaults read camelCase, case-insensitive property names, for both fresh downloads and
    /// cached files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Each download gets at most 20 seconds; a timeout throws and sends InspectAsync to the cache.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Per-user folder that holds the cached JSON files, the log and the Diagnostics subfolder.
    /// </summary>
    private readonly string stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvleTor");
    public string LogPath => Path.Combine(stateRoot, "launcher.log");

    public LauncherService()
    {
        // Created before anything else so cache writes and Log never fail on a missing folder.
        Directory.CreateDirectory(stateRoot);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("EvleTor/2.0.0");
    }

    /// <summary>
    /// Falls back to the on-disk cache per stage; a failure with no cache propagates to the caller.
    /// </summary>
    public async Task<LauncherState> InspectAsync(CancellationToken cancellationToken)
    {
        var usedCache = false;
        CatalogDocument catalog;
        // Stage one: a failed download, bad host or empty JSON falls through to the cached catalog
        // and marks the result as cache-based.
        try { catalog = await DownloadJsonAsync<CatalogDocument>(CatalogUri, "catalog.json", cancellationToken); }
        catch (Exception ex) { Log("Falha no catálogo remoto, tentando cache: " + ex.Message); catalog = LoadCache<CatalogDocument>("catalog.json"); usedCache = true; }
        ValidateCatalog(catalog);
        // Single throws unless exactly one entry has this id and is enabled.
        var game = catalog.Games.Single(item => item.Id == "project-zomboid" && item.Enabled);
        GameManifest manifest; WorkshopDocument content;
        // Stage two falls back as a whole; if the manifest downloads but the content list fails,
        // the cached manifest read in the catch is the copy just saved by the successful download.
        try
        {
            manifest = await DownloadJsonAsync<GameManifest>(game.ManifestUrl, "project-zomboid-manifest.json", cancellationToken);
            // Resolved relative to the manifest URL, so "content.json" under
            // ".../pz/manifest.json" becomes ".../pz/content.json".
            var contentUri = new Uri(game.ManifestUrl, manifest.Content.Manifest);
            content = await DownloadJsonAsync<WorkshopDocument>(contentUri, "project-zomboid-content.json", cancellationToken);
        }
        catch (Exception ex)
        {
            Log("Falha no manifesto remoto, tentando cache: " + ex.Message);
            manifest = LoadCache<GameManifest>("project-zomboid-manifest.json");
            content = LoadCache<WorkshopDocument>("project-zomboid-content.json");
            usedCache = true;
        }
        ValidateManifest(manifest, content);
        var libraries = SteamDiscovery.GetLibraries();
        var gameDirectory = SteamDiscovery.FindGame(libraries, manifest.Platform.AppId);
        var workshopDirectory = SteamDiscovery.FindWorkshopRoot(libraries, manifest.Platform.WorkshopAppId);
        // A null Workshop root grades every item "Ausente" with an empty path.
        var workshops = content.Workshops.Select(item => InspectWorkshop(workshopDirectory, item.WorkshopId)).ToList();
        Log($"Verificação concluída: {workshops.Count(x => x.Status == "Instalado")}/{workshops.Count} Workshops.");
        return new LauncherState(catalog, manifest, content, gameDirectory, workshopDirectory, workshops, usedCache);
    }

    public void OpenUri(string uri) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });

    public string ConfigureMemory(GameManifest manifest, string gameDirectory)
    {
        if (string.IsNullOrWhiteSpace(gameDirectory)) throw new InvalidOperationException("Project Zomboid não foi localizado.");
        // Refuses while the 64-bit game process is running, so the file is not rewritten under it.
        if (System.Diagnostics.Process.GetProcessesByName("ProjectZomboid64").Length > 0) throw new InvalidOperationException("Feche o jogo antes de alterar a memória.");
        // Megabytes of physical memory on the machine, compared against the manifest's exclusive
        // lower bound below.
        var total = (long)(new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / 1024 / 1024);
        var requested = manifest.Features.JavaMemory.DefaultMaxMb;
        // The bound is exclusive: with 8192 configured, a machine reporting exactly 8192 MB is
        // refused.
        if (total <= manifest.Features.JavaMemory.MinTotalRamMbExclusive) throw new InvalidOperationException($"O computador precisa ter mais de {manifest.Features.JavaMemory.MinTotalRamMbExclusive / 1024} GB disponíveis para configurar {requested / 1024} GB.");
        // The JVM reads these variables at start and adds their options to the file's, so any of
        // them being set stops the change.
        foreach (var variable in new[] { "_JAVA_OPTIONS", "JAVA_TOOL_OPTIONS", "JDK_JAVA_OPTIONS" })
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(variable))) throw new InvalidOperationException("A variável global " + variable + " conflita com o ajuste de memória.");
        var path = Path.Combine(gameDirectory, "ProjectZomboid64.json");
        if (!File.Exists(path)) throw new FileNotFoundException("ProjectZomboid64.json não foi encontrado.", path);
        var text = File.ReadAllText(path, System.Text.Encoding.UTF8);
        // The main-class marker confirms the JSON is the launch file of the main executable.
        if (!text.Contains("zombie.gameStates.MainScreenState", StringComparison.Ordinal)) throw new InvalidDataException("O JSON não corresponde ao executável principal do Project Zomboid.");
        var xms = System.Text.RegularExpressions.Regex.Match(text, @"-Xms(?<value>\d+)(?<unit>[mMgG])");
        if (xms.Success)
        {
            var minMb = int.Parse(xms.Groups["value"].Value);
            if (char.ToLowerInvariant(xms.Groups["unit"].Value[0]) == 'g') minMb *= 1024;
            if (minMb > requested) throw new InvalidDataException("Xms é maior que o Xmx solicitado.");
        }
        var regex = new System.Text.RegularExpressions.Regex(@"-Xmx\d+[mMgG]");
        if (!regex.IsMatch(text)) throw new InvalidDataException("Nenhum Xmx numérico conhecido foi encontrado.");
        // Every -Xmx occurrence is rewritten in MB, so "-Xmx4g" becomes "-Xmx4096m" even when the
        // size is the same.
        var updated = regex.Replace(text, $"-Xmx{requested}m");
        // When the text is already identical, nothing is backed up or written.
        if (updated == text) return $"Memória Java já configurada em {requested / 1024} GB.";
        var backup = path + ".talvilor-backup";
        File.Copy(path, backup, true);
        // The copy is checked by SHA-256 before the original is touched.
        if (!HashesEqual(path, backup)) throw new IOException("A verificação do backup falhou.");
        var temp = path + ".talvilor-tmp";
        // Written without a BOM to a temporary file, then moved over the original in one step.
        File.WriteAllText(temp, updated, new System.Text.UTF8Encoding(false));
        File.Move(temp, path, true);
        Log($"Memória Java configurada em {requested} MB; backup: {backup}");
        return $"Memória Java configurada em {requested / 1024} GB. Backup criado.";
    }

    public string BuildDiagnostics(LauncherState? state, bool includeGameLogs)
    {
        var directory = Path.Combine(stateRoot, "Diagnostics");
        Directory.CreateDirectory(directory);
        // UTC timestamp plus the first 8 hex digits of a GUID, so two packages in the same second
        // still get different names.
        var id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
        var path = Path.Combine(directory, "Talvilor-Diagnostico-" + id + ".zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // With a null state the state fields are null and "game" is false, so a package can still
        // be built before any inspection.
        var report = new { identifier = id, createdAt = DateTimeOffset.UtcNow, version = System.Windows.Forms.Application.ProductVersion, windows = Environment.OSVersion.VersionString, architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86", catalog = state?.Catalog.CatalogVersion, manifest = state?.Manifest.ManifestVersion, cache = state?.UsedCache, game = state?.GameDirectory is not null, workshops = state?.Workshops.Count, installed = state?.Workshops.Count(x => x.Status == "Instalado"), missing = state?.Workshops.Where(x => x.Status != "Instalado").Select(x => x.Id).ToArray() };
        AddText(archive, "report.json", JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        // Only the last 2000 lines, with profile path and user name masked.
        if (File.Exists(LogPath)) AddText(archive, "launcher.log", Sanitize(Tail(LogPath, 2000)));
        if (includeGameLogs)
        {
            var zomboid = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid");
            foreach (var name in new[] { "console.txt", "coop-console.txt", "logs.zip" })
            {
                var source = Path.Combine(zomboid, name);
                // Game files over 4,000,000 bytes are skipped.
                if (File.Exists(source) && new FileInfo(source).Length <= 4000000)
                {
                    // The zip is stored as-is; text logs are trimmed and masked like the launcher
                    // log.
                    if (Path.GetExtension(source).Equals(".zip", StringComparison.OrdinalIgnoreCase)) archive.CreateEntryFromFile(source, "zomboid/" + name, CompressionLevel.Fastest);
                    else AddText(archive, "zomboid/" + name, Sanitize(Tail(source, 2000)));
                }
            }
        }
        // Disposing here finishes writing the archive so the size check below sees the final file.
        archive.Dispose();
        // Packages over 5 MiB (5,242,880 bytes) are deleted and reported as an error.
        if (new FileInfo(path).Length > 5242880) { File.Delete(path); throw new InvalidOperationException("O diagnóstico excedeu o limite de 5 MB."); }
        Log("Diagnóstico criado: " + path);
        return path;
    }

    public void Log(string message)
    {
        // Logging failures are swallowed so a locked or missing log never breaks the operation
        // being logged.
        try { File.AppendAllText(LogPath, $"{DateTimeOffset.Now:O} {Sanitize(message)}{Environment.NewLine}", System.Text.Encoding.UTF8); } catch { }
    }

    private async Task<T> DownloadJsonAsync<T>(Uri uri, string cacheName, CancellationToken cancellationToken)
    {
        // Checked before any request, so a redirected catalog or a manifest link to another host
        // is refused.
        if (uri.Scheme != Uri.UriSchemeHttps || !uri.Host.Equals("content.gamehost.example", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Origem remota não autorizada.");
        var bytes = await http.GetByteArrayAsync(uri, cancellationToken);
        // Parsed before caching, so an unreadable or null body never replaces a good cached copy.
        var value = JsonSerializer.Deserialize<T>(bytes, JsonOptions) ?? throw new InvalidDataException("JSON remoto vazio.");
        var cache = Path.Combine(stateRoot, cacheName);
        var temp = cache + ".tmp";
        // Written to a temporary file and moved into place so the cache name never holds a
        // half-written file.
        await File.WriteAllBytesAsync(temp, bytes, cancellationToken);
        File.Move(temp, cache, true);
        return value;
    }

    /// <summary>
    /// A missing or corrupt cache file throws, which is how a failure with no cache reaches the
    /// caller of InspectAsync.
    /// </summary>
    private T LoadCache<T>(string name) => JsonSerializer.Deserialize<T>(File.ReadAllBytes(Path.Combine(stateRoot, name)), JsonOptions) ?? throw new InvalidDataException("Cache inválido.");

    private static void ValidateCatalog(CatalogDocument catalog)
    {
        if (catalog.SchemaVersion != 1 || catalog.CatalogVersion < 1) throw new InvalidDataException("Versão de catálogo incompatível.");
        // Ids are compared case-insensitively, so "A" and "a" count as duplicates.
        if (catalog.Games.Count == 0 || catalog.Games.Select(x => x.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != catalog.Games.Count) throw new InvalidDataException("Catálogo vazio ou duplicado.");
        if (catalog.Games.Any(x => x.ManifestUrl.Scheme != "https" || x.ManifestUrl.Host != "content.gamehost.example")) throw new InvalidDataException("O catálogo contém origem não autorizada.");
    }

    private static void ValidateManifest(GameManifest manifest, WorkshopDocument content)
    {
        if (manifest.SchemaVersion != 1 || manifest.Id != "project-zomboid" || content.GameId != manifest.Id) throw new InvalidDataException("Manifesto incompatível.");
        // Every server must use the fixed host and a port in 1 to 65535.
        if (manifest.Servers.Count == 0 || manifest.Servers.Any(x => x.Host != "play.gamehost.example" || x.Port is < 1 or > 65535)) throw new InvalidDataException("Servidor fora da política permitida.");
        var workshopIds = content.Workshops.Select(x => x.WorkshopId).ToList();
        // The list must match the expected count and have no repeated Workshop id.
        if (workshopIds.Count != manifest.Content.ExpectedWorkshopCount || workshopIds.Distinct().Count() != workshopIds.Count) throw new InvalidDataException("Contagem de Workshops divergente.");
        // Mod ids are counted across all Workshop items after removing repeats.
        if (content.Workshops.SelectMany(x => x.ModIds).Distinct().Count() != manifest.Content.ExpectedModIdCount) throw new InvalidDataException("Contagem de Mod IDs divergente.");
    }

    private static WorkshopState InspectWorkshop(string? root, string id)
    {
        // An empty path stands for an unknown Workshop root.
        var path = root is null ? "" : Path.Combine(root, id);
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return new(id, "Ausente", path);
        // An empty folder is "Incompleto"; an enumeration error is "Inacessível".
        try { if (!Directory.EnumerateFileSystemEntries(path).Any()) return new(id, "Incompleto", path); } catch { return new(id, "Inacessível", path); }
        return new(id, "Instalado", path);
    }

    private static bool HashesEqual(string a, string b) => SHA256.HashData(File.ReadAllBytes(a)).SequenceEqual(SHA256.HashData(File.ReadAllBytes(b)));
    private static void AddText(ZipArchive archive, string name, string text) { using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open(); using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)); writer.Write(text); }
    private static string Tail(string path, int lines) => string.Join(Environment.NewLine, File.ReadLines(path).TakeLast(lines));
    /// <summary>
    /// The profile path is replaced before the user name, so a path containing the name becomes
    /// %USERPROFILE% rather than having only the name masked.
    /// </summary>
    private static string Sanitize(string value) => System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(value, System.Text.RegularExpressions.Regex.Escape(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), "%USERPROFILE%", System.Text.RegularExpressions.RegexOptions.IgnoreCase), System.Text.RegularExpressions.Regex.Escape(Environment.UserName), "%USERNAME%", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}

internal static class SteamDiscovery
{
    /// <summary>
    /// Collects Steam library folders from the registry and default install location, then from the
    /// library files of those roots.
    /// </summary>
    public static IReadOnlyList<string> GetLibraries()
    {
        var roots = new List<string>();
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) Add(roots, key?.GetValue("SteamPath") as string);
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam")) Add(roots, key?.GetValue("InstallPath") as string);
        Add(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        // Iterates a snapshot because Add grows the list; libraries found here are not scanned for
        // their own library files.
        foreach (var root in roots.ToArray())
        {
            var file = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(file)) continue;
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file), @"\""path\""\s+\""(?<path>[^\""]+)\"""))
                Add(roots, match.Groups["path"].Value.Replace(@"\\", @"\"));
        }
        return roots;
    }
    public static string? FindGame(IReadOnlyList<string> libraries, string appId)
    {
        foreach (var library in libraries)
        {
            var manifest = Path.Combine(library, "steamapps", "appmanifest_" + appId + ".acf");
            var gameDirectory = Path.Combine(library, "steamapps", "common", "ProjectZomboid");
            // A library counts only if both the app manifest and the 64-bit executable exist.
            if (File.Exists(manifest) && File.Exists(Path.Combine(gameDirectory, "ProjectZomboid64.exe"))) return gameDirectory;
        }
        return null;
    }
    /// <summary>
    /// Returns the first existing Workshop folder, otherwise the path in the first library, and
    /// null only when there are no libraries.
    /// </summary>
    public static string? FindWorkshopRoot(IReadOnlyList<string> libraries, string appId) => libraries.Select(x => Path.Combine(x, "steamapps", "workshop", "content", appId)).FirstOrDefault(Directory.Exists) ?? libraries.Select(x => Path.Combine(x, "steamapps", "workshop", "content", appId)).FirstOrDefault();
    private static void Add(List<string> values, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Normalised to a full path with backslashes so the case-insensitive duplicate check
        // compares like with like; folders that do not exist are dropped.
        path = Path.GetFullPath(path.Replace('/', '\\'));
        if (!values.Contains(path, StringComparer.OrdinalIgnoreCase) && Directory.Exists(path)) values.Add(path);
    }
}
