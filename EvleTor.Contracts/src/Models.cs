/*
 * Immutable positional records describe a launcher catalog of games, each game's definition and
 * servers, and the result of inspecting a local install.
 */
using System;
using System.Collections.Generic;

namespace EvleTor.Contracts;

public sealed record LauncherCatalog(
    int SchemaVersion,
    int CatalogVersion,
    string Channel,
    DateTimeOffset GeneratedUtc,
    IReadOnlyList<GameCatalogEntry> Games);

public sealed record GameCatalogEntry(
    string Id,
    string DisplayName,
    string Adapter,
    Uri ManifestUrl,
    bool Enabled);

public sealed record GameDefinition(
    string Id,
    string DisplayName,
    string Adapter,
    string RequiredGameBuild,
    IReadOnlyList<GameServer> Servers);

/// <summary>
/// Host and Port give one endpoint, and AdditionalUdpPorts lists further UDP port numbers
/// separately.
/// </summary>
public sealed record GameServer(
    string Id,
    string DisplayName,
    string Host,
    int Port,
    IReadOnlyList<int> AdditionalUdpPorts,
    string Environment);

/// <summary>
/// Installed and Ready are separate flags, and Issues can hold several findings at once.
/// </summary>
public sealed record GameInspection(
    bool Installed,
    bool Ready,
    IReadOnlyList<InspectionIssue> Issues);

public sealed record InspectionIssue(string Code, string Severity, string Message);
