using System.Net;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ModLaunch.Core;

/// <summary>Pictures: the app's own assets, and web images cached on disk (DataDir/cache/img).</summary>
public static class Images
{
    /// <summary>Which picture of a game: the tall cover or the wide hero.</summary>
    public enum Art { Cover, Hero }

    /// <summary>
    /// Its own client with a 20-second timeout, but it goes through Http.Hosts, so MODLAUNCH_HOSTS
    /// and the offline state apply to images too.
    /// </summary>
    static readonly HttpClient Client = new(new Http.Hosts(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All }))
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// One task per url and width, shared by every caller. Finished bitmaps stay here for the life
    /// of the process.
    /// </summary>
    static readonly Dictionary<string, Task<Bitmap?>> Loading = [];

    /// <summary>An image from Assets/, decoded to <paramref name="decodeWidth"/> pixels wide; null when it is missing.</summary>
    public static IImage? Asset(string name, int decodeWidth)
    {
        var uri = new Uri("avares://ModLaunch/Assets/" + name);
        if (!AssetLoader.Exists(uri)) return null;
        using var s = AssetLoader.Open(uri);
        return Bitmap.DecodeToWidth(s, decodeWidth);
    }

    /// <summary>A web image, from the disk cache when it was fetched before; null when it cannot be had.</summary>
    public static Task<Bitmap?> FromUrl(string url, int decodeWidth)
    {
        lock (Loading)
        {
            var key = url + "|" + decodeWidth;
            // Under the lock, so two callers asking at once start only one load.
            if (!Loading.TryGetValue(key, out var t)) Loading[key] = t = Load(url, decodeWidth);
            return t;
        }
    }

    static async Task<Bitmap?> Load(string url, int decodeWidth)
    {
        // The file name is the first 20 hex digits of the URL's SHA-1. It is the same for every
        // decode width, so widths share one download.
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(Paths.CacheDir, "img")).FullName,
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url)))[..20]);
        try
        {
            // The bytes are written only after the whole body is in memory.
            if (!File.Exists(file)) await File.WriteAllBytesAsync(file, await Client.GetByteArrayAsync(url));
            await using var s = File.OpenRead(file);
            return Bitmap.DecodeToWidth(s, decodeWidth);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or ArgumentException or InvalidOperationException)
        {
            lock (Loading) Loading.Remove(url + "|" + decodeWidth);     // not kept: asked again next time
            return null;
        }
    }
}
