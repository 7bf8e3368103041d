using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

[Route("ui-api/signIn")]
public class SignInController(IUserDatabase userDatabase, PasswordHasher passwordHasher) : Controller
{
    /// <summary>
    /// A local user whose password verifies and who holds no lock secret gets the auth cookie.
    /// </summary>
    [HttpPost("")]
    public async Task<IActionResult> Post([FromForm] string? username, [FromForm] string? password, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return Unauthorized();

        var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", username.ToLower()), cancellationToken);
        var user = users.SingleOrDefault();
        if (user?.Password == null || user.LockSecret != null || !passwordHasher.VerifyPassword(user.Password, password))
            return Unauthorized();

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString(CultureInfo.InvariantCulture))],
            CookieAuthenticationDefaults.AuthenticationScheme);
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
        return Ok();
    }
}
