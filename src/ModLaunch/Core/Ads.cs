using System.Net.Http.Headers;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ModLaunch.Core;

/// <summary>One placement — our own promo, anyone's game, an affiliate link, a banner.</summary>
public sealed record Ad(string Id, string Title, string Text, string? Image, string Url,
    string Go, string Icon, bool House, string? Badge = null);
