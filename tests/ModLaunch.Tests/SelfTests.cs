using Xunit;
namespace ModLaunch.Tests;

/// <summary>Each [SelfTest] of the program, through the runner that --selfcheck uses.</summary>
public class SelfTests
{
    public static TheoryData<string> Names() => [.. Program.SelfTests().Select(m => m.Name)];

    [Theory, MemberData(nameof(Names))]
    public void Passes(string name)
    {
        var result = Program.RunSelfTest(Program.SelfTests().Single(m => m.Name == name));
        Assert.False(string.IsNullOrEmpty(result));
    }
}
