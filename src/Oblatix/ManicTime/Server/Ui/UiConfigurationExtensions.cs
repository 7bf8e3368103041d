/*
 * Middleware that authenticates the caller for UI request posts whose request type demands access.
 * Other requests pass through untouched. It finds the request name in route data, resolves the
 * request type through RequestTypeCache and reads its UiRequestAttribute. Only then does it run
 * authentication with the default authorization policy.
 */
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.Authentication.Cookies;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.Mediator;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
    public static IApplicationBuilder UseUi(this IApplicationBuilder app)
    {
        // Route data is only available if this middleware is registered after routing.
        return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
    }
}

public class UiRequestAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        // Null means the request is not a UI request post, so no authentication is attempted.
        var requestName = GetUiRequestName(context.GetRouteData());
        if (requestName != null)
        {
            await AuthenticateUiRequestAsync(context, requestName);
        }

        await _next.Invoke(context);
    }

    private static string? GetUiRequestName(RouteData routeData)
    {
        // The route must match the UiRequests controller, the Post action and a string requestName
        // value. Otherwise null is returned.
        if (routeData.Values["controller"] as string == "UiRequests"
            && routeData.Values["action"] as string == "Post")
        {
            if (routeData.Values["requestName"] is string requestName)
            {
                return requestName;
            }
        }
        return null;
    }

    private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
    {
        var type = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);
        // Inherited attributes are ignored. An unknown request name or a type without the
        // attribute skips authentication.
        var uiRequest = type?.GetCustomAttribute<UiRequestAttribute>(false);
        if (uiRequest != null && uiRequest.Access != UiRequestAccess.None)
        {
            var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
            var policy = await policyProvider.GetDefaultPolicyAsync();
            var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
            // The evaluation result is discarded. The call only establishes the request's user
            // from the default policy's schemes, and nothing here rejects the request.
            await policyEvaluator.AuthenticateAsync(policy, context);
        }
    }
}
