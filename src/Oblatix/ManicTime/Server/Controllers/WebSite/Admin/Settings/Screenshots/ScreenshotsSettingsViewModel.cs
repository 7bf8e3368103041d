namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots
{
    /// <summary>
    /// Dir and KeepDays stay null when authentication is OpenIdConnect; only Enabled is filled.
    /// </summary>
    public class ScreenshotsSettingsViewModel
    {   
        /// <summary>
        /// Is screenshots enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Get directory containing screenshots.
        /// </summary>
        public string? Dir { get; set; }

        /// <summary>
        /// Days of screenshot kept.
        /// </summary>
        public int? KeepDays { get; set; }
    }
}
