namespace ModLaunch.Views;

/// <summary>Marks a static method taking <see cref="Shots"/> as a demo shot: <c>--demo</c> runs it.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class DemoShotsAttribute : Attribute;
