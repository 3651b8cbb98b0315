namespace ModLaunch.Core;

/// <summary>Whether the outside hosts answer: the last request through Http either got an answer or none at all.</summary>
public static class Offline
{
    public static bool Now { get; private set; }

    /// <summary>Raised, on the thread of the request, when the state turns.</summary>
    public static event Action? Changed;

    public static void Set(bool offline)
    {
        if (Now == offline) return;
        Now = offline;
        Changed?.Invoke();
    }

    /// <summary>For the shots: the offline state without a request.</summary>
    public static void Demo(bool on) => Set(on);
}
