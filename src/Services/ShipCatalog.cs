using System.IO;
using System.Text.Json;
using Mivovo.Models;

namespace Mivovo.Services;

/// <summary>
/// The ships you can put a name on: every ship in the bundled ship list, with who made it.
/// The list is read from disk once and then kept. When it can't be read, the catalog is empty.
/// </summary>
public static class ShipCatalog {
    private static List<ShipInfo>? _all;

    /// <summary>
    /// Loaded on first read. A failed load stores an empty list rather than null, so it isn't
    /// retried for the rest of the run.
    /// </summary>
    public static IReadOnlyList<ShipInfo> All => _all ??= Load();

    private sealed class CatalogFile { public List<ShipInfo> Vehicles { get; set; } = new(); }

    private static List<ShipInfo> Load() {
        try {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "ships.json");
            var file = JsonSerializer.Deserialize<CatalogFile>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Several rows can share a name; two plates reading the same is clutter, not help,
            // so only the first is kept.
            return (file?.Vehicles ?? new())
                .Where(s => !string.IsNullOrWhiteSpace(s.Name))
                .GroupBy(s => s.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(s => s.Maker, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        } catch {
            // Any failure, such as a missing file or malformed JSON, gives an empty catalog
            // instead of an error.
            return new();
        }
    }
}
