/*
 * Exposes user management operations: each public method hands its work to a matching worker
 * method and wraps it in UnexpectedErrorHelper.CatchAndThrowAsSoftwareError, so exceptions
 * escaping the worker reach callers as software errors. The constructor only stores its
 * collaborators for those workers and resolves the license status provider itself. Deleting a user
 * runs two steps in order under one license action: remove that user, then clear references left
 * by deleted users. The Active Directory update and the duplicate-username rename are marked
 * Windows-only.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Telemetry;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Autofac.Core.Lifetime;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly LicenseStatusProvider _licenseReader;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Fixed at true for this implementation; nothing here changes it at runtime.
    /// </summary>
    public bool CanEditUsers => true;

    /// <summary>
    /// One keyed async lock per service instance, so every call on the same instance shares it; the
    /// boolean argument is passed to AsyncLockWithKey as is.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    public UserService(
        IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        // Resolved from the container, not taken as a constructor parameter; GetRequiredService
        // throws if LicenseStatusProvider is not registered, which makes construction of this
        // service fail.
        _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
    }

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // The lambda is async so that both awaited steps run inside one wrapped call and an
        // exception from either is converted the same way.
        return UnexpectedErrorHelper.CatchAndThrowAsSoftwareError(async () =>
        {
            // The using declaration keeps this license action alive until the lambda ends, so it
            // covers both the delete and the cleanup, and it is disposed even when one of them
            // throws.
            using var action = _licenseReader.StartActionWithAutomaticCommiting(Features.AddOrEditUsers);
            await DeleteSingleAsync(userId, cancellationToken);
            // Runs only after DeleteSingleAsync completes, so the user just deleted is among those
            // whose references are cleared; if the delete throws, this cleanup is skipped.
            await RemoveAllDeletedUserReferencesAsync(cancellationToken);
        });
    }

    /// <summary>
    /// Public on its own so the reference cleanup can run without a delete; it covers every deleted
    /// user the database holds, not just one.
    /// </summary>
    public Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        return UnexpectedErrorHelper.CatchAndThrowAsSoftwareError(() =>
            _userDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken));
    }

    /// <summary>
    /// SupportedOSPlatform makes the platform analyzer warn at call sites that do not first check
    /// for Windows; the attribute does not stop the call at runtime.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public Task UpdateUserDetailsFromActiveDirectoryAsync(
        IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        return UnexpectedErrorHelper.CatchAndThrowAsSoftwareError(
            () => UpdateUserDetailsFromActiveDirectoryInternalAsync(users, cancellationToken));
    }

    /// <summary>
    /// Also Windows-only, so callers need the same platform check as for the Active Directory
    /// update.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        return UnexpectedErrorHelper.CatchAndThrowAsSoftwareError(() => RenameDuplicateUsernamesInternalAsync(cancellationToken));
    }

    /// <summary>
    /// Takes many sources and returns an array of users, while the single-source overload below
    /// returns a GetOrCreateUserResult instead of a bare user.
    /// </summary>
    public Task<ServerUser[]> GetOrCreateUsersAsync(
        IEnumerable<IUserSource> userSources,
        CancellationToken cancellationToken)
    {
        return UnexpectedErrorHelper.CatchAndThrowAsSoftwareError(() => GetOrCreateUsersAsyncInternal(userSources, cancellationToken));
    }

    public Task<GetOrCreateUserResult> GetOrCreateUserAsync(
        IUserSource userSource,
        CancellationToken cancellationToken)
    {
        return UnexpectedErrorHelper.CatchAndThrowAsSoftwareError(() =>
            GetOrCreateUserAsyncInternal(userSource, cancellationToken));
    }

    /// <summary>
    /// The result is nullable, so callers must handle a null user for a given source rather than
    /// expect one to be created.
    /// </summary>
    public Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        return UnexpectedErrorHelper.CatchAndThrowAsSoftwareError(() => GetAsyncInternal(userSource, cancellationToken));
    }

    /// <summary>
    /// Unlike GetOrCreateUserAsync, this goes straight to the create worker and has no lookup step
    /// of its own.
    /// </summary>
    public Task<ServerUser> CreateUserAsync(
        IUserSource manicTimeUser,
        CancellationToken cancellationToken)
    {
        return UnexpectedErrorHelper.CatchAndThrowAsSoftwareError(() => CreateUserInternalAsync(manicTimeUser, cancellationToken));
    }

    /// <summary>
    /// Unlock and lock both return the user as the worker returns it, so callers can use the result
    /// without a second lookup.
    /// </summary>
    public Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        return UnexpectedErrorHelper.CatchAndThrowAsSoftwareError(
            () => UnlockUserInternalAsync(user, cancellationToken));
    }

    public Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        return UnexpectedErrorHelper.CatchAndThrowAsSoftwareError(
            () => LockUserInternalAsync(user, cancellationToken));
    }

    /// <summary>
    /// primaryTeamId is nullable and is forwarded unchanged, null included; the cancellation token
    /// is optional and defaults to none.
    /// </summary>
    public Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        return UnexpectedErrorHelper.CatchAndThrowAsSoftwareError(
            () => SetPrimaryTeamInternalAsync(userId, primaryTeamId, cancellationToken));
    }
}
