/*
 * Runs the admin web API end to end against a started TestServer: sign-in, refusals for callers
 * without rights, screenshot settings that outlive a restart, the tracker setup file and the user
 * check. Each test starts its own server, and tests that restart it dispose the new instance that
 * RestartAsync returns. The helpers post form fields and read JSON answers.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class AdminApiTests
{
    [Fact]
    public async Task SignIn_GivesTheAdminACookie_AndRefusesEverythingElse()
    {
        await using var server = await TestServer.StartAsync();
        // The locked user is created normally, then read back and saved with a lock secret,
        // because Lock only changes a copy.
        await server.AddLocalUserAsync("locked@example.com");
        var locked = (await server.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", "locked@example.com"), default)).Single();
        await server.Resolve<IUserDatabase>().SaveAsync(locked.Lock("hash"), default);

        // Before sign-in the settings endpoint refuses with Unauthorized, in contrast to the last
        // assertion, made after the admin signs in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SignInAsync(password: "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SignInAsync("nobody@example.com")).StatusCode);
        // An empty password is refused just like a wrong one.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SignInAsync(password: "")).StatusCode);
        // The password is the one that works for other local users, yet the lock secret alone is
        // enough to refuse.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SignInAsync("locked@example.com", "pass")).StatusCode);
        // Sign-in matches the admin's name regardless of case.
        Assert.Equal(HttpStatusCode.OK, (await server.SignInAsync("Admin@Example.com")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("ui-api/screenshotsSettings")).StatusCode);
    }

    [Fact]
    public async Task AUserWithoutTheOperation_IsForbidden()
    {
        await using var server = await TestServer.StartAsync();
        await server.AddLocalUserAsync("user@example.com");
        await server.SignInAsync("user@example.com", "pass");

        // Forbidden rather than Unauthorized: the user is signed in but lacks the operation, and
        // every setup endpoint, including the user check, is refused too.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.GetAsync("ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.PostAsync("ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.GetAsync("ui-api/setup/checkUser?clientUsername=admin@example.com")).StatusCode);
    }

    [Fact]
    public async Task ScreenshotsSettings_AreSavedAndReadBack_AlsoAfterARestart()
    {
        // Not under using, because RestartAsync hands back a new server, and that one is disposed
        // instead.
        var server = await TestServer.StartAsync();
        await server.SignInAsync();
        await PostAsync(server, "ui-api/screenshotsSettings", ("screenshotsEnabled", "true"), ("path", "/srv/shots"), ("isPathDefault", "false"), ("daysLimitValue", "30"));
        Assert.Equal(new JObject { ["enabled"] = true, ["dir"] = "/srv/shots", ["keepDays"] = 30 }, await GetJsonAsync(server, "ui-api/screenshotsSettings"), JToken.EqualityComparer);

        // Only the flag is sent; the earlier path and day limit survive, as the read after the
        // restart shows.
        await PostAsync(server, "ui-api/screenshotsSettings", ("screenshotsEnabled", "false"));
        server = await server.RestartAsync();
        await using (server)
        {
            await server.SignInAsync();
            Assert.Equal(new JObject { ["enabled"] = false, ["dir"] = "/srv/shots", ["keepDays"] = 30 }, await GetJsonAsync(server, "ui-api/screenshotsSettings"), JToken.EqualityComparer);
            await PostAsync(server, "ui-api/screenshotsSettings", ("screenshotsEnabled", "true"), ("path", "/other"), ("isPathDefault", "true"));
            // With isPathDefault true, dir comes back null despite the path sent, and keepDays is
            // null with no day limit in this post.
            Assert.Equal(new JObject { ["enabled"] = true, ["dir"] = null, ["keepDays"] = null }, await GetJsonAsync(server, "ui-api/screenshotsSettings"), JToken.EqualityComparer);
        }
    }

    [Fact]
    public async Task ScreenshotsSettings_UnderOpenIdConnect_ShowOnlyTheFlag_AndAreNotChanged()
    {
        // The extra arguments switch the server to OpenID Connect sign-in.
        await using var server = await TestServer.StartAsync(true, null, "--AuthenticationType", "OpenIdConnect");
        await server.SignInAsync();

        await PostAsync(server, "ui-api/screenshotsSettings", ("screenshotsEnabled", "true"), ("isPathDefault", "true"), ("daysLimitValue", "5"));

        var settings = await GetJsonAsync(server, "ui-api/screenshotsSettings");
        // The post reports success, yet enabled stays false and keepDays null, so nothing was
        // stored.
        Assert.False((bool)settings["enabled"]!);
        Assert.Equal(JTokenType.Null, settings["keepDays"]!.Type);
    }

    [Fact]
    public async Task Setup_ReturnsTheDeploymentContent_AndTheClientFile()
    {
        await using var server = await TestServer.StartAsync();
        await server.SignInAsync();
        // With no DeploymentContent setting the GET answers NoContent, while the POST still builds
        // a file that holds only the server URL.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("ui-api/setup")).StatusCode);
        var emptyFile = JObject.Parse(await (await server.Client.PostAsync("ui-api/setup", null)).Content.ReadAsStringAsync());
        // The URL is the client's base address without its trailing slash.
        Assert.Equal(server.Client.BaseAddress!.ToString().TrimEnd('/'), (string?)emptyFile["server"]!["url"]);

        await server.SetSettingAsync("DeploymentContent", new { Server = new { Password = "pw" } });
        Assert.Equal("pw", (string?)(await GetJsonAsync(server, "ui-api/setup"))["server"]!["password"]);
        var response = await server.Client.PostAsync("ui-api/setup", null);
        var text = await response.Content.ReadAsStringAsync();

        Assert.Equal("application/json", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition!.FileName);
        // Checks that the download is indented with two spaces, not only that it parses.
        Assert.Contains("\n  \"server\": {", text);
        // The file adds _override set to forbid beside the stored content and the server URL.
        Assert.Equal(new JObject
        {
            ["server"] = new JObject { ["url"] = server.Client.BaseAddress!.ToString().TrimEnd('/'), ["password"] = "pw" },
            ["_override"] = "forbid",
        }, JObject.Parse(text), JToken.EqualityComparer);
    }

    [Fact]
    public async Task CheckUser_TellsUnknownUnlockedAndLockedLocalUsersApart()
    {
        await using var server = await TestServer.StartAsync();
        await server.SignInAsync();
        var database = server.Resolve<IUserDatabase>();
        // A locked local user, saved straight to the database.
        await database.SaveAsync(ServerUser.CreateNew("ManicTime", "new@example.com", "new@example.com", "New", null).Lock("hash"), default);

        // Empty and unknown names are Invalid, the admin matches in any case, and the locked user
        // is ValidForSend.
        Assert.Equal("Invalid", await CheckAsync(""));
        Assert.Equal("Invalid", await CheckAsync("nobody@example.com"));
        Assert.Equal("Valid", await CheckAsync("ADMIN@example.com"));
        Assert.Equal("ValidForSend", await CheckAsync("new@example.com"));

        // Parsing the JSON string answer and calling ToString gives its text without quotes.
        Task<string> CheckAsync(string username) => server.Client.GetStringAsync("ui-api/setup/checkUser?clientUsername=" + Uri.EscapeDataString(username))
            .ContinueWith(t => JToken.Parse(t.Result).ToString());
    }

    [Fact]
    public async Task CheckUser_UnderWindows_RefusesANameWithoutMachine()
    {
        await using var server = await TestServer.StartAsync(true, null, "--AuthenticationType", "Windows");
        await server.SignInAsync();

        // A bare name with no machine or domain part is Invalid under Windows sign-in; the raw
        // answer keeps its JSON quotes.
        Assert.Equal("\"Invalid\"", await server.Client.GetStringAsync("ui-api/setup/checkUser?clientUsername=bob"));
    }

    private static async Task PostAsync(TestServer server, string path, params (string Name, string Value)[] fields)
    {
        var response = await server.Client.PostAsync(path, new FormUrlEncodedContent(fields.ToDictionary(f => f.Name, f => f.Value)));
        // Fails the test on any non-success status, so a refused post is not missed.
        response.EnsureSuccessStatusCode();
    }

    private static async Task<JObject> GetJsonAsync(TestServer server, string path) => JObject.Parse(await server.Client.GetStringAsync(path));
}
