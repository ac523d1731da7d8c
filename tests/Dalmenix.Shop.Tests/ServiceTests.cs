/*
 * Tests the client-side services: CatalogCacheService saving, reloading and ranking its search,
 * ApiClient's update check and file download, DocumentCacheService's download-once cache and
 * choice of file extension, and LogService's write, read and clear. These services keep their
 * files under the temporary data folder that StubSite sets up. This is why a fresh
 * CatalogCacheService can read back what another instance saved.
 */
using System.Net;
using System.Net.Sockets;
using Dalmenix.Shop.Services;

namespace Dalmenix.Shop.Tests;

/// <summary>
/// The saved catalog, the update, the document cache and the support log.
/// </summary>
public class ServiceTests
{
    [Fact]
    public async Task CatalogSync_SavesEveryPage_AndReadsItBack_OnceById()
    {
        var api = await StubSite.SignInAsync();
        var categories = await api.CategoriesAsync();
        // Category 0 applies no category filter. Page 1 supplies total_pages, and the loop fetches
        // the remaining pages so every product is collected.
        var first = await api.ProductsAsync("", 0, 1);
        var all = new List<Models.Product>(first.items);
        for (var page = 2; page <= first.total_pages; page++) all.AddRange((await api.ProductsAsync("", 0, page)).items);
        // The first product is appended again on purpose. Reading back must keep one copy per id,
        // in the original order.
        await new CatalogCacheService().SaveAsync(all.Append(all[0]), categories);

        var offline = new CatalogCacheService();
        await offline.InitializeAsync();
        // The count must equal total_items, which shows the duplicate was not stored twice.
        Assert.Equal(first.total_items, offline.Products.Count);
        Assert.Equal(all.Select(p => p.id), offline.Products.Select(p => p.id));
        Assert.Equal(categories, offline.Categories);
        // Search ignores case and surrounding spaces, and the second argument limits the result to
        // one product.
        Assert.Equal(["CAM-KIT", "CAM-KIT"], offline.Search("cam-kit", 1).Concat(offline.Search("CAM-KIT ", 1)).Select(p => p.sku));
    }

    [Fact]
    public async Task CatalogSearch_RanksExactSku_SkuPrefix_NamePrefix_Description_AndBlankKeepsOrder()
    {
        var catalog = new CatalogCacheService();
        await catalog.SaveAsync([
            StubSite.Product(1, "X-1", "Holder", "God lampe til stald"),
            StubSite.Product(2, "Y-2", "Lampeskærm"),
            StubSite.Product(3, "LAMPE-2", "Spot"),
            StubSite.Product(4, "Z-4", "Kabel"),
            StubSite.Product(5, "LAMPE", "Bjælke")], []);
        // The expected ranking for "lampe" is: exact SKU (5), then SKU prefix (3), then name
        // prefix (2), then a description match (1). Product 4 matches nothing and is left out.
        Assert.Equal([5, 3, 2, 1], catalog.Search("lampe").Select(p => p.id));
        // A blank query returns the catalog in its saved order, cut to the limit of 2.
        Assert.Equal([1, 2], catalog.Search("  ", 2).Select(p => p.id));
    }

    [Fact]
    public async Task Update_OffersTheRaisedVersion_AndDownloadsTheFile()
    {
        var api = await StubSite.SignInAsync();
        // When no newer version is set, the latest version equals the version passed in.
        Assert.Equal("2.0.0", (await api.UpdateInfoAsync("2.0.0")).latest_version);
        await StubSite.WithSettingAsync("SHOP_STUB_LATEST_VERSION", "2.1.0", async () =>
        {
            var info = await api.UpdateInfoAsync("2.0.0");
            Assert.Equal("2.1.0", info.latest_version);
            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
            var progress = new Progress();
            await api.DownloadFileAsync(info.download_url, target, progress);
            Assert.True(new FileInfo(target).Length > 0);
            // The nested Progress records every report synchronously, so once the download
            // returns, the last recorded value must be 100.
            Assert.Equal(100, progress.Values.Last());
        });
    }

