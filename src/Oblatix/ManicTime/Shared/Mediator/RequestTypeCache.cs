using System.Reflection;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The UI request types of this program by name: the types that carry UiRequestAttribute.
/// </summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _types = typeof(RequestTypeCache).Assembly.GetTypes()
        .Where(type => type.GetCustomAttribute<UiRequestAttribute>(false) != null)
        .ToDictionary(type => type.Name);

    public Type? GetType(string requestName) => _types.GetValueOrDefault(requestName);
}
