using Microsoft.Win32;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("windows")]

namespace EvleTor.Windows;

/// <summary>
/// Top-level catalog shape, read with System.Text.Json; Games lists every title the catalog offers,
/// including entries whose Enabled flag is false.
/// </summary>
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
