/*
 * Merges a timeline into its owner's server tag timeline and then deletes the source timeline. The
 * caller must hold the EditTimelines operation. The source is looked up by key, and the target is
 * found from the source's OwnerId; the two must be different timelines. Tags are imported while
 * the target is locked, then the source is deleted while it is locked. The locks are taken one
 * after the other and are never held together.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
	public class MyTimelinesControllerService
	{
		private readonly ITimelineService _timelineService;
		private readonly ServerTagTimelineService _serverTagTimelineService;
		private readonly TagImportService _tagImportService;
		private readonly TimelineLockService _timelineLockService;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

		public MyTimelinesControllerService(ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService, TagImportService tagImportService, TimelineLockService timelineLockService, IAuthorizationTokenAccessor authorizationTokenAccessor)
		{
			_timelineService = timelineService;
			_serverTagTimelineService = serverTagTimelineService;
			_tagImportService = tagImportService;
			_timelineLockService = timelineLockService;
			_authorizationTokenAccessor = authorizationTokenAccessor;
		}

		public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

			var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);

			// A missing source raises NotFoundException, while the checks below raise
			// OperationValidationException.
			if (sourceTimeline == null)
				throw new NotFoundException("Timeline " + sourceTimelineKey + " not found!");

			var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);

			if (serverTagTimeline == null)
				throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

			// If the keys matched, the delete step would remove the server tag timeline itself
			// after importing into it.
			if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
				throw new OperationValidationException("Cannot merge same timeline!");

			// The lock is requested with a 10 second timeout and is released when the using block
			// ends, before the source is locked.
			using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
			{
				// If the import throws, the lock is released and the deletion below never runs, so
				// the source timeline survives.
				await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Reject, cancellationToken).ConfigureAwait(false);
			}

			using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
			{
				await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
