using Xunit;
namespace ModLaunch.Tests;

/// <summary>Each [SelfTest] of the program, through the runner that --selfcheck uses; BlocksBuildAMod builds controls,
/// so it runs on the UI thread (CreatorTests).</summary>
public class SelfTests
{
    public static TheoryData<string> Names() => [.. Program.SelfTests().Select(m => m.Name).Where(n => n != "BlocksBuildAMod")];

    [Theory, MemberData(nameof(Names))]
    public void Passes(string name)
    {
        var result = Program.RunSelfTest(Program.SelfTests().Single(m => m.Name == name));
        Assert.False(string.IsNullOrEmpty(result));
    }
}
