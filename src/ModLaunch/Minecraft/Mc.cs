/*
 * Keeps the list of Minecraft builds and writes their records. Instances gathers own builds by
 * scanning instance folders and linked builds from linked.json, and every lookup (Active, Get, the
 * id check in Create) calls it again, so nothing is cached between calls. Create, Link, Delete and
 * the Active setter change the files and raise Changed through Notify so listeners can reload;
 * Save writes without raising it.
 */
using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModLaunch.Games;

namespace ModLaunch.Minecraft;

/// <summary>
/// The Minecraft builds: ModLaunch's own in DataDir/minecraft/instances/&lt;id&gt;/ (instance.json beside the game
/// files, found by scanning), and linked ones, folders of the player's own listed in DataDir/minecraft/linked.json
/// with nothing written into them. The active one (setting "mcActive", else the first) is what Play starts.
/// </summary>
public static class Mc
{
    /// <summary>The loaders a build can have; neoforge before forge, as a name with neoforge also holds forge.</summary>
    public static readonly string[] Loaders = ["vanilla", "fabric", "quilt", "neoforge", "forge"];

    public static event Action? Changed;

    /// <summary>
    /// Each access creates the folder if it is missing, so the returned path exists.
    /// </summary>
    static string Root => Directory.CreateDirectory(Path.Combine(Paths.DataDir, "minecraft")).FullName;
    static string InstancesDir => Directory.CreateDirectory(Path.Combine(Root, "instances")).FullName;
    /// <summary>
    /// A fresh JsonFile on every access, given a factory for an object holding an empty items
    /// array.
    /// </summary>
    static JsonFile LinkedFile => new(Path.Combine(Root, "linked.json"), () => new JsonObject { ["items"] = new JsonArray() });

    public static string LoaderName(string loader) => loader switch
    {
        "fabric" => "Fabric", "quilt" => "Quilt", "neoforge" => "NeoForge", "forge" => "Forge", _ => "Vanilla",
    };

