using System.Collections.Concurrent;
using System.Net.Http;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Loads remote images (game covers, club logo, wallpaper) once per URL and decode width and
/// hands the same <see cref="BitmapImage"/> to every later caller. Must be called on the UI
/// thread, which owns the bitmaps. A failed load returns null and is not cached, so the next
/// call tries again.
/// </summary>
public static class RemoteImageCache
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly ConcurrentDictionary<string, BitmapImage> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// The image at <paramref name="url"/>, decoded to <paramref name="decodeWidth"/> pixels wide
    /// (0 = full size). Null for a blank or non-absolute URL or when the download or decode fails.
    /// </summary>
    public static async Task<BitmapImage?> LoadAsync(string? url, int decodeWidth = 0)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var key = decodeWidth > 0 ? url + "|" + decodeWidth : url;
        if (Cache.TryGetValue(key, out var cached)) return cached;
        try
        {
            var bytes = await Http.GetByteArrayAsync(uri);
            var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
            }
            // Rewinds the stream so the decoder reads from the first byte.
            stream.Seek(0);
            var bmp = new BitmapImage();
            if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
            await bmp.SetSourceAsync(stream);
            // Two concurrent loads of one URL both decode; the first stored copy is kept.
            return Cache.GetOrAdd(key, bmp);
        }
        catch (Exception ex)
        {
            AgentLogger.Debug($"Remote image {uri.AbsolutePath} failed: {ex.Message}");
            return null;
        }
    }
}
