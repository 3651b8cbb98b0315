using System.Net.Http.Headers;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ModLaunch.Core;

/// <summary>One placement — our own promo, anyone's game, an affiliate link, a banner.</summary>
public sealed record Ad(string Id, string Title, string Text, string? Image, string Url,
    string Go, string Icon, bool House, string? Badge = null);

public static class Ads
{
    /// <summary>The address when it is an absolute https one, else null: only those are shown.</summary>
    public static string? HttpsUrl(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps ? u.AbsoluteUri : null;
}
