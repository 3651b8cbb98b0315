using System.Reflection;
using ModLaunch.Features;
using ModLaunch.Mods;

namespace ModLaunch.Core;

/// <summary>
/// Background work, one job at a time in the order asked. Changed and Finished are raised on the thread that
/// called Run when it has a synchronization context (the UI thread), else on a pool thread.
/// </summary>
public static class Jobs
{
    /// <summary>Newest first; the last 50 finished ones stay.</summary>
    public static List<Job> All { get; } = [];

    public static event Action<Job>? Changed;
    public static event Action<Job>? Finished;

    static readonly SemaphoreSlim One = new(1, 1);

    /// <summary>Queues work; it reports its steps through the progress it is given, and what it throws fails the job.</summary>
    public static Job Run(string title, string game, Func<Job, IProgress<InstallStep>, CancellationToken, Task> work)
    {
        var job = new Job { Title = title, GameName = game };
        var progress = new Progress<InstallStep>(s =>
        {
            if (job.Status != JobStatus.Running) return;     // a late report after the end
            job.Step = I18n.T(s.Key, ("name", s.Name));
            job.Ratio = s.Ratio >= 0 ? s.Ratio : s.Total > 0 ? (double)s.Done / s.Total : -1;
            Changed?.Invoke(job);
        });
        All.Insert(0, job);
        Changed?.Invoke(job);
        _ = Go(job, progress, work);
        return job;
    }

    static async Task Go(Job job, IProgress<InstallStep> progress, Func<Job, IProgress<InstallStep>, CancellationToken, Task> work)
    {
        await One.WaitAsync();
        try
        {
            job.Status = JobStatus.Running;
            Changed?.Invoke(job);
            await Task.Run(() => work(job, progress, CancellationToken.None));
            job.Status = JobStatus.Done;
            job.Ratio = 1;
        }
        catch (Exception e)
        {
            job.Status = JobStatus.Failed;
            job.Error = Explain(e);
        }
        finally { One.Release(); }
        try { History.Add(job); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        foreach (var old in All.Where(j => !j.Active).Skip(50).ToList()) All.Remove(old);
        Changed?.Invoke(job);
        Finished?.Invoke(job);
    }

    /// <summary>What went wrong, in one short line: the innermost cause's first line, or the HTTP status.</summary>
    public static string Explain(Exception e)
    {
        while (e is AggregateException or TargetInvocationException && e.InnerException is { } inner) e = inner;
        if (e is HttpRequestException { StatusCode: { } code }) return $"HTTP {(int)code} {code}";
        if (e is OperationCanceledException) return I18n.T("jobs.cancelled");
        var line = e.Message.Split('\n', 2)[0].Trim();
        if (line == "") line = e.GetType().Name;
        return line.Length > 160 ? line[..159] + "…" : line;
    }
}
