using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsDto
{
    public ClientSettingsLicensingDto? Licensing { get; set; }

    [JsonExtensionData]
    public IDictionary<string, Newtonsoft.Json.Linq.JToken>? OtherSettings { get; set; }
}

public class ClientSettingsLicensingDto
{
    /// <summary>
    /// The licence as the text that PeriodSpec.Parse reads.
    /// </summary>
    public string? License { get; set; }
}

/// <summary>
/// The client deployment file.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }

    public string? _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }

    public string? Password { get; set; }
}

[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Invalid,
    Valid,
    ValidForSend,
}
