namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    /// <summary>
    /// Identifies one screenshot by user, environment, time and sequence.
    /// </summary>
    public class ScreenshotDocumentsResource
    {
        public required string OpenIdConnectUserId { get; set; }
        public required string EnvironmentId { get; set; }
        public required DateTimeOffset ScreenshotTime { get; set; }
        public required long Sequence { get; set; }

        public static ScreenshotDocumentsResource Create(string OpenIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence)
        {
            // In the initializer the left OpenIdConnectUserId is the property and the right one is
            // the parameter of the same name.
            return new ScreenshotDocumentsResource()
            {
                OpenIdConnectUserId = OpenIdConnectUserId,
                EnvironmentId = environmentId,
                ScreenshotTime = screenshotTime,
                Sequence = sequence
            };
        }
    }

    public class ScreenshotLocationResponse
    {
        public required string Location { get; set; }
    }
}
