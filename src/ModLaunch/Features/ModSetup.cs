using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>A game's mod setup as a plain list, to keep, send and compare with what another computer has.</summary>
public static class ModSetup
{
    /// <summary>What a setup has that the registry lacks.</summary>
    public sealed class Diff
    {
        public List<SetupMod> Missing { get; init; } = [];
    }

    public static List<SetupMod> Capture(ModRegistry registry) =>
    [
        .. registry.List().Where(m => !m.Bool("missing")).Select(m => new SetupMod(m.Str("id") ?? m.Str("rel") ?? "", m.Str("name") ?? m.Str("id") ?? "",
            m.Str("version") ?? "", m.Str("source") is "local" or null ? "file" : m.Str("source")!, m.Bool("enabled", true))),
    ];

    public static JsonArray ToJson(List<SetupMod> mods) => new([.. mods.Select(m => (JsonNode?)new JsonObject
    {
        ["id"] = m.Id, ["name"] = m.Name, ["version"] = m.Version, ["source"] = m.Source, ["enabled"] = m.Enabled,
    })]);

    public static List<SetupMod> FromJson(JsonArray? a) =>
    [
        .. (a ?? []).OfType<JsonObject>().Where(o => o.Str("id") is { Length: > 0 })
            .Select(o => new SetupMod(o.Str("id")!, o.Str("name") ?? o.Str("id")!, o.Str("version") ?? "", o.Str("source") ?? "thunderstore", o.Bool("enabled", true))),
    ];

    /// <summary>The switched-on mods of the setup that the registry does not have (or has lost the files of).</summary>
    public static Diff Differences(ModRegistry registry, List<SetupMod> mods) => new()
    {
        Missing = [.. mods.Where(m => m.Enabled && (registry.Get(m.Id) is not { } have || have.Bool("missing")))],
    };
}
