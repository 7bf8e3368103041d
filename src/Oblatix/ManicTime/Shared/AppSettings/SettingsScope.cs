using System.Globalization;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A scope that settings are kept in: the global scope, or a scope such as User:{id}.
/// </summary>
public record SettingsScope(string Type, string Id)
{
    public static readonly SettingsScope Global = new("Global", "");

    public override string ToString() => Id.Length == 0 ? Type : Type + ":" + Id;
}

public static class SettingsScopes
{
    public static SettingsScope User(int userId) => new("User", userId.ToString(CultureInfo.InvariantCulture));
}
