/*
 * Marks a class as a UI request, requiring a signed-in user unless given None, and holds the
 * web-default JSON options in indented and compact forms.
 */
using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// Not inherited, and RequestTypeCache looks it up without inheritance, so each request class must
/// carry it itself.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class UiRequestAttribute(UiRequestAccess access = UiRequestAccess.Authenticated) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}

public enum UiRequestAccess
{
    None,
    Authenticated,
}

public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web);
}
