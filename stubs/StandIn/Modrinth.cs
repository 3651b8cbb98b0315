// Stands in for Modrinth (api.modrinth.com: v2/search, v2/project/{id|slug}, v2/project/{id|slug}/version,
// v2/version_files; cdn.modrinth.com: data/{project}/versions/{version}/{file}), as ModLaunch asks them for Minecraft
// mods. Its data is the folder it is given, DATA/modrinth/, read on each request:
// projects.json: [{"id", "slug", "title", "description", "author", "downloads", "icon_url", "categories",
// "project_type", "versions": [{"id", "version_number", "game_versions", "loaders", "date_published", "files":
// ["name.jar"], "dependencies": ["projectId" or {"project_id", "dependency_type"}]}]}], newest version first;
// files/ holds the jars the versions name, whose sizes and hashes the answers carry.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Modrinth
{
    /// <summary>JSON as Modrinth writes it: '+' and other ASCII left as they are, not \u-escaped.</summary>
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Map(WebApplication web, string dir)
    {
        Console.WriteLine($"modrinth: projects and jars from {dir}");

        // The search box: projects holding every word of the query and passing the facets, a page of limit at offset.
        web.MapGet("/v2/search", (string? query, string? facets, int? limit, int? offset, string? index) =>
        {
            List<List<string>> and;
            try { and = Facets(facets); }
            catch (JsonException) { return Error(400, "invalid_input", "facets: not a JSON list of lists of strings"); }
            var words = (query ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var hits = Load(dir).Where(p =>
            {
                var text = $"{p["title"]} {p["description"]} {p["slug"]}".ToLowerInvariant();
                return words.All(text.Contains) && and.All(or => or.Any(f => Facet(p, f)));
            }).ToList();
            if (index is null or "relevance" or "downloads")
                hits = [.. hits.OrderByDescending(p => (long?)p["downloads"] ?? 0)];
            var from = Math.Max(0, offset ?? 0);
            var size = Math.Clamp(limit ?? 10, 0, 100);
            return Results.Text(new JsonObject
            {
                ["hits"] = new JsonArray([.. hits.Skip(from).Take(size).Select(p => (JsonNode)new JsonObject
                {
                    ["project_id"] = (string?)p["id"], ["slug"] = (string?)p["slug"], ["title"] = (string?)p["title"],
                    ["description"] = (string?)p["description"], ["author"] = (string?)p["author"],
                    ["downloads"] = (long?)p["downloads"] ?? 0, ["icon_url"] = (string?)p["icon_url"],
                    ["categories"] = p["categories"]?.DeepClone() ?? new JsonArray(),
                    ["versions"] = Strings(GameVersions(p)),
                    ["latest_version"] = (string?)Versions(p).FirstOrDefault()?["id"],
                    ["project_type"] = (string?)p["project_type"] ?? "mod",
                })]),
                ["offset"] = from, ["limit"] = size, ["total_hits"] = hits.Count,
            }.ToJsonString(Json), "application/json");
        });

        // One project, by id or slug.
        web.MapGet("/v2/project/{idOrSlug}", (string idOrSlug) =>
        {
            if (Find(dir, idOrSlug) is not { } p) return Error(404, "not_found", "the requested project was not found");
            var versions = Versions(p);
            return Results.Text(new JsonObject
            {
                ["id"] = (string?)p["id"], ["slug"] = (string?)p["slug"], ["title"] = (string?)p["title"],
                ["description"] = (string?)p["description"], ["author"] = (string?)p["author"],
                ["downloads"] = (long?)p["downloads"] ?? 0, ["icon_url"] = (string?)p["icon_url"],
                ["categories"] = p["categories"]?.DeepClone() ?? new JsonArray(),
                ["project_type"] = (string?)p["project_type"] ?? "mod",
                ["game_versions"] = Strings(GameVersions(p)),
                ["loaders"] = Strings(versions.SelectMany(v => Strings(v["loaders"])).Distinct()),
                ["versions"] = Strings(versions.Select(v => (string?)v["id"] ?? "")),
            }.ToJsonString(Json), "application/json");
        });

        // A project's versions for the loaders and game versions asked (each a JSON list, each optional), newest first.
        web.MapGet("/v2/project/{idOrSlug}/version", (string idOrSlug, string? loaders, string? game_versions) =>
        {
            if (Find(dir, idOrSlug) is not { } p) return Error(404, "not_found", "the requested project was not found");
            List<string>? l, g;
            try { (l, g) = (List(loaders), List(game_versions)); }
            catch (JsonException) { return Error(400, "invalid_input", "loaders and game_versions: JSON lists of strings"); }
            var found = Versions(p).Where(v => (l is null || Strings(v["loaders"]).Any(l.Contains))
                && (g is null || Strings(v["game_versions"]).Any(g.Contains)));
            return Results.Text(new JsonArray([.. found.Select(v => (JsonNode)Version(dir, p, v))]).ToJsonString(Json), "application/json");
        });

        // The versions that hold files with the hashes given (sha1 or sha512), by hash; hashes not known are left out.
        web.MapPost("/v2/version_files", async (HttpRequest r) =>
        {
            JsonNode? body;
            try { body = JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()); }
            catch (JsonException) { return Error(400, "invalid_input", "the body is not JSON"); }
            var algorithm = (string?)body?["algorithm"] ?? "sha1";
            if (algorithm is not ("sha1" or "sha512")) return Error(400, "invalid_input", "algorithm: sha1 or sha512");
            var wanted = Strings(body?["hashes"]).ToList();
            var answer = new JsonObject();
            foreach (var p in Load(dir))
                foreach (var v in Versions(p))
                {
                    var version = Version(dir, p, v);
                    foreach (var file in (version["files"] as JsonArray ?? []).OfType<JsonObject>())
                        foreach (var h in wanted.Where(h => !answer.ContainsKey(h)
                            && string.Equals(h, (string?)file["hashes"]?[algorithm], StringComparison.OrdinalIgnoreCase)))
                            answer[h] = version.DeepClone();
                }
            return Results.Text(answer.ToJsonString(Json), "application/json");
        });

        // The CDN: one file of one version, as its url names it.
        web.MapGet("/data/{projectId}/versions/{versionId}/{filename}", (string projectId, string versionId, string filename) =>
        {
            if (!Safe(projectId) || !Safe(versionId) || !Safe(filename)) return Results.NotFound();
            var listed = Load(dir).Where(p => (string?)p["id"] == projectId).SelectMany(Versions)
                .Any(v => (string?)v["id"] == versionId && Strings(v["files"]).Contains(filename));
            var file = Path.Combine(dir, "files", filename);
            return listed && File.Exists(file) ? Results.Bytes(File.ReadAllBytes(file), "application/java-archive") : Results.NotFound();
        });
    }

    static List<JsonObject> Load(string dir)
    {
        var file = Path.Combine(dir, "projects.json");
        return File.Exists(file) ? [.. (JsonNode.Parse(File.ReadAllText(file)) as JsonArray ?? []).OfType<JsonObject>()] : [];
    }

    /// <summary>The project with that id, or that slug in any case, or null.</summary>
    static JsonObject? Find(string dir, string idOrSlug) =>
        Load(dir).FirstOrDefault(p => (string?)p["id"] == idOrSlug)
        ?? Load(dir).FirstOrDefault(p => string.Equals((string?)p["slug"], idOrSlug, StringComparison.OrdinalIgnoreCase));

    static List<JsonObject> Versions(JsonObject p) => [.. (p["versions"] as JsonArray ?? []).OfType<JsonObject>()];

    static IEnumerable<string> GameVersions(JsonObject p) => Versions(p).SelectMany(v => Strings(v["game_versions"])).Distinct();

    /// <summary>A version as Modrinth answers it: its dependencies as objects, its files with url, size and hashes
    /// from the jars in files/ (a file that is not there is left out), the first one primary.</summary>
    static JsonObject Version(string dir, JsonObject p, JsonObject v)
    {
        var files = new JsonArray();
        foreach (var name in Strings(v["files"]))
        {
            var path = Path.Combine(dir, "files", name);
            if (!Safe(name) || !File.Exists(path)) continue;
            var bytes = File.ReadAllBytes(path);
            files.Add(new JsonObject
            {
                ["url"] = $"https://cdn.modrinth.com/data/{p["id"]}/versions/{v["id"]}/{name}", ["filename"] = name,
                ["primary"] = files.Count == 0, ["size"] = bytes.Length,
                ["hashes"] = new JsonObject
                {
                    ["sha1"] = Convert.ToHexStringLower(SHA1.HashData(bytes)),
                    ["sha512"] = Convert.ToHexStringLower(SHA512.HashData(bytes)),
                },
            });
        }
        var dependencies = new JsonArray();
        foreach (var d in v["dependencies"] as JsonArray ?? [])
            dependencies.Add(d is JsonObject o
                ? new JsonObject
                {
                    ["project_id"] = (string?)o["project_id"], ["version_id"] = (string?)o["version_id"],
                    ["dependency_type"] = (string?)o["dependency_type"] ?? "required",
                }
                : new JsonObject { ["project_id"] = (string?)d, ["version_id"] = null, ["dependency_type"] = "required" });
        return new JsonObject
        {
            ["id"] = (string?)v["id"], ["project_id"] = (string?)p["id"],
            ["name"] = (string?)v["name"] ?? (string?)v["version_number"], ["version_number"] = (string?)v["version_number"],
            ["version_type"] = (string?)v["version_type"] ?? "release",
            ["game_versions"] = Strings(Strings(v["game_versions"])), ["loaders"] = Strings(Strings(v["loaders"])),
            ["date_published"] = (string?)v["date_published"], ["dependencies"] = dependencies, ["files"] = files,
        };
    }

    /// <summary>Whether the project passes one facet: versions:X (a version for game version X), categories:X (X among
    /// its categories or a version's loaders) or project_type:X; any other facet does not pass.</summary>
    static bool Facet(JsonObject p, string facet)
    {
        var at = facet.IndexOf(':');
        if (at < 0) return false;
        var value = facet[(at + 1)..];
        return facet[..at] switch
        {
            "versions" => GameVersions(p).Contains(value),
            "categories" => Strings(p["categories"]).Contains(value) || Versions(p).Any(v => Strings(v["loaders"]).Contains(value)),
            "project_type" => ((string?)p["project_type"] ?? "mod") == value,
            _ => false,
        };
    }

    /// <summary>The facets string, a JSON list (AND) of lists (OR) of "key:value"; none when absent.</summary>
    static List<List<string>> Facets(string? facets)
    {
        if (string.IsNullOrWhiteSpace(facets)) return [];
        if (JsonNode.Parse(facets) is not JsonArray outer || outer.Any(o => o is not JsonArray))
            throw new JsonException("facets");
        return [.. outer.Select(o => List(o!.ToJsonString())!)];
    }

    /// <summary>A JSON list of strings given as a query value, or null when absent.</summary>
    static List<string>? List(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        if (JsonNode.Parse(json) is not JsonArray a || a.Any(x => x is not JsonValue v || v.GetValueKind() != JsonValueKind.String))
            throw new JsonException("not a list of strings");
        return [.. a.Select(x => (string)x!)];
    }

    static IEnumerable<string> Strings(JsonNode? node) =>
        (node as JsonArray ?? []).OfType<JsonValue>().Where(v => v.GetValueKind() == JsonValueKind.String).Select(v => (string)v!);

    static JsonArray Strings(IEnumerable<string> items) => new([.. items.Select(s => (JsonNode)s)]);

    static IResult Error(int status, string error, string description) => Results.Text(
        new JsonObject { ["error"] = error, ["description"] = description }.ToJsonString(Json), "application/json", statusCode: status);

    /// <summary>A path part that stays inside the data folder: letters, digits, '_', '-', '.' and '+', no "..".</summary>
    static bool Safe(string part) =>
        part.Length > 0 && !part.Contains("..") && part.All(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '.' or '+');
}
