using System.Text.Json.Nodes;

namespace ModLaunch.Core;

/// <summary>The user's settings: one object in DataDir/config.json.</summary>
public static class Settings
{
    static readonly JsonFile File = new(Path.Combine(Paths.DataDir, "config.json"), () => new JsonObject());

    public static JsonObject Data => File.Data;

    public static void Save() => File.Save();
}
