/*
 * Handles the local StudySuspendedChanged event inside a unit of work. It switches to the event's
 * tenant, loads the study and its branch, and logs a suspend or unsuspend action attributed to the
 * current user. It then publishes a StudySuspensionChangedDistributedEventEto carrying the new
 * flag, and asks the subscription notifier to report the change. A failure to load or publish
 * propagates. A notifier failure is only logged.
 */
using AbpExt.BranchAuthority;
using AbpExt.BranchAuthority.Abstractions;
using Melteria.DistributedEventArgs;
using Melteria.Pacs.DistributedEventArgs;
using Melteria.Pacs.Reporting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Pacs.EventHandlers;

public class StudySuspendedChangedEventHandler : ILocalEventHandler<StudySuspendedChanged>, ITransientDependency
{
	private IRepository<Study, Guid> StudyRepository { get; }
	private readonly IRepository<Branch, Guid> BranchRepository;
	private ICurrentTenant CurrentTenant { get; }
	private ICurrentUser CurrentUser { get; }

	private IDistributedEventBus DistributedEventBus { get; }
	private readonly IStudySubscriptionNotifier StudySubscriptionNotifier;
	private readonly ILogger<StudySuspendedChangedEventHandler> Logger;

	public StudySuspendedChangedEventHandler(
		IRepository<Study, Guid> studyRepository,
		ICurrentTenant currentTenant,
		IDistributedEventBus distributedEventBus,
		ICurrentUser currentUser,
		IRepository<Branch, Guid> branchRepository,
		IStudySubscriptionNotifier studySubscriptionNotifier,
		ILogger<StudySuspendedChangedEventHandler> logger
		)
	{
		StudyRepository = studyRepository;
		CurrentTenant = currentTenant;
		CurrentUser = currentUser;
		DistributedEventBus = distributedEventBus;
		BranchRepository = branchRepository;
		StudySubscriptionNotifier = studySubscriptionNotifier;
		Logger = logger;
	}
	/// <summary>
	/// The UnitOfWork attribute relies on the method being virtual to intercept it.
	/// </summary>
	[UnitOfWork]
	public virtual async Task HandleEventAsync(StudySuspendedChanged eventData)
	{
		using (CurrentTenant.Change(eventData.TenantId))
		{
			// Load the Study
			var study = await StudyRepository.GetAsync(eventData.StudyId)
				.ConfigureAwait(false);
			var branch = await BranchRepository.GetAsync(study.BranchId).ConfigureAwait(false);
			// The action type follows eventData.Suspended. True logs Suspended and false logs
			// Unsuspended.
			study.AddLog(StudyLog.Create(
				study.Id,
				CurrentUser.Id,
				CurrentUser.UserName,
				$"{CurrentUser.Name} {CurrentUser.SurName}".Trim(),
				eventData.Suspended ? StudyActionType.Suspended : StudyActionType.Unsuspended,
				string.Empty,
				DateTime.UtcNow,
				branch.Name,
				priority: study.Priority,
				studyStatus: study.StudyStatus
			));

			// The flag comes from the event, while the identifiers come from the stored study.
			var distributedEvent = new StudySuspensionChangedDistributedEventEto()
			{
				TenantId = study.TenantId,
				CurrentUser = new CurrentUserEto()
				{
					Id = CurrentUser.Id,
					UserName = CurrentUser.UserName
				},
				DicomStudyId = study.DicomStudyId,
				DicomPatientId = study.DicomPatientId,
				StudyUid = study.StudyUid ?? string.Empty,
				AccessionNumber = study.AccessionNumber,
				IsSuspended = eventData.Suspended
			};

			// The arguments defer publishing until the unit of work completes and route it through
			// the outbox when one is configured.
			await DistributedEventBus.PublishAsync(distributedEvent, true, true).ConfigureAwait(false);

			try
			{
				// The notifier is called for both suspending and unsuspending, with the flag
				// passed through.
				await this.StudySubscriptionNotifier.NotifySuspendedAsync(eventData.StudyId, eventData.Suspended).ConfigureAwait(false);
			}
			catch (Exception exception)
			{
				// The exception is caught, so the log entry and the published event still commit.
				Logger.LogWarning(exception, "Failed to send suspension notification for study {StudyId}", eventData.StudyId);
			}
		}
	}
}
