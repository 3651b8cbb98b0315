using System.Text.Json.Nodes;

namespace ModLaunch.Core;

/// <summary>
/// The mods ModLaunch manages for one game, kept in DataDir/mods/&lt;game&gt;.json. Each entry is one item
/// (a file or a folder) at the top of the mods folder: {"id", "rel", "name", "version", "source", "enabled",
/// "missing"}. A disabled mod is moved to the sibling folder "&lt;mods folder&gt;.disabled", where no loader looks.
/// </summary>
public sealed class ModRegistry(string gameId, string modsDir)
{
    readonly JsonFile file = new(Path.Combine(Paths.DataDir, "mods", gameId + ".json"), () => new JsonObject { ["mods"] = new JsonArray() });

    /// <summary>
    /// Full path with no trailing separator, so DisabledDir is a sibling: "…/mods" gives
    /// "…/mods.disabled".
    /// </summary>
    public string ModsDir { get; } = Path.TrimEndingDirectorySeparator(Path.GetFullPath(modsDir));

    string DisabledDir => ModsDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".disabled";

    JsonArray Entries => file.Data.Arr("mods");

    public List<JsonObject> List() => [.. Entries.OfType<JsonObject>()];

    /// <summary>The entry with this mod id, or whose item is this relative path.</summary>
    public JsonObject? Get(string id) => List().FirstOrDefault(m =>
        m.Str("id") == id || string.Equals(m.Str("rel"), id, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

    public bool Has(string id) => Get(id) != null;

    /// <summary>Adds the entry, or puts it in place of the one with its id.</summary>
    public void Put(JsonObject entry)
    {
        // Get also matches on "rel", so an existing entry whose rel equals the new id is replaced
        // too.
        var at = Entries.IndexOf(Get(entry.Str("id") ?? ""));
        if (at >= 0) Entries[at] = entry;
        else Entries.Add(entry);
        file.Save();
    }

    /// <summary>Moves the mod's item into the mods folder (on) or out of it (off).</summary>
    public void SetEnabled(string rel, bool on)
    {
        var m = Get(rel) ?? throw new KeyNotFoundException($"{rel} is not a managed mod");
        var (from, to) = on ? (Item(DisabledDir, m), Item(ModsDir, m)) : (Item(ModsDir, m), Item(DisabledDir, m));
        if (from is null || to is null) throw new InvalidOperationException($"mod path '{m.Str("rel")}' is outside {ModsDir}");
        // When the item is not in the folder it should come from, only the flag changes.
        if (Exists(from))
        {
            // Never overwrites: anything already at the target stops the move before anything
            // changes.
            if (Exists(to)) throw new IOException($"{to} is in the way");
            // A nested rel needs its parent folder under the target root.
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to);
        }
        // Set after the move, so a failed move leaves the entry as it was.
        m["enabled"] = on;
        file.Save();
    }

    /// <summary>Deletes the mod's item, wherever it is, and forgets the mod.</summary>
    public void Remove(string rel)
    {
        var m = Get(rel) ?? throw new KeyNotFoundException($"{rel} is not a managed mod");
        // Deletes from both folders, in case each holds a copy. Paths outside them come back null
        // and are skipped.
        foreach (var item in new[] { Item(ModsDir, m), Item(DisabledDir, m) }.OfType<string>())
            if (Directory.Exists(item)) Directory.Delete(item, true);
            else if (File.Exists(item)) File.Delete(item);
        Entries.Remove(m);
        file.Save();
    }

    /// <summary>Forgets the mod and leaves its item where it is.</summary>
    public void Forget(string rel)
    {
        Entries.Remove(Get(rel) ?? throw new KeyNotFoundException($"{rel} is not a managed mod"));
        file.Save();
    }

    /// <summary>Brings the entries in line with the disk: "enabled" follows where the item is, and an item that
    /// is in neither folder (or an entry pointing outside them) is marked "missing".</summary>
    public void Reconcile()
    {
        foreach (var m in List())
        {
            bool on = Exists(Item(ModsDir, m)), off = Exists(Item(DisabledDir, m));
            // When the item is in both folders, the mods folder wins and the mod counts as
            // enabled.
            if (on || off) { m["enabled"] = on; m.Remove("missing"); }
            else m["missing"] = true;
        }
        file.Save();
    }

    /// <summary>What lies at the top of the mods folder that no entry claims (hidden names left out).</summary>
    public List<string> Unmanaged()
    {
        if (!Directory.Exists(ModsDir)) return [];
        var claimed = List().Select(m => m.Str("rel")).OfType<string>()
            .ToHashSet(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        // Names are matched with the platform's case rule; the result is sorted
        // case-insensitively.
        return [.. Directory.EnumerateFileSystemEntries(ModsDir).Select(Path.GetFileName).OfType<string>()
            .Where(n => !n.StartsWith('.') && !claimed.Contains(n)).Order(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>The entry's item under dir; null for an entry that points outside dir, which is never touched.</summary>
    static string? Item(string dir, JsonObject m)
    {
        // rel falls back to id.
        var rel = m.Str("rel") ?? m.Str("id") ?? "";
        var full = Path.GetFullPath(Path.Combine(dir, rel));
        // Requiring dir plus a separator rejects "", ".", ".." and absolute paths, and any rel
        // that climbs out, since each resolves to dir itself or somewhere outside it.
        return rel != "" && full.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    static bool Exists(string? path) => File.Exists(path) || Directory.Exists(path);
}
