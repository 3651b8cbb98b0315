using System.Globalization;
using System.IO.Compression;
using System.Text;
using ModLaunch.Core;
using ModLaunch.Mods;

namespace ModLaunch.Features;

/// <summary>
/// r2modman's profile codes on Thunderstore (api/experimental/legacyprofile/create/ and get/{key}/): a zip of
/// export.r2x (the profile's name and its mods with their versions, in YAML) and the config files, sent as
/// "#r2modman" and its base64. A code is the key it is given, a GUID.
/// </summary>
public static class ProfileCode
{
    const string Api = "https://thunderstore.io/api/experimental/legacyprofile/";

    /// <summary>Codes work for the games Thunderstore has a community of.</summary>
    public static bool Supported(GameDef game) => game.Community is not null;

    public static bool LooksLikeCode(string code) => Guid.TryParse(code.Trim(), out _);

    /// <summary>The game's Thunderstore mods as a profile, switched on or not.</summary>
    public static CodeProfile Pick(ModRegistry registry) => new()
    {
        Mods = [.. registry.List().Where(m => m.Str("source") == "thunderstore" && m.Str("id") is { Length: > 0 } && !m.Bool("missing"))
            .Select(m => new CodeProfile.Mod(m.Str("id")!, m.Str("version") ?? "", m.Bool("enabled", true)))],
    };

    /// <summary>The zip of a profile: export.r2x and, when asked, the game's BepInEx config files.</summary>
    public static Task<byte[]> Build(GameState g, string name, bool withConfig) => Task.Run(() =>
    {
        var profile = Pick(g.Registry ?? throw new InvalidOperationException(I18n.T("games.notFound")));
        var yaml = new StringBuilder($"profileName: {name}\nmods:\n");
        foreach (var m in profile.Mods)
        {
            var v = (m.Version.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).Concat([0, 0, 0])).Take(3).ToArray();
            yaml.Append($"- name: {m.Id}\n  version:\n    major: {v[0]}\n    minor: {v[1]}\n    patch: {v[2]}\n  enabled: {(m.Enabled ? "true" : "false")}\n");
        }
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(zip.CreateEntry("export.r2x").Open())) w.Write(yaml.ToString());
            var config = Path.Combine(g.Path!, "BepInEx", "config");
            if (withConfig && Directory.Exists(config))
                foreach (var f in Directory.EnumerateFiles(config, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(f, "BepInEx/config/" + Path.GetRelativePath(config, f).Replace('\\', '/'));
        }
        return ms.ToArray();
    });

    /// <summary>Uploads a profile zip and returns its code.</summary>
    public static async Task<string> Upload(byte[] data)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Api + "create/")
        {
            Content = new StringContent("#r2modman\n" + Convert.ToBase64String(data), Encoding.UTF8, "application/octet-stream"),
        };
        var res = await Http.Send(req);
        return res.Str("key") ?? throw new InvalidDataException("no key");
    }

    /// <summary>The profile behind a code; anything that is not one is an InvalidDataException.</summary>
    public static async Task<CodeProfile> Fetch(string code)
    {
        if (!LooksLikeCode(code)) throw new InvalidDataException(I18n.T("v11.cm.err.build"));
        string text;
        try { text = (await Http.Text(Api + "get/" + code.Trim() + "/")).Trim(); }
        catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound) { throw new InvalidDataException(I18n.T("v11.cm.err.build"), e); }
        byte[] zipped;
        try { zipped = Convert.FromBase64String(text.StartsWith("#r2modman") ? text["#r2modman".Length..].Trim() : text); }
        catch (FormatException) { throw new InvalidDataException("not a profile"); }
        try
        {
            using var zip = new ZipArchive(new MemoryStream(zipped));
            var r2x = zip.GetEntry("export.r2x") ?? throw new InvalidDataException("no export.r2x");
            using var reader = new StreamReader(r2x.Open());
            var (name, mods) = ReadYaml(reader.ReadToEnd());
            var configs = zip.Entries.Where(e => e.FullName != "export.r2x" && !e.FullName.EndsWith('/'))
                .ToDictionary(e => e.FullName, e => { using var s = e.Open(); var b = new MemoryStream(); s.CopyTo(b); return b.ToArray(); });
            return new CodeProfile { Name = name, Mods = mods, Configs = configs };
        }
        catch (InvalidDataException) { throw; }
        catch (Exception e) when (e is IOException or ArgumentException) { throw new InvalidDataException("not a profile", e); }
    }

    /// <summary>export.r2x: profileName, then each mod's name, version (major, minor, patch) and enabled.</summary>
    static (string Name, List<CodeProfile.Mod> Mods) ReadYaml(string yaml)
    {
        var name = "";
        var mods = new List<CodeProfile.Mod>();
        string? id = null;
        int[] v = [0, 0, 0];
        var on = true;
        void End() { if (id is not null) mods.Add(new(id, string.Join('.', v), on)); (id, v, on) = (null, [0, 0, 0], true); }
        foreach (var raw in yaml.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            string Value() => line[(line.IndexOf(':') + 1)..].Trim().Trim('\'', '"');
            if (line.StartsWith("profileName:")) name = Value();
            else if (line.StartsWith("- name:")) { End(); id = line[7..].Trim().Trim('\'', '"'); }
            else if (line.StartsWith("major:")) v[0] = int.Parse(Value(), CultureInfo.InvariantCulture);
            else if (line.StartsWith("minor:")) v[1] = int.Parse(Value(), CultureInfo.InvariantCulture);
            else if (line.StartsWith("patch:")) v[2] = int.Parse(Value(), CultureInfo.InvariantCulture);
            else if (line.StartsWith("enabled:")) on = Value() != "false";
        }
        End();
        if (name == "" && mods.Count == 0) throw new InvalidDataException("not a profile");
        return (name, mods);
    }
}
