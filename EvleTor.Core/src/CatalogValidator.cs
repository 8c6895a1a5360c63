/*
 * Checks a launcher catalog and returns readable error messages instead of throwing, so the caller
 * sees every problem at once. Catalog-wide checks run first. Duplicate IDs are then reported once
 * per group. Finally each game is checked for an ID, a name, a known adapter and an HTTPS manifest
 * URL.
 */
using EvleTor.Contracts;

namespace EvleTor.Core;

public sealed class CatalogValidator
{
    /// <summary>
    /// Adapter names match case-insensitively, so "Steam-Generic" is accepted.
    /// </summary>
    private static readonly HashSet<string> KnownAdapters = new(StringComparer.OrdinalIgnoreCase)
    {
        "steam-generic",
        "project-zomboid"
    };

    public IReadOnlyList<string> Validate(LauncherCatalog catalog)
    {
        var errors = new List<string>();

        if (catalog.SchemaVersion != 1)
        {
            errors.Add($"schemaVersion não suportado: {catalog.SchemaVersion}.");
        }

        if (catalog.CatalogVersion < 1)
        {
            errors.Add("catalogVersion deve ser positivo.");
        }

        if (catalog.Games.Count == 0)
        {
            errors.Add("O catálogo não contém jogos.");
        }

        // IDs are grouped case-insensitively, so "abc" and "ABC" yield one message, named by the
        // first game's casing.
        foreach (var duplicateGroup in catalog.Games.GroupBy(
                     static game => game.Id,
                     StringComparer.OrdinalIgnoreCase)
                 .Where(static group => group.Count() > 1))
        {
            errors.Add($"ID de jogo duplicado: {duplicateGroup.Key}.");
        }

        foreach (var game in catalog.Games)
        {
            if (string.IsNullOrWhiteSpace(game.Id))
            {
                errors.Add("Há um jogo sem ID.");
            }

            if (string.IsNullOrWhiteSpace(game.DisplayName))
            {
                errors.Add($"O jogo {game.Id} não possui nome.");
            }

            if (!KnownAdapters.Contains(game.Adapter))
            {
                errors.Add($"Adaptador desconhecido em {game.Id}: {game.Adapter}.");
            }

            if (game.ManifestUrl.Scheme != Uri.UriSchemeHttps)
            {
                errors.Add($"Manifesto de {game.Id} precisa usar HTTPS.");
            }
        }

        // An empty list means the catalog passed every check.
        return errors;
    }
}
