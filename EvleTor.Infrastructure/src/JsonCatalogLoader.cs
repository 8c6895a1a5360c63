using System.Text.Json;
using EvleTor.Contracts;

namespace EvleTor.Infrastructure;

public sealed class JsonCatalogLoader
{
    /// <summary>
    /// A JSON literal null deserializes to null and is rejected here.
    /// </summary>
    public async Task<LauncherCatalog> LoadAsync(Stream source, CancellationToken cancellationToken = default)
        => await JsonSerializer.DeserializeAsync<LauncherCatalog>(source, Options, cancellationToken)
            ?? throw new InvalidDataException("O catálogo está vazio ou inválido.");

    /// <summary>
    /// Web defaults match property names case-insensitively and in camelCase, so a "version" key
    /// fills a Version property.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
