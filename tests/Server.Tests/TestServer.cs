using System.Net;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The program as its start joins it, on a fresh data folder, with the web host on a free loopback
/// port when asked for.
/// </summary>
public sealed class TestServer : IAsyncDisposable
{
    public const string AdminUsername = "admin@example.com";
    public const string AdminPassword = "secret";

    public string DataDir { get; }
    public string[] Args { get; }
    /// <summary>
    /// Set by StartAsync right after construction.
    /// </summary>
    public IContainer Container { get; private set; } = null!;
    public WebApplication? App { get; private set; }
    public HttpClient Client { get; private set; } = null!;

    private TestServer(string dataDir, string[] args)
    {
        DataDir = dataDir;
        Args = args;
    }

    public static async Task<TestServer> StartAsync(bool web = true, string? dataDir = null, params string[] args)
    {
        dataDir ??= Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
        // Caller args come last, so under the last-value-wins rule of command-line configuration
        // they can override the admin seed.
        var server = new TestServer(dataDir, ["--DataDir", dataDir, "--Setup:AdminUsername", AdminUsername, "--Setup:AdminPassword", AdminPassword, .. args]);
        server.Container = await Program.BuildApplicationContainerAsync(Program.BuildConfiguration(server.Args));
        if (web)
        {
            // --urls goes only to the web host. Port 0 lets the OS pick a free port, which is read
            // back from IServerAddressesFeature after start.
            server.App = Program.BuildWebApplication([.. server.Args, "--urls", "http://127.0.0.1:0"], server.Container);
            await server.App.StartAsync();
            var address = server.App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            server.Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(address) };
        }
        return server;
    }

    /// <summary>
    /// Stops this server and starts another one on the same data folder.
    /// </summary>
    public async Task<TestServer> RestartAsync(params string[] args)
    {
        // App stays set after disposal, so a server that had a web host restarts with one. Only
        // the args passed here are added, not the first run's extras.
        await DisposeAsync();
        return await StartAsync(App != null, DataDir, args);
    }

    public T Resolve<T>() where T : notnull => Container.Resolve<T>();

    public Task<HttpResponseMessage> SignInAsync(string username = AdminUsername, string password = AdminPassword)
    {
        return Client.PostAsync("ui-api/signIn", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = username, ["password"] = password }));
    }

    /// <summary>
    /// A local user who can sign in, a member of no role.
    /// </summary>
    public async Task<ServerUser> AddLocalUserAsync(string username, string password = "pass")
    {
        // The user key is the lower-cased username, and the password is hashed before saving.
        var user = ServerUser.CreateNew("ManicTime", username.ToLower(), username, username, null) with
        {
            Password = Resolve<PasswordHasher>().HashPassword(password),
        };
        return await Resolve<IUserDatabase>().SaveAsync(user, CancellationToken.None);
    }

    public async Task SetSettingAsync(string rootKey, object value)
    {
        using var updater = await Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        updater.Set(rootKey, Newtonsoft.Json.Linq.JToken.FromObject(value));
        await updater.CommitAsync(CancellationToken.None);
    }

    /// <summary>
    /// Runs the action in the context of the user, with the operations the user's roles give.
    /// </summary>
    public async Task<T> AsUserAsync<T>(ServerUser user, Func<Task<T>> action)
    {
        var token = await Resolve<ServerRoleDatabase>().GetAuthorizationTokenAsync(user.UserId, CancellationToken.None);
        // The user context scope lasts until the action's task completes, since the await sits
        // inside the using block.
        using (Resolve<IUserContextScopeFactory>().Create(new UserContext(user, token, SettingsScopes.User(user.UserId))))
            return await action();
    }

    public async Task<ServerUser> AdminAsync()
    {
        // Single throws unless exactly one user has the admin's key.
        var users = await Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", AdminUsername), CancellationToken.None);
        return users.Single();
    }

    public async ValueTask DisposeAsync()
    {
        // Client is null without a web host. The app is disposed before the container that was
        // handed to it.
        Client?.Dispose();
        if (App != null)
            await App.DisposeAsync();
        await Container.DisposeAsync();
    }
}
