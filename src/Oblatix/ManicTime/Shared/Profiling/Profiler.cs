using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times a piece of work as an activity, seen by whatever listens to the source (telemetry).
/// </summary>
public static class Profiler
{
    private static readonly ActivitySource Source = new("Oblatix.ManicTime.Server.Profiler");

    public static IDisposable? Task(string name, string? details = null)
    {
        var activity = Source.StartActivity(name);
        if (details != null)
            activity?.SetTag("details", details);
        return activity;
    }
}
