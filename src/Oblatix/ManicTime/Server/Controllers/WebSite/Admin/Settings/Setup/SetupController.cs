/*
 * Serves the admin setup page: it returns the stored deployment settings, checks whether a
 * proposed client account can log in, and produces those settings as a downloadable JSON file.
 * Every action first asserts that the caller may create setups. The account check branches on the
 * configured authentication type. A non-matching type means a Windows account, checked against the
 * local machine or a domain; otherwise the name is looked up in the user database.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

#nullable enable

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly ILogger<SetupController> _logger;

        public SetupController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase,
            ILogger<SetupController> logger
        )
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _logger = logger;
        }

        [Authorize]
        [HttpGet("")]
        public DeploymentFileDto Get()
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            return _globalAppSettings.GetSnapshot().GetDeploymentContent()!;
        }

        [Authorize]
        [HttpGet("checkUser")]
        public async Task<object> CheckUser(string? clientUsername, string? clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            try
            {
                // An empty or missing name is rejected before any settings or database access.
                if (string.IsNullOrEmpty(clientUsername))
                    return ClientValidStatus.Invalid;

                var settings = _globalAppSettings.GetSnapshot();
                if (settings.AuthenticationType() != "ManicTime")
                {
                    // Check Windows user
                    var machineAndUser = clientUsername.Split('\\');
                    if (machineAndUser.Length != 2)
                        return ClientValidStatus.Invalid;
                    // Without a new password, the check uses the password already saved in the
                    // deployment settings, which may be null.
                    if (!updateClientPassword)
                    {
                        var deploymentSettings = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                        clientPassword = deploymentSettings?.Server?.Password;
                    }
                    return CheckWindowsUser(machineAndUser[0], machineAndUser[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
                }

                // The username is lowercased before the lookup and is queried under the same type
                // name that the branch above compared against.
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
                if (users.Length == 0)
                    return ClientValidStatus.Invalid;

                // If users are found but all are locked (LockSecret set), the result is
                // ValidForSend. More than one unlocked match makes SingleOrDefault throw, and the
                // catch turns that into Invalid.
                var user = users.SingleOrDefault(a => a.LockSecret == null);
                return user != null ? ClientValidStatus.Valid : ClientValidStatus.ValidForSend;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking user {user}", clientUsername);
                return ClientValidStatus.Invalid;
            }
        }

        [Authorize]
        [HttpPost("")]
        public object Post(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            Response.ContentType = MediaTypes.ApplicationJson;
            // The attachment header makes browsers save the response as a settings file instead of
            // displaying it.
            Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

            var deploymentContentDto = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
            var serverDto = deploymentContentDto.Server ??= new ClientSettingsServerDto();
            serverDto.Url ??= $"{Request.Scheme}://{Request.Host}";
            deploymentContentDto._override = "forbid";

            // The output is indented and camel-cased and leaves out null properties, so unset
            // fields do not appear in the file.
            return Json(deploymentContentDto, new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
            });
        }

        [SupportedOSPlatform("windows")]
        private bool CheckWindowsUser(string machine, string user, string password)
        {
            // A machine name equal to this computer's name, ignoring case, is validated against
            // local accounts; any other name is treated as a domain.
            var contextType = machine.EqualsIgnoringCase(Environment.MachineName) ? System.DirectoryServices.AccountManagement.ContextType.Machine : System.DirectoryServices.AccountManagement.ContextType.Domain;
            try
            {
                using (var context = new System.DirectoryServices.AccountManagement.PrincipalContext(contextType, machine))
                {
                    return context.ValidateCredentials(user, password);
                }
            }
            catch (Exception ex)
            {
                // Any failure in reaching the machine or domain is logged and counted as invalid
                // credentials.
                _logger.LogError(ex, "Error checking Windows user {user}", user);
                return false;
            }
        }
    }
}
