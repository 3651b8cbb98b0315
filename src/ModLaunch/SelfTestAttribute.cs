namespace ModLaunch;

/// <summary>Marks a static method returning string as a self-test: <c>--selfcheck</c> runs it. The string is a pass
/// ("skipped..." a pass with a note); an exception is a failure.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class SelfTestAttribute : Attribute;
