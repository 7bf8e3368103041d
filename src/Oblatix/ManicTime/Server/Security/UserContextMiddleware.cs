/*
 * Adds a pipeline step that turns the signed-in user's numeric name-identifier claim into a
 * UserContext. It loads that user's row and authorization token, then runs the rest of the
 * pipeline inside a scope from IUserContextScopeFactory.
 */
using System.Globalization;
using System.Security.Claims;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public static class UserContextMiddleware
{
    /// <summary>
    /// Loads the signed-in user and runs the rest of the request in that user's context. A cookie
    /// whose user is gone counts as not signed in.
    /// </summary>
    public static IApplicationBuilder UseUserContext(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            // NumberStyles.None accepts digits only, so a missing claim or text such as "-5" or "
            // 5" leaves the request anonymous without any database lookup.
            if (!int.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), NumberStyles.None, CultureInfo.InvariantCulture, out var userId))
            {
                await next(context);
                return;
            }

            var services = context.RequestServices;
            var users = await services.GetRequiredService<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(userId), context.RequestAborted);
            if (users.SingleOrDefault() is not { } user)
            {
                // No matching row means the cookie's user is gone, so an empty identity replaces
                // the principal and later steps see an unauthenticated request.
                context.User = new ClaimsPrincipal(new ClaimsIdentity());
                await next(context);
                return;
            }

            var token = await services.GetRequiredService<ServerRoleDatabase>().GetAuthorizationTokenAsync(user.UserId, context.RequestAborted);
            // Disposing the scope after next returns ends the context once the rest of the
            // pipeline has completed.
            using (services.GetRequiredService<IUserContextScopeFactory>().Create(new UserContext(user, token, SettingsScopes.User(user.UserId))))
                await next(context);
        });
    }
}
