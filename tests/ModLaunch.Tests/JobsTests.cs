using Xunit;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Tests;

/// <summary>Background jobs: their order, their end and the history they leave.</summary>
public class JobsTests
{
    [Fact]
    public async Task JobsRunInTurnAndLandInTheHistory()
    {
        var steps = new List<string>();
        var done = new TaskCompletionSource();
        Jobs.Finished += j => { if (j.Title == "Fails") done.TrySetResult(); };
        var ok = Jobs.Run("Works", "Valheim", async (job, progress, ct) =>
        {
            progress.Report(new Mods.InstallStep("install.extract", "Jotunn", 1, 4));
            await Task.Delay(100, ct);
            steps.Add("works");
        });
        var bad = Jobs.Run("Fails", "Valheim", (job, progress, ct) =>
        {
            steps.Add("fails");
            throw new HttpRequestException("no", null, System.Net.HttpStatusCode.NotFound);
        });
        Assert.Equal(JobStatus.Queued, bad.Status);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(["works", "fails"], steps);                                                 // in the order asked
        Assert.Equal((JobStatus.Done, 1.0), (ok.Status, ok.Ratio));
        Assert.Equal((JobStatus.Failed, "HTTP 404 NotFound"), (bad.Status, bad.Error));
        Assert.Same(bad, Jobs.All[0]);
        var history = History.All();
        Assert.Equal(("Fails", false), (history[0].Title, history[0].Ok));
        Assert.Equal(("Works", true), (history[1].Title, history[1].Ok));
    }

    [Fact]
    public void ExplainSaysWhatWentWrongInOneLine()
    {
        Assert.Equal("disk full", Jobs.Explain(new AggregateException(new IOException("disk full\nat X.Y()"))));
        Assert.Equal(I18n.T("jobs.cancelled"), Jobs.Explain(new TaskCanceledException()));
        Assert.Equal(160, Jobs.Explain(new Exception(new string('x', 500))).Length);
    }
}
