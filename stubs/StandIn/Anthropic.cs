// Stands in for the Anthropic Messages API (api.anthropic.com: v1/messages), as ModLaunch's AiBuilds.AskClaude asks it.
// It keeps no data: it reads the prompt AskClaude writes (Player request, Must avoid, Pick up to N mods, the numbered
// Catalog rows) and picks, in catalog order, up to N rows that share a word with the request and hold no avoided word,
// answering with the JSON build AskClaude parses as the model's text.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class Anthropic
{
    public static void Map(WebApplication web)
    {
        Console.WriteLine("anthropic: v1/messages picks catalog rows by shared words");

        web.MapPost("/v1/messages", async (HttpRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Headers["x-api-key"]))
                return Error(401, "authentication_error", "x-api-key header is required");
            var body = await new StreamReader(r.Body).ReadToEndAsync();
            JsonNode? req;
            try { req = JsonNode.Parse(body); }
            catch (JsonException) { return Error(400, "invalid_request_error", "the body is not JSON"); }
            if (req?["messages"] is not JsonArray { Count: > 0 } messages)
                return Error(400, "invalid_request_error", "messages: at least one message is required");

            var text = Build(Content(messages[0]?["content"]));
            return Results.Text(new JsonObject
            {
                ["id"] = "msg_" + Guid.NewGuid().ToString("N")[..24], ["type"] = "message", ["role"] = "assistant",
                ["model"] = req["model"]?.DeepClone(),
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                ["stop_reason"] = "end_turn", ["stop_sequence"] = null,
                ["usage"] = new JsonObject { ["input_tokens"] = Math.Max(1, body.Length / 4), ["output_tokens"] = Math.Max(1, text.Length / 4) },
            }.ToJsonString(), "application/json");
        });
    }

    /// <summary>The message's text: a string, or its text blocks joined.</summary>
    static string Content(JsonNode? content) => content switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray blocks => string.Concat(blocks.Select(b => (string?)b?["text"] ?? "")),
        _ => "",
    };

    /// <summary>The answer AskClaude wants: {"name", "note", "mods": [{"i", "why", "fit"}]}, picked from the prompt.</summary>
    static string Build(string prompt)
    {
        var lines = prompt.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var request = lines.FirstOrDefault(l => l.StartsWith("Player request: "))?["Player request: ".Length..].Trim() ?? "";
        var avoid = (lines.FirstOrDefault(l => l.StartsWith("Must avoid: "))?["Must avoid: ".Length..] ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var max = Regex.Match(prompt, @"Pick up to (\d+) mods") is { Success: true } m ? int.Parse(m.Groups[1].Value) : int.MaxValue;

        // The rows: "i. Name | description | tags: a,b | downloads: n | updated: yyyy-MM", from "Catalog:" to a blank line.
        var rows = new List<(int I, string Row)>();
        foreach (var line in lines.SkipWhile(l => l.Trim() != "Catalog:").Skip(1).TakeWhile(l => l.Trim() != ""))
            if (Regex.Match(line, @"^(\d+)\.\s+(.*)$") is { Success: true } row)
                rows.Add((int.Parse(row.Groups[1].Value), row.Groups[2].Value));

        var wanted = Words(request);
        var mods = new JsonArray();
        foreach (var (i, row) in rows)
        {
            if (mods.Count >= max) break;
            if (avoid.Any(a => row.Contains(a, StringComparison.OrdinalIgnoreCase))) continue;
            // Words of the name, description and tags; the downloads and updated fields are numbers, not topics.
            var own = Words(string.Join(' ', row.Split(" | ")
                .Where(f => !f.StartsWith("downloads:") && !f.StartsWith("updated:"))
                .Select(f => f.StartsWith("tags:") ? f["tags:".Length..] : f))).ToHashSet();
            var shared = wanted.Where(own.Contains).ToList();
            if (shared.Count == 0) continue;
            mods.Add(new JsonObject { ["i"] = i, ["why"] = "shares: " + string.Join(", ", shared), ["fit"] = Math.Min(100, 40 + 20 * shared.Count) });
        }

        var first = request.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(3).Select(w => w.Trim(',', '.', ';', ':', '!', '?'));
        var name = string.Join(' ', first.Where(w => w != ""));
        return new JsonObject
        {
            ["name"] = name == "" ? "Build" : char.ToUpperInvariant(name[0]) + name[1..],
            ["note"] = $"Picked {mods.Count} of {rows.Count} catalog rows that share words with the request.",
            ["mods"] = mods,
        }.ToJsonString();
    }

    /// <summary>Lowercase runs of letters and digits, three characters or more, each once, in order.</summary>
    static List<string> Words(string s)
    {
        var words = new List<string>();
        var sb = new StringBuilder();
        foreach (var c in s.ToLowerInvariant() + " ")
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else
            {
                if (sb.Length >= 3 && !words.Contains(sb.ToString())) words.Add(sb.ToString());
                sb.Clear();
            }
        return words;
    }

    /// <summary>An Anthropic-shaped error.</summary>
    static IResult Error(int status, string type, string message) => Results.Text(new JsonObject
    {
        ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message },
    }.ToJsonString(), "application/json", statusCode: status);
}