    public static List<McInstance> Instances()
    {
        // An instance.json that is not valid JSON, or has no id, leaves its folder out rather than
        // failing the whole list.
        var own = Directory.EnumerateDirectories(InstancesDir)
            .Select(d => Path.Combine(d, "instance.json")).Where(File.Exists)
            .Select(f => { try { return Read(JsonNode.Parse(File.ReadAllText(f)), Path.GetDirectoryName(f)!, false); } catch (System.Text.Json.JsonException) { return null; } })
            .OfType<McInstance>();
        // Linked entries take their folder from their own dir field; one without an id is dropped
        // by Read.
        var linked = LinkedFile.Data.Arr("items").OfType<JsonObject>().Select(o => Read(o, o.Str("dir") ?? "", true)).OfType<McInstance>();
        // Both kinds are merged and ordered by name, ignoring case in the current culture.
        return [.. own.Concat(linked).OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    public static McInstance? Active
    {
        get
        {
            var all = Instances();
            // A stored id that no longer matches a build falls back to the first build by name;
            // with no builds the result is null.
            return all.FirstOrDefault(i => i.Id == Settings.Data.Str("mcActive")) ?? all.FirstOrDefault();
        }
        set
        {
            // Setting null stores null, which makes the getter fall back to the first build.
            Settings.Data["mcActive"] = value?.Id;
            Settings.Save();
            Notify();
        }
    }

    public static McInstance? Get(string id) => Instances().FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// Bytes to mebibytes: 17179869184 bytes gives 16384.
    /// </summary>
    public static int TotalMemoryMb() => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576);

    public static McInstance Create(string name, string gameVersion, string loader, string loaderVersion = "")
    {
        // A name with no usable letters or digits gets the slug "build".
        var slug = CustomGames.Slug(name) is { Length: > 0 } s ? s : "build";
        var id = slug;
        // Counts up from 2 until neither a folder nor a build has the id: with "my-pack" taken
        // this gives "my-pack-2", then "my-pack-3".
        for (int n = 2; Directory.Exists(Path.Combine(InstancesDir, id)) || Get(id) is not null; n++) id = $"{slug}-{n}";
        var dir = Directory.CreateDirectory(Path.Combine(InstancesDir, id)).FullName;
        // The usual content folders are made up front so McContent finds them.
        foreach (var sub in new[] { "mods", "resourcepacks", "shaderpacks", "saves" }) Directory.CreateDirectory(Path.Combine(dir, sub));
        // A blank name is replaced by the id.
        var i = new McInstance { Id = id, Name = name.Trim() == "" ? id : name.Trim(), Dir = dir, GameVersion = gameVersion, Loader = loader, LoaderVersion = loaderVersion };
        Save(i);
        Notify();
        return i;
    }

    /// <summary>A folder of the player's own as a build; nothing is written into it.</summary>
    public static McInstance Link(string dir, string gameVersion, string loader, string loaderVersion = "")
    {
        var full = Path.GetFullPath(dir);
        // Linking a folder that is already linked reuses that entry, keeping its id and name and
        // only updating versions and loader; a new entry gets "linked-", the folder's slug and six
        // hex digits of a new GUID.
        var i = Instances().FirstOrDefault(x => x.Linked && x.Dir == full) ?? new McInstance
        {
            Id = "linked-" + (CustomGames.Slug(Path.GetFileName(full)) is { Length: > 0 } s ? s : "build") + "-" + Guid.NewGuid().ToString("N")[..6],
            Name = Path.GetFileName(full), Dir = full, Linked = true,
        };
        (i.GameVersion, i.Loader, i.LoaderVersion) = (gameVersion, loader, loaderVersion);
        Save(i);
        Notify();
        return i;
    }

    public static void Save(McInstance i)
    {
        var o = new JsonObject
        {
            ["id"] = i.Id, ["name"] = i.Name, ["icon"] = i.Icon, ["gameVersion"] = i.GameVersion, ["loader"] = i.Loader, ["loaderVersion"] = i.LoaderVersion,
        };
        // Own builds keep their record in their own folder, with no dir field because the folder
        // is where Instances finds it.
        if (!i.Linked)
        {
            Directory.CreateDirectory(i.Dir);
            File.WriteAllText(Path.Combine(i.Dir, "instance.json"), o.ToJsonString());
            return;
        }
        // Linked builds are recorded in linked.json together with their folder, replacing the
        // entry with the same id or else appending.
        o["dir"] = i.Dir;
        var file = LinkedFile;
        var items = file.Data.Arr("items");
        // With no entry of this id, FirstOrDefault gives null, IndexOf gives -1 and the object is
        // added.
        var at = items.IndexOf(items.OfType<JsonObject>().FirstOrDefault(x => x.Str("id") == i.Id));
        if (at >= 0) items[at] = o; else items.Add(o);
        file.Save();
    }

    /// <summary>An own build goes with its folder; a linked one is only forgotten.</summary>
    public static void Delete(McInstance i)
    {
        // Removing an id that is not in the list changes nothing, but the file is still saved.
        if (i.Linked)
        {
            var file = LinkedFile;
            var items = file.Data.Arr("items");
            items.Remove(items.OfType<JsonObject>().FirstOrDefault(x => x.Str("id") == i.Id));
            file.Save();
        }
        else if (Directory.Exists(i.Dir)) Directory.Delete(i.Dir, true);
        Notify();
    }

    public static void Notify() => Changed?.Invoke();

    /// <summary>
    /// A record without a nonempty id gives null, which the callers' OfType filters out; missing
    /// fields default to the id as name, empty versions and vanilla.
    /// </summary>
    static McInstance? Read(JsonNode? o, string dir, bool linked) => o.Str("id") is { Length: > 0 } id ? new McInstance
    {
        Id = id, Name = o.Str("name") ?? id, Dir = dir, Linked = linked, Icon = o.Str("icon"),
        GameVersion = o.Str("gameVersion") ?? "", Loader = o.Str("loader") ?? "vanilla", LoaderVersion = o.Str("loaderVersion") ?? "",
    } : null;
}
