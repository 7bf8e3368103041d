using System.Security.Cryptography;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication.Cookies;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Stubs;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public static class Program
{
    public static async Task Main(string[] args)
    {
        await using var applicationContainer = await BuildApplicationContainerAsync(BuildConfiguration(args));
        await BuildWebApplication(args, applicationContainer).RunAsync();
    }

    /// <summary>
    /// appsettings.json beside the program, then the command line.
    /// </summary>
    public static IConfiguration BuildConfiguration(params string[] args)
    {
        return new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").AddCommandLine(args).Build();
    }

    /// <summary>
    /// The application container: every service of the jobs, with the database schema in place, the
    /// protection keys set and the first administrator created.
    /// </summary>
    public static async Task<IContainer> BuildApplicationContainerAsync(IConfiguration configuration)
    {
        var services = new ServiceCollection();
        services.AddLogging(logging => logging.AddConfiguration(configuration.GetSection("Logging")).AddConsole());
        services.AddSingleton(configuration);
        services.AddSingleton(TimeProvider.System);

        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterModule<LicensingModule>();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterActiveDirectory();
        builder.RegisterInstance(new Database(configuration["DataDir"] ?? "data"));
        builder.RegisterType<GlobalAppSettings>().SingleInstance();
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<RequestTypeCache>().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<LicenseStatusProvider>().SingleInstance();
        builder.RegisterType<LicenseWriter>().SingleInstance();
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<VisibleUsersChecker>().SingleInstance();
        builder.RegisterType<TeamMembersChecker>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        if (OperatingSystem.IsWindows())
            builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        else
            builder.RegisterType<WindowsAccountsFileUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        return await StartAsync(builder.Build(), configuration);
    }

    public static WebApplication BuildWebApplication(string[] args, IContainer applicationContainer)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(Program).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(applicationContainer));
        // The application container's log providers serve the web host too.
        builder.Logging.ClearProviders();
        builder.Services.AddControllers(options => options.Filters.Add<ApiExceptionFilter>()).AddNewtonsoftJson();
        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options =>
        {
            options.Events.OnRedirectToLogin = context => Answer(context.Response, StatusCodes.Status401Unauthorized);
            options.Events.OnRedirectToAccessDenied = context => Answer(context.Response, StatusCodes.Status403Forbidden);
        });
        builder.Services.AddAuthorization();
        builder.Services.AddEncryptedDataProtection(applicationContainer);
        builder.Services.AddApplicationInsightsTelemetry(options =>
        {
            options.ConnectionString = null;
            options.EnableHeartbeat = false;
            options.EnableAzureInstanceMetadataTelemetryModule = false;
            options.EnableQuickPulseMetricStream = false;
        });
        builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsightsSampling"));

        var app = builder.Build();
        app.ConfigureAppInsights();
        app.UseRouting();
        app.UseAuthentication();
        app.UseUserContext();
        app.UseUi();
        app.UseAuthorization();
        app.MapControllers();
        return app;
    }

    private static Task Answer(HttpResponse response, int statusCode)
    {
        response.StatusCode = statusCode;
        return Task.CompletedTask;
    }

    private static async Task<IContainer> StartAsync(IContainer container, IConfiguration configuration)
    {
        container.Resolve<Database>().CreateSchema();
        ApplicationLog.Logger = container.Resolve<ILoggerFactory>().CreateLogger("Oblatix.ManicTime.Server");
        await SetProtectionKeysAsync(container.Resolve<GlobalAppSettings>());
        await CreateFirstAdministratorAsync(container, configuration);
        return container;
    }

    /// <summary>
    /// The key and IV are generated once and kept in the global settings, so what was encrypted
    /// before a restart still decrypts after it.
    /// </summary>
    private static async Task SetProtectionKeysAsync(GlobalAppSettings globalAppSettings)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        if ((string?)updater.GetValue("ProtectionKey") == null || (string?)updater.GetValue("ProtectionIv") == null)
        {
            updater.Set("ProtectionKey", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            updater.Set("ProtectionIv", Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)));
            await updater.CommitAsync(CancellationToken.None);
        }

        var key = Convert.FromBase64String((string)updater.GetValue("ProtectionKey")!);
        AesXmlProtector.SetKey(key);
        AesXmlProtector.SetIv(Convert.FromBase64String((string)updater.GetValue("ProtectionIv")!));
        SecretHasher.SetKey(key);
    }

    /// <summary>
    /// With no users yet and Setup:AdminUsername and Setup:AdminPassword set, that local user is
    /// created unlocked and made an administrator.
    /// </summary>
    private static async Task CreateFirstAdministratorAsync(IContainer container, IConfiguration configuration)
    {
        var (username, password) = (configuration["Setup:AdminUsername"], configuration["Setup:AdminPassword"]);
        var userDatabase = container.Resolve<IUserDatabase>();
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)
            || (await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, CancellationToken.None)).Length > 0)
            return;

        var admin = ServerUser.CreateNew("ManicTime", username.ToLower(), username, username, null) with
        {
            Password = container.Resolve<PasswordHasher>().HashPassword(password),
        };
        admin = await userDatabase.SaveAsync(admin, CancellationToken.None);
        await container.Resolve<ServerRoleDatabase>().AddMemberAsync("Administrators", admin.UserId, CancellationToken.None);
    }
}
