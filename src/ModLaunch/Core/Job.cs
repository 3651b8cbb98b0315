namespace ModLaunch.Core;

/// <summary>One background task (an install, a download) as the downloads list shows it.</summary>
public sealed class Job
{
    public string Title { get; set; } = "";
    public string GameName { get; set; } = "";
    public JobStatus Status { get; set; } = JobStatus.Queued;
    /// <summary>What it is doing now, in words.</summary>
    public string Step { get; set; } = "";
    public string? Error { get; set; }
    /// <summary>0..1, or below 0 while the end is unknown.</summary>
    public double Ratio { get; set; } = -1;

    public bool Active => Status is JobStatus.Queued or JobStatus.Running;

    /// <summary>For the demo shots: a download at done of total bytes, at speed bytes a second.</summary>
    public Job WithDemoBytes(long done, long total, long speed)
    {
        Ratio = total > 0 ? (double)done / total : -1;
        Step = $"{Step} · {Mb(done)} / {Mb(total)} MB · {Mb(speed)} MB/s";
        return this;
    }

    static string Mb(long bytes) => (bytes / 1048576.0).ToString("0.0", I18n.Culture);
}
