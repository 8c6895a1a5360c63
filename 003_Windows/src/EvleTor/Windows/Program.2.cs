using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace EvleTor.Windows;

internal sealed record JavaMemoryInfo(bool Enabled, int DefaultMaxMb, int MinTotalRamMbExclusive);
internal sealed record ProjectThiccenerInfo(bool Enabled, string WorkshopId);
internal sealed record DiagnosticsInfo(bool Enabled, bool UploadRequiresConsent, int MaxCompressedBytes, List<string> Profiles);

internal sealed record WorkshopDocument(
    int SchemaVersion,
    string GameId,
    int Version,
    List<WorkshopEntry> Workshops);

/// <summary>
/// Record equality compares these lists by reference, so two entries with identical ModIds or
/// Requires contents are still unequal unless they share the same list instances.
/// </summary>
internal sealed record WorkshopEntry(
    int Order,
    string WorkshopId,
    string Name,
    List<string> ModIds,
    List<string> Requires,
    string Origin);

/// <summary>
/// Catalog, Manifest and Content are kept together with the resolved directories, and UsedCache
/// records whether cached data was used for this state.
/// </summary>
internal sealed record LauncherState(
    CatalogDocument Catalog,
    GameManifest Manifest,
    WorkshopDocument Content,
    string GameDirectory,
    string WorkshopDirectory,
    IReadOnlyList<WorkshopState> Workshops,
    bool UsedCache);
