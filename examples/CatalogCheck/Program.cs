using EvleTor.Core;
using EvleTor.Infrastructure;

// Loads the catalog file named on the command line and prints every validation fault, one a line.
await using var file = File.OpenRead(args[0]);
var catalog = await new JsonCatalogLoader().LoadAsync(file);
var errors = new CatalogValidator().Validate(catalog);
foreach (var error in errors) Console.WriteLine(error);
if (errors.Count == 0) Console.WriteLine($"Catálogo v{catalog.CatalogVersion} ({catalog.Channel}) aprovado: {catalog.Games.Count} jogo(s).");
return errors.Count == 0 ? 0 : 1;
