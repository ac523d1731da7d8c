/*
 * Fetches images by URL into a disk cache and returns them as frozen WPF bitmaps, or null on any
 * failure. GetAsync names each file by the SHA-256 of its URL, downloads only when that file is
 * absent, and decodes from disk; PreloadAsync warms the cache for a batch and Cleanup removes old
 * files.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace Dalmenix.Shop.Services;

public sealed class ImageCacheService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private readonly string _dir = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData),
        "Dalmenix.dk", "Shop", "image-cache");

    public ImageCacheService() => Directory.CreateDirectory(_dir);

    public async Task<BitmapImage?> GetAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;

        try
        {
            var ext = Path.GetExtension(new Uri(url).AbsolutePath);
            // The length includes the dot, so ".jpeg" is kept and ".jpeg2" falls back to ".img".
            if (string.IsNullOrWhiteSpace(ext) || ext.Length > 5)
                ext = ".img";

            var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)));
            var path = Path.Combine(_dir, name + ext);

            if (!File.Exists(path))
            {
                var bytes = await _http.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(path, bytes);
            }

            // A bad URL, timeout, failed request or undecodable file all end in the catch and
            // return null.
            return LoadFrozen(path);
        }
        catch
        {
            return null;
        }
    }

    public async Task PreloadAsync(IEnumerable<string?> urls)
    {
        await Task.WhenAll(urls
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .Take(12)
            .Select(GetAsync));
    }

    private static BitmapImage LoadFrozen(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole file during EndInit so it is not held open, and Freeze lets the
        // bitmap cross threads; decoding scales it to 1000 pixels wide.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.DecodePixelWidth = 1000;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    public void Cleanup(TimeSpan maxAge)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(_dir))
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > maxAge)
                    File.Delete(file);
        }
        catch
        {
            // Oprydning må aldrig stoppe programmet.
        }
    }
}
