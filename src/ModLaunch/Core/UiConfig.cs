namespace ModLaunch.Core;

/// <summary>A style config: its lines «key value» in file order (Configs parses and applies them).</summary>
public sealed record UiConfig(string Id, string Name, string Author, string About, List<(string Key, string Value)> Lines)
{
    /// <summary>The file it was read from; null for a built-in one.</summary>
    public string? File { get; init; }

    public bool BuiltIn { get; init; }

    /// <summary>The last value given for <paramref name="key"/>, or null.</summary>
    public string? Get(string key) => Lines.LastOrDefault(l => l.Key == key).Value;

    public List<string> WidgetLines() => [.. Lines.Where(l => l.Key == "widget").Select(l => l.Value)];

    /// <summary>The home widgets the config lays out, as kind and size; unknown kinds are left out.</summary>
    public List<(string Kind, string Size)> Widgets() =>
        [.. WidgetLines().Select(Core.Widgets.Parse).OfType<Core.Widgets.Entry>().Select(e => (e.Id, e.Size))];
}
