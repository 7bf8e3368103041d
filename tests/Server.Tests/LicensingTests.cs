/*
 * Tests the licence API through a running TestServer, the parsing and describing of period specs,
 * and the licence key engine directly. The key tests build their own settings XML with a fresh RSA
 * key. LoadSettings makes that XML current, GenerateLicenseKey signs with it, and
 * ValidateLicenseKey checks keys against either the current settings or a given XML text. Tests
 * that restart the server keep and dispose the instance RestartAsync returns.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Xml;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Xunit;

namespace Server.Tests;

public class LicensingTests
{
    [Fact]
    public async Task LicenseApi_SavesTheTrial_AndRefusesEveryKey()
    {
        var server = await TestServer.StartAsync();
        await server.SignInAsync();
        // With no licence saved the GET answers NoContent, and the checks then show that the given
        // name and key, and even empty ones, are Invalid.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("ui-api/license")).StatusCode);
        var check = JObject.Parse(await server.Client.GetStringAsync("ui-api/license/check?licenseName=abc123&licenseKey=ABCD-EFGH-JKLM"));
        Assert.Equal("Invalid", (string?)check["errorMessage"]);
        Assert.Equal("Invalid", (string?)JObject.Parse(await server.Client.GetStringAsync("ui-api/license/check?licenseName=&licenseKey="))["errorMessage"]);

        (await server.Client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        (await server.Client.PostAsJsonAsync("ui-api/license", new { licenseType = "other" })).EnsureSuccessStatusCode();
        // After the restart the licence type is still trial, so the later post of "other"
        // succeeded without replacing it.
        server = await server.RestartAsync();
        await using (server)
        {
            await server.SignInAsync();
            Assert.Equal("trial", (string?)JObject.Parse(await server.Client.GetStringAsync("ui-api/license"))["licenseType"]);

            (await server.Client.PostAsJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "abc123", licenseKey = "ABCD-EFGH" })).EnsureSuccessStatusCode();
            // The invalid key is still written into the client settings as name, table entry 21471
            // and key, yet the GET answers NoContent.
            Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("ui-api/license")).StatusCode);
            Assert.Contains("abc123" + StringTable.ywo(21471) + "ABCD-EFGH", server.Resolve<GlobalAppSettings>().GetSnapshot().GetClientSettings()!.ToString());
        }
    }

    [Fact]
    public async Task LicenseApi_WithoutEditSettings_AnswersNothing_AndForbidsSaving()
    {
        await using var server = await TestServer.StartAsync();
        await server.AddLocalUserAsync("user@example.com");
        await server.SignInAsync("user@example.com", "pass");

        // Without the right, the check answers an object whose every property is null, and saving
        // is Forbidden.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("ui-api/license")).StatusCode);
        var check = JObject.Parse(await server.Client.GetStringAsync("ui-api/license/check?licenseName=a&licenseKey=b"));
        Assert.All(check.Properties(), p => Assert.Equal(JTokenType.Null, p.Value.Type));
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).StatusCode);
    }

    [Fact]
    public async Task LicenseStatus_WithoutALicensingSection_IsCaughtByTheGuard()
    {
        // Started without the web part, so only the services are used.
        await using var server = await TestServer.StartAsync(web: false);
        await server.SetSettingAsync("ClientSettings", new { Other = 1 });

        // With client settings that lack a licensing section, resolving the status throws
        // ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => server.Resolve<LicenseStatusProvider>().Resolve());
    }

    [Fact]
    public void PeriodSpec_ParsesAndDescribesItsForms()
    {
        // Whitespace gives null and entry 21413 gives an unlimited spec. A name and key joined by
        // entry 21471 are trimmed, and text without that entry throws IndexOutOfRangeException.
        Assert.Null(PeriodSpec.Parse(" "));
        Assert.Equal(PeriodKind.Unlimited, PeriodSpec.Parse(StringTable.ywo(21413)).Kind);
        Assert.Equal(PeriodSpec.Create("name", "key"), PeriodSpec.Parse(" name " + StringTable.ywo(21471) + " key "));
        Assert.Throws<IndexOutOfRangeException>(() => PeriodSpec.Parse("no separator"));

        // Describe joins name and key with entry 21415, and an empty key describes as an empty
        // string.
        Assert.Equal(StringTable.ywo(21421), PeriodSpec.Empty.Describe());
        Assert.Equal("a" + StringTable.ywo(21415) + "b", PeriodSpec.Create("a", "b").Describe());
        Assert.Equal("", PeriodSpec.Create("a", "").Describe());
    }

    [Fact]
    public void KeyEngine_MakesKeysItsOwnSettingsAccept_AndRefusesAnyOther()
    {
        var provider = new LicenseKeyProvider(NullLoggerFactory.Instance);
        var settingsXml = SettingsXml("notes one", includePrivateKey: true);
        LicenseKeyProvider.LoadSettings(settingsXml);
        // Signed with the private key just loaded; the quantity 7 comes back on validation.
        var key = provider.GenerateLicenseKey(LicenseKeyProvider.CurrentSettings, "user data", 7);

        // Validated against XML rebuilt from the current settings with only the public RSA part,
        // which shows that part alone verifies the key.
        var license = provider.ValidateLicenseKey(SettingsXml("notes one", false, LicenseKeyProvider.CurrentSettings), key);
        Assert.Equal(("user data", 7, key), (license.LicenseName, license.Quantity, license.LicenseKey));
        Assert.Equal("user data", provider.GetUsageKey(key));

        // Swaps the character at index 10 between A and B, and the last character between 2 and 3,
        // so a single changed character makes the key fail.
        var changed = key[..10] + (key[10] == 'A' ? 'B' : 'A') + key[11..];
        Assert.Null(provider.ValidateLicenseKey(changed));
        Assert.Null(provider.ValidateLicenseKey(key[..^1] + (key[^1] == '2' ? '3' : '2')));
        Assert.Null(provider.ValidateLicenseKey(""));
        // New notes come with a new RSA key, so the same key fails; settings text that does not
        // load also gives null.
        Assert.Null(provider.ValidateLicenseKey(SettingsXml("notes two", false), key));
        Assert.Null(provider.ValidateLicenseKey("not a key", key));
    }

    [Fact]
    public void KeyEngine_SavesGetsAndDeletesALicenseByFileName()
    {
        var provider = new LicenseKeyProvider(NullLoggerFactory.Instance);
        LicenseKeyProvider.LoadSettings(SettingsXml("notes", true));
        var key = provider.GenerateLicenseKey(LicenseKeyProvider.CurrentSettings, "saved", 1);
        // A unique name, so that separate runs cannot collide on the same file.
        var fileName = "test-" + Guid.NewGuid().ToString("N") + ".lic";

        Assert.NotNull(provider.SaveLicense(fileName, key));
        Assert.Equal(key, provider.GetLicense(fileName).LicenseKey);
        provider.DeleteLicense(fileName);
        Assert.Null(provider.GetLicense(fileName));
        // Saving an invalid key gives null and, as the next line shows, leaves no file in the
        // program's folder.
        Assert.Null(provider.SaveLicense(fileName, key + "A"));
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, fileName)));
    }

    /// <summary>
    /// A test's own key settings, with a new RSA key unless one is given.
    /// </summary>
    private static string SettingsXml(string notes, bool includePrivateKey, ReportSettings? from = null)
    {
        // Priority 7 and a fresh RSA provider. GenerateSigningKeys then fills in the signing data,
        // but only for new settings, so XML built from existing settings keeps their keys.
        var settings = from ?? new ReportSettings { Name = "Test product", Notes = notes, Priority = 7, SigningProvider = CryptoUtil.CreateRsaProvider() };
        if (from == null)
            LicenseKeyProvider.GenerateSigningKeys(settings);
        var text = new StringBuilder();
        using (var writer = XmlWriter.Create(text))
        {
            writer.WriteStartElement("ReportSettings");
            writer.WriteElementString("Name", settings.Name);
            writer.WriteElementString("Notes", settings.Notes);
            writer.WriteElementString("Priority", settings.Priority.ToString());
            CryptoUtil.WriteBase64Element(writer, "PrimaryKey", settings.PrimaryKey);
            CryptoUtil.WriteBase64Element(writer, "SecondaryKey", settings.SecondaryKey);
            // The private part is written only when asked for, which decides whether the text can
            // sign keys or only verify them.
            CryptoUtil.WriteRsaKey(settings.SigningProvider, writer, "SigningKey", includePrivateKey);
            writer.WriteEndElement();
        }
        return text.ToString();
    }
}
