using Autofac;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Sign-in of local users: passwords, tokens, the current user context and the data-protection key
/// store that protects the sign-in cookie.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<FileXmlRepository>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<UserContextAccessor>().As<IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor>().SingleInstance();
    }
}
