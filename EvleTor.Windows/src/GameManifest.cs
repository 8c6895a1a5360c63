/*
 * Describes the shape of a game manifest read from JSON: one top-level record for identity and
 * version, with nested records for platform, launch, servers, content and features. The
 * `property:` target puts each JsonPropertyName on the record's generated property, binding it to
 * a camelCase JSON key. So renaming a C# parameter leaves the key unchanged, while editing an
 * attribute string breaks existing manifests.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvleTor.Windows;

/// <summary>
/// SchemaVersion and ManifestVersion are separate integers, and Servers is a list, so one manifest
/// can describe several endpoints.
/// </summary>
internal sealed record GameManifest(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("manifestVersion")] int ManifestVersion,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("adapter")] string Adapter,
    [property: JsonPropertyName("requiredGameBuild")] string RequiredGameBuild,
    [property: JsonPropertyName("platform")] PlatformInfo Platform,
    [property: JsonPropertyName("launch")] LaunchInfo Launch,
    [property: JsonPropertyName("servers")] List<ServerInfo> Servers,
    [property: JsonPropertyName("content")] ContentInfo Content,
    [property: JsonPropertyName("features")] FeatureInfo Features,
    [property: JsonPropertyName("diagnostics")] DiagnosticsInfo Diagnostics);

/// <summary>
/// Both IDs are strings, so the JSON must give them as quoted text; by default, bare numbers fail
/// to deserialize.
/// </summary>
internal sealed record PlatformInfo([property: JsonPropertyName("appId")] string AppId, [property: JsonPropertyName("workshopAppId")] string WorkshopAppId);

internal sealed record LaunchInfo([property: JsonPropertyName("mode")] string Mode, [property: JsonPropertyName("steamUri")] string SteamUri);

/// <summary>
/// Port must be a JSON integer, and AdditionalUdpPorts holds any further ports beyond Port.
/// </summary>
internal sealed record ServerInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("additionalUdpPorts")] List<int> AdditionalUdpPorts,
    [property: JsonPropertyName("environment")] string Environment);

/// <summary>
/// The two expected counts are only stored here; nothing in this record checks them against real
/// content.
/// </summary>
internal sealed record ContentInfo(
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("manifest")] string Manifest,
    [property: JsonPropertyName("expectedWorkshopCount")] int ExpectedWorkshopCount,
    [property: JsonPropertyName("expectedModIdCount")] int ExpectedModIdCount);

internal sealed record FeatureInfo(
    [property: JsonPropertyName("javaMemory")] JavaMemoryInfo JavaMemory,
    [property: JsonPropertyName("projectThiccener")] ProjectThiccenerInfo ProjectThiccener);
