using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModScriptX;

namespace ModLaunch.Creator;

/// <summary>
/// The stored form of a library item: a header line that names the kind of content found in it, then the
/// original bytes. The report (kind, size, SHA-256 of the original) goes with the item, and Same tells
/// whether two scripts are one mod whatever their layout.
/// </summary>
public static class ScriptGuard
{
    const string Magic = "#modlaunch-guard ";

    public sealed record Report(string Kind, long Size, string Sha256)
    {
        public static Report? From(JsonNode? node) => node.Str("kind") is { } kind && node.Str("sha256") is { } sha
            ? new Report(kind, node.Long("size"), sha) : null;

        public JsonNode Json() => new JsonObject { ["kind"] = Kind, ["size"] = Size, ["sha256"] = Sha256 };
    }

    public static (byte[] Packaged, Report? Guard) Protect(string fileName, byte[] raw)
    {
        var kind = KindOf(raw);
        var report = new Report(kind, raw.Length, Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant());
        return ([.. Encoding.UTF8.GetBytes(Magic + kind + "\n"), .. raw], report);
    }

    /// <summary>The original bytes; a copy with no header is the original already.</summary>
    public static byte[] Unpack(byte[] raw)
    {
        var magic = Encoding.UTF8.GetBytes(Magic);
        if (!raw.AsSpan().StartsWith(magic)) return raw;
        int end = Array.IndexOf(raw, (byte)'\n');
        return end < 0 ? [] : raw[(end + 1)..];
    }

    /// <summary>What the content is, by its bytes: a zip, a .modx script, other text, or binary.</summary>
    static string KindOf(byte[] raw)
    {
        if (raw.AsSpan().StartsWith("PK\u0003\u0004"u8)) return "zip";
        string text;
        try { text = new UTF8Encoding(false, true).GetString(raw); }
        catch (DecoderFallbackException) { return "binary"; }
        if (text.Contains('\0')) return "binary";
        var doc = ModxDoc.Parse(text);
        return doc.Hooks.Count + doc.Functions.Count + doc.Natives.Count > 0 || doc.Engine is not null ? "modx" : "text";
    }

    /// <summary>The same mod: head, shared values, functions, hooks and natives alike, lines aside.</summary>
    public static bool Same(ModxDoc a, ModxDoc b)
    {
        static string Key(ModxDoc d) => string.Join("\n",
        [
            string.Join("|", d.Name, d.Version, d.Author, d.About, d.Game, d.Engine),
            .. d.Shared.Select(s => s.key + "=" + s.value?.ToJsonString()),
            .. d.Functions.Select(f => f.Name + "(" + string.Join(",", f.Params) + ")" + Body(f.Body)),
            .. d.Hooks.Select(h => h.Event + Body(h.Body)),
            .. d.Natives.Select(n => n.Lang + ":" + n.Code),
        ]);
        static string Body(List<Stmt> body) => "{" + string.Join(";", body.Select(s => $"{s.Kind} {s.Target} {s.Expr}")) + "}";
        return Key(a) == Key(b);
    }
}
