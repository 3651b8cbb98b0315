using System.Text.Json;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Minecraft;

// A hosted Minecraft server: a vanilla or fabric server.jar run outside the game.
public sealed class McHosted {
    public required string Id { get; init; }
    public string Name { get; set; } = "";
    public string GameVersion { get; set; } = "";
    public string Loader { get; set; } = "vanilla";          // vanilla | fabric
    public string LoaderVersion { get; set; } = "";          // fabric only
    public string Dir { get; set; } = "";                    // set by McHost while loading
    public int Port { get; set; } = 25565;
    public int MaxPlayers { get; set; } = 10;
    public string Motd { get; set; } = "";                   // empty → Name
    public string Difficulty { get; set; } = "normal";
    public bool WhiteList { get; set; }
    public int MemoryMb { get; set; } = 2048;                // -Xmx
    public string Board { get; set; } = "";                  // its entry on the server board, "" when not listed
    public DateTime Created { get; set; } = DateTime.UtcNow;

    public bool Fabric => Loader == "fabric";

    // The jar to launch: Fabric's own server launcher, or the vanilla server jar.
    public string Jar => Fabric ? "fabric-server-launch.jar" : "server.jar";

    // Installed means both jars are on disk — server.jar is the vanilla server too, and also
    // what the Fabric launcher jar runs underneath.
    public bool Installed => File.Exists(Path.Combine(Dir, "server.jar"))
                             && File.Exists(Path.Combine(Dir, Jar));

    public string Label => Fabric ? "Fabric " + GameVersion : "Minecraft " + GameVersion;

    public JsonObject ToJson() => new() {
        ["name"] = Name, ["gameVersion"] = GameVersion, ["loader"] = Loader,
        ["loaderVersion"] = LoaderVersion,
        ["port"] = Port, ["maxPlayers"] = MaxPlayers, ["motd"] = Motd,
        ["difficulty"] = Difficulty, ["whiteList"] = WhiteList, ["memoryMb"] = MemoryMb,
        ["board"] = Board, ["created"] = Created.ToString("o")
    };

    public static McHosted FromJson(string id, string dir, JsonNode n) {
        var s = new McHosted { Id = id, Dir = dir };
        s.Name = n.Str("name") ?? id;
        s.GameVersion = n.Str("gameVersion") ?? "";
        // Any loader other than "fabric" is read as vanilla.
        s.Loader = n.Str("loader") == "fabric" ? "fabric" : "vanilla";
        s.LoaderVersion = n.Str("loaderVersion") ?? "";
        // A missing or non-positive port becomes 25565. The result is then kept within
        // 1024..65535, so 80 becomes 1024.
        s.Port = (int)Math.Clamp(n.Long("port") is var port && port > 0 ? port : 25565, 1024, 65535);
        // Player count is kept within 1..100, so 500 becomes 100.
        s.MaxPlayers = (int)Math.Clamp(n.Long("maxPlayers") is var max && max > 0 ? max : 10, 1, 100);
        s.Motd = n.Str("motd") ?? "";
        // Only difficulties in McHost.Difficulties are accepted; anything else becomes normal.
        s.Difficulty = McHost.Difficulties.Contains(n.Str("difficulty")) ? n.Str("difficulty")! : "normal";
        s.WhiteList = n.Bool("whiteList", false);
        // Memory is kept between 1024 and 65536 MB, and that value goes to -Xmx.
        s.MemoryMb = (int)Math.Clamp(n.Long("memoryMb") is var m && m > 0 ? m : 2048, 1024, 65536);
        s.Board = n.Str("board") ?? "";
        // An unreadable date becomes the load time, so it can differ on every load until the file
        // is saved.
        s.Created = DateTime.TryParse(n.Str("created"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var cr) ? cr : DateTime.UtcNow;
        return s;
    }
}
