/*
 * Body of the license save request. Name and key are used only when LicenseType is license.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
	public class LicensePostViewModel
	{
		public string LicenseType { get; set; }

		public string LicenseName { get; set; }

		public string LicenseKey { get; set; }
	}
}
