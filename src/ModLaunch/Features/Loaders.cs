/*
 * Holds one shared loader installer for the whole app.
 */
namespace ModLaunch.Features;

/// <summary>The loader installer.</summary>
public static class Loaders
{
    public static LoaderInstaller Loader { get; } = new();
}
