/*
 * Keeps a product catalog in memory and on disk as one JSON snapshot, and ranks products against a
 * text query. InitializeAsync loads the saved snapshot, SaveAsync replaces it, and the public
 * lists and Search read whichever snapshot is current. Both writers hold one semaphore while
 * readers take the reference without locking, so every change swaps the whole snapshot instead of
 * editing its lists.
 */
using System.IO;
using System.Text.Json;

using Dalmenix.Shop.Models;

namespace Dalmenix.Shop.Services;

public sealed record CatalogSnapshot(List<Product> Products, List<Category> Categories, DateTimeOffset UpdatedAt);

public sealed class CatalogCacheService
{
    private readonly string _root;
    private readonly string _catalogFile;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Starts empty with the minimum time, which is also what LastUpdated reports when nothing has
    /// been loaded.
    /// </summary>
    private CatalogSnapshot _snapshot = new([],[],DateTimeOffset.MinValue);
    public CatalogCacheService()
    {
        _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Dalmenix.dk B2B Shop","ProductionCache");
        _catalogFile = Path.Combine(_root, "catalog.json");
        Directory.CreateDirectory(_root);
    }
    public DateTimeOffset LastUpdated => _snapshot.UpdatedAt;
    public IReadOnlyList<Product> Products => _snapshot.Products;
    public IReadOnlyList<Category> Categories => _snapshot.Categories;
    public async Task InitializeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // A missing file keeps the current snapshot; any read or parse error below resets it
            // to empty.
            if (!File.Exists(_catalogFile)) return;
            await using var stream = File.OpenRead(_catalogFile);
            _snapshot = await JsonSerializer.DeserializeAsync<CatalogSnapshot>(stream) ?? new([],[],DateTimeOffset.MinValue);
        }
        catch { _snapshot = new([],[],DateTimeOffset.MinValue); }
        finally { _gate.Release(); }
    }
    public async Task SaveAsync(IEnumerable<Product> products, IEnumerable<Category> categories)
    {
        // Products sharing an id collapse to the first one seen.
        var snapshot = new CatalogSnapshot(products.GroupBy(x => x.id).Select(x => x.First()).ToList(), categories.ToList(), DateTimeOffset.Now);
        await _gate.WaitAsync();
        try
        {
            // Memory is updated before the file is written, so it holds the new snapshot even if
            // the write throws.
            _snapshot = snapshot;
            var temp = _catalogFile + ".tmp";
            // The stream is closed before the move, as Windows does not move a file that is still open.
            await using (var stream = File.Create(temp))
                await JsonSerializer.SerializeAsync(stream, snapshot, new JsonSerializerOptions { WriteIndented = false });
            File.Move(temp, _catalogFile, true);
        }
        finally { _gate.Release(); }
    }
    public List<Product> Search(string query, int max = 50)
    {
        // An empty or blank query returns the first max products in stored order.
        var q = Normalize(query); if (q.Length == 0) return _snapshot.Products.Take(max).ToList();
        return _snapshot.Products
            .Select(p => new { Product = p, Score = Score(p, q) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score).ThenBy(x => x.Product.name)
            .Take(max).Select(x => x.Product).ToList();
    }
    /// <summary>
    /// The first matching rule decides, so an exact SKU beats any name match; for query "ab", SKU
    /// "ABC" scores 800 and name "Cable" scores 450.
    /// </summary>
    private static int Score(Product p, string q)
    {
        var sku = Normalize(p.sku); var name = Normalize(p.name); var desc = Normalize(p.short_description);
        if (sku == q) return 1000;
        if (sku.StartsWith(q)) return 800;
        if (name.StartsWith(q)) return 650;
        if (sku.Contains(q)) return 550;
        if (name.Contains(q)) return 450;
        if (desc.Contains(q)) return 150;
        return 0;
    }
    private static string Normalize(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant();
}
