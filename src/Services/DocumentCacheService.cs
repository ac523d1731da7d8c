/*
 * Downloads documents by URL into a local cache folder and returns the file path, reusing an
 * earlier non-empty download of the same URL. Each URL maps to a fixed file name, its SHA-256 hash
 * plus an extension, so repeated calls find the same file; Cleanup deletes files older than a
 * given age.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Dalmenix.Shop.Services;

public sealed class DocumentCacheService
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(60)
    };

    private readonly string _cacheDirectory;

    public DocumentCacheService()
    {
        _cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalmenix.dk",
            "DocumentCache");

        Directory.CreateDirectory(_cacheDirectory);
    }

    public async Task<string> GetLocalFileAsync(string url, string? suggestedFileName = null)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("Dokumentets adresse mangler.", nameof(url));

        var extension = GetExtension(url, suggestedFileName);

        // The whole URL, query string included, is hashed, so URLs differing in any character get
        // separate files.
        var urlHash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();

        var fileName = urlHash + extension;
        var path = Path.Combine(_cacheDirectory, fileName);

        // A zero-length file is treated as missing and downloaded again.
        if (File.Exists(path) && new FileInfo(path).Length > 0)
            return path;

        // Reading only the headers first lets the body stream to disk instead of being buffered in
        // memory.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        await using var source = await response.Content.ReadAsStreamAsync();
        // The body goes to a temporary file of this request's own and is moved in place only once
        // whole, so a broken or unfinished download is never found at the cache path.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await using (var target = File.Create(temp))
            await source.CopyToAsync(target);
        File.Move(temp, path, true);

        return path;
    }

    public void Cleanup(TimeSpan maxAge)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(_cacheDirectory))
            {
                // Age is measured from the last write time; the first error ends the loop and is
                // swallowed.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > maxAge)
                    File.Delete(file);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The suggested name wins over the URL path: "Manual.PDF" gives ".pdf". No extension, or one
    /// longer than ten characters, becomes ".bin".
    /// </summary>
    private static string GetExtension(string url, string? suggestedFileName)
    {
        var extension = Path.GetExtension(suggestedFileName ?? string.Empty);

        if (string.IsNullOrWhiteSpace(extension) &&
            Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            extension = Path.GetExtension(uri.AbsolutePath);
        }

        if (!string.IsNullOrWhiteSpace(extension) &&
            extension.Length <= 10)
        {
            return extension.ToLowerInvariant();
        }

        return ".bin";
    }
}
