/*
 * Declares the contract a game adapter fulfils: inspecting, launching and building a diagnostics
 * package for a game, with consent passed on each call choosing what the package may include.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvleTor.Contracts;

public interface IGameAdapter
{
    string Id { get; }
    Task<GameInspection> InspectAsync(GameDefinition game, CancellationToken cancellationToken);
    Task LaunchAsync(GameDefinition game, CancellationToken cancellationToken);
    Task<DiagnosticPackage> BuildDiagnosticsAsync(GameDefinition game, DiagnosticConsent consent, CancellationToken cancellationToken);
}

public sealed record DiagnosticConsent(bool IncludeLauncher, bool IncludePlatform, bool IncludeGameLogs);

/// <summary>
/// IncludedFiles lists the files that went into the package at Path.
/// </summary>
public sealed record DiagnosticPackage(string Path, long Size, IReadOnlyList<string> IncludedFiles);