    /// <summary>
    /// Records each reported value straight into a list, so the test can read every value as soon
    /// as the download completes.
    /// </summary>
    private sealed class Progress : IProgress<int>
    {
        public List<int> Values { get; } = [];
        public void Report(int value) => Values.Add(value);
    }

    [Fact]
    public async Task Documents_DownloadOnce_ThenCached_WithTheExtensionRules()
    {
        var api = await StubSite.SignInAsync();
        var manual = Assert.Single((await api.ProductAsync(101)).manuals!);
        var cache = new DocumentCacheService();
        var path = await cache.GetLocalFileAsync(manual.url, manual.file_name);
        Assert.EndsWith(".pdf", path);
        // The stub reports file_size as the byte count followed by " B", and it must match the
        // saved file's length.
        Assert.Equal(manual.file_size, $"{new FileInfo(path).Length} B");
        // The file is overwritten and then comes back unchanged with the same path. This shows the
        // second call reads the cache instead of downloading again.
        File.WriteAllText(path, "cached");
        Assert.Equal(path, await cache.GetLocalFileAsync(manual.url, manual.file_name));
        Assert.Equal("cached", File.ReadAllText(path));

        var files = StubSite.Url + "stub/files/";
        // The extension of the given file name wins and is lower-cased, and the URL's extension is
        // used when no name is given. A name extension like the long one below gives .bin rather
        // than falling back to the URL's .txt.
        Assert.EndsWith(".pdf", await cache.GetLocalFileAsync(files + "rapport.txt", "Rapport.PDF"));
        Assert.EndsWith(".txt", await cache.GetLocalFileAsync(files + "noter.txt"));
        Assert.EndsWith(".bin", await cache.GetLocalFileAsync(files + "uden-endelse"));
        Assert.EndsWith(".bin", await cache.GetLocalFileAsync(files + "lang.txt", "lang.meget-lang-endelse"));
        // A path the server does not have produces an HTTP error status, which surfaces as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => cache.GetLocalFileAsync(StubSite.Url + "findes/ikke.pdf"));

        // A download that breaks off leaves nothing cached: the next call asks the server again.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the operating system pick a free port, which is then read back from
        // LocalEndpoint to build the URL.
        var broken = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/afbrudt.pdf";
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, leaveOpen: true);
            // Reads the request headers until the blank line that ends them.
            while (await reader.ReadLineAsync() is { Length: > 0 }) { }
            // The response promises 1000 bytes but sends only a few before the connection closes,
            // so the client's read ends early with an IOException.
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\n\r\nhalvdelen"u8.ToArray());
        });
        await Assert.ThrowsAnyAsync<IOException>(() => cache.GetLocalFileAsync(broken));
        await serve;
        listener.Stop();
        // The listener is now stopped, so this call fails with HttpRequestException. It therefore
        // went back to the network instead of returning the partial file.
        await Assert.ThrowsAsync<HttpRequestException>(() => cache.GetLocalFileAsync(broken));
    }

    [Fact]
    public void Log_ErrorWithStackTrace_ThenClear()
    {
        try { throw new InvalidOperationException("Testfejl"); }
        catch (Exception ex) { LogService.Error("Noget gik galt.", ex); }
        var text = LogService.ReadAll();
        Assert.Contains("[ERROR] Noget gik galt.", text);
        Assert.Contains("System.InvalidOperationException: Testfejl", text);
        // The test method's own name shows up in the log only through the stack trace, so this
        // checks that the trace was written.
        Assert.Contains(nameof(Log_ErrorWithStackTrace_ThenClear), text);

        LogService.Clear();
        // After Clear, reading the log returns an empty string.
        Assert.Equal("", LogService.ReadAll());
    }
}
