namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Operations a user may be authorized for; server roles hold them by name.
/// </summary>
public enum Operation
{
    EditSettings,
    EditScreenshotsSettings,
    CreateSetup,
    EditTimelines,
    ViewUsers,
}
