namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A duration held as whole seconds.
/// </summary>
public record TimeSpanSeconds(long Seconds);

/// <summary>
/// A duration held as whole minutes.
/// </summary>
public record TimeSpanMinutes(long Minutes);
