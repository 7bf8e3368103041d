/*
 * Data shapes for user-data moving. One identifies a user's screenshot by user, environment, time
 * and sequence, and the other carries a screenshot's location string.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class ScreenshotDocumentsResource
    {
        public required string OpenIdConnectUserId { get; set; }
        public required string EnvironmentId { get; set; }
        public required DateTimeOffset ScreenshotTime { get; set; }
        public required long Sequence { get; set; }

        /// <summary>
        /// Fills every required property in one call, so callers need no object initializer.
        /// </summary>
        public static ScreenshotDocumentsResource Create(string openIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence)
        {
            return new ScreenshotDocumentsResource()
            {
                OpenIdConnectUserId = openIdConnectUserId,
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
