/*
 * Immutable project record; its script path and metadata are both derived from Dir.
 */
using System.Text.Json;

namespace ModLaunch.Creator;

public sealed record Project(string Id, string Dir, string Name, string Game, DateTime Updated,
    string Version = "")
{
    public string Script => Path.Combine(Dir, "main.mls");

    /// <summary>
    /// Calls ProjectMeta.Load on every call; the result is not cached.
    /// </summary>
    public ProjectMeta Meta() => ProjectMeta.Load(Dir);
}
