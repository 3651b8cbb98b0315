/*
 * States a job moves through; Job.Active counts Queued and Running.
 */
namespace ModLaunch.Core;

public enum JobStatus { Queued, Running, Done, Failed }
