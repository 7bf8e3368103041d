namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Dir null means the default folder; KeepDays null keeps screenshots without a days limit.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, int? KeepDays, int? MaxSizeMb, bool KeepSynchronizedWithSettings);
