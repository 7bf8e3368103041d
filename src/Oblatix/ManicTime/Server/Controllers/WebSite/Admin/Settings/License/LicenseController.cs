/*
 * Serves the admin license settings under ui-api/license. It reads the stored license, checks a
 * candidate name and key, and saves either a new license or a switch to trial. Every action needs
 * an authorized user holding the EditSettings operation. Get and Check return null or
 * LicenseCheckResult.Null when that operation is missing, while Post throws through
 * AssertAuthorized. Collaborators are resolved from the service provider in the constructor, so a
 * missing registration fails when the controller is built.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
	[Route("ui-api/license")]
	public class LicenseController : Controller
	{
		private readonly CriteriaFactory _licenseDataProvider;
		private readonly LicenseStatusProvider _licenseReader;
		private readonly LicenseWriter _licenseWriter;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

		public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
		{
			_licenseDataProvider = serviceProvider.GetRequiredService<CriteriaFactory>();
			_licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
			_licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
			_authorizationTokenAccessor = authorizationTokenAccessor;
		}

		[Authorize]
		[HttpGet]
		public LicenseViewModel Get()
		{
			// Without the permission the action returns null instead of failing.
			if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
				return null;

			var configurationLicense = _licenseReader.Resolve();

			if (configurationLicense == null)
				return null;

			// An Unlimited period kind is reported as a trial with only the quantity filled in.
			// Any other kind also sends name, key, date and hash.
			if (configurationLicense.License.Kind == PeriodKind.Unlimited)
			{
				return new LicenseViewModel
				{
					LicenseType = "trial",
					Quantity = configurationLicense.TrialLicense.Count
				};
			}
			else
			{
				return new LicenseViewModel
				{
					LicenseType = "license",
					LicenseName = configurationLicense.License.Start,
					LicenseKey = configurationLicense.License.End,
					FreeUpgradeExpirationDate = configurationLicense.TrialLicense.Date?.ToDateTime(TimeOnly.MinValue),
					Quantity = configurationLicense.TrialLicense.Count,
					LicenseKeyHash = configurationLicense.TrialLicense.Label
				};
			}
		}

		[Authorize]
		[HttpGet]
		[Route("check")]
		public LicenseCheckResult Check(string licenseName, string licenseKey)
		{
			if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
				return LicenseCheckResult.Null;

			try
			{
				// Name and key are trimmed first, so surrounding whitespace does not change the
				// outcome. A null result means the pair did not produce a license.
				var license = _licenseDataProvider.Create(licenseName?.Trim(), licenseKey?.Trim());

				if (license == null)
					return LicenseCheckResult.InvalidLicenseKey;

				if (license.Enabled)
					return LicenseCheckResult.Expired;

				return new LicenseCheckResult(null, license.Date?.ToDateTime(TimeOnly.MinValue), license.Count);

			}
			catch (SHA1EncryptionNotSupportedException)
			{
				// This exception, when raised while the license is created, becomes the
				// SHA1NotSupported result instead of propagating.
				return LicenseCheckResult.SHA1NotSupported;
			}
		}

		[Authorize]
		[HttpPost]
		public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

			PeriodSpec newLicense;

			// Any LicenseType other than license or trial leaves the stored license untouched and
			// returns without error.
			switch (viewModel.LicenseType)
			{
				case "license":
					newLicense = PeriodSpec.Create(viewModel.LicenseName, viewModel.LicenseKey);
					break;
				case "trial":
					// Choosing trial writes PeriodSpec.Empty in place of a name and key.
					newLicense = PeriodSpec.Empty;
					break;
				default:
					return;
			}

			await _licenseWriter.WriteLicenseAsync(newLicense, cancellationToken);
		}
	}
}
