/*
 * Tests the catalog loader and the validator together. Loaded JSON text goes straight into the
 * validator, and a hand-built catalog with one fault per entry checks that every fault is reported
 * with its exact message and in a fixed order.
 */
using System.Text;
using EvleTor.Contracts;
using EvleTor.Core;
using EvleTor.Infrastructure;

namespace EvleTor.Tests;

public class CatalogTests
{
    private const string CatalogJson = """
        {"schemaVersion":1,"catalogVersion":7,"channel":"stable","generatedUtc":"2026-12-01T00:00:00Z",
         "games":[{"id":"project-zomboid","displayName":"Project Zomboid","adapter":"project-zomboid",
                   "manifestUrl":"https://content.gamehost.example/v1/games/project-zomboid.json","enabled":true}]}
        """;

    /// <summary>
    /// Wraps the JSON text in a UTF-8 memory stream so each test can load a catalog from a string.
    /// </summary>
    private static Task<LauncherCatalog> Load(string json) => new JsonCatalogLoader().LoadAsync(new MemoryStream(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public async Task LoadAsync_reads_camel_case_catalog_and_refuses_null()
    {
        var catalog = await Load(CatalogJson);

        Assert.Equal(7, catalog.CatalogVersion);
        Assert.Equal("stable", catalog.Channel);
        var game = Assert.Single(catalog.Games);
        Assert.Equal("project-zomboid", game.Id);
        Assert.Equal(new Uri("https://content.gamehost.example/v1/games/project-zomboid.json"), game.ManifestUrl);
        Assert.True(game.Enabled);
        // The bare JSON literal null must be refused with InvalidDataException instead of
        // producing a catalog.
        await Assert.ThrowsAsync<InvalidDataException>(() => Load("null"));
    }

    [Fact]
    public async Task Validate_passes_a_good_catalog_and_lists_every_fault_of_a_bad_one()
    {
        var validator = new CatalogValidator();
        Assert.Empty(validator.Validate(await Load(CatalogJson)));

        var good = new GameCatalogEntry("abc", "Abc", "Steam-Generic", new Uri("https://content.gamehost.example/a.json"), true);
        var bad = new LauncherCatalog(2, 0, "stable", DateTimeOffset.UtcNow, new[]
        {
            good,
            good with { Id = "ABC" },
            good with { Id = "abc" },
            good with { Id = " ", DisplayName = "" },
            good with { Id = "x", Adapter = "unknown", ManifestUrl = new Uri("http://content.gamehost.example/x.json") },
        });

        // Catalog-level faults come first. The entries abc, ABC and abc yield a single duplicate
        // message, so the comparison ignores case and names a repeated ID once. The blank ID
        // counts as missing and still appears inside the missing-name message.
        Assert.Equal(new[]
        {
            "schemaVersion não suportado: 2.",
            "catalogVersion deve ser positivo.",
            "ID de jogo duplicado: abc.",
            "Há um jogo sem ID.",
            "O jogo   não possui nome.",
            "Adaptador desconhecido em x: unknown.",
            "Manifesto de x precisa usar HTTPS.",
        }, validator.Validate(bad));
        // Contains is used rather than Equal because the emptied catalog still carries the schema
        // and version faults.
        Assert.Contains("O catálogo não contém jogos.", validator.Validate(bad with { Games = Array.Empty<GameCatalogEntry>() }));
    }
}
