/*
 * Handles the local StudyStatusChanged event inside a unit of work. It switches to the event's
 * tenant, loads the study and its branch, and appends a status-change log entry attributed to the
 * current user. It then publishes a StudyStatusUpdatedDistributedEventEto carrying the event's
 * status, and sends a subscription notification for completed or accepted studies. A failure to
 * load the study or branch, or to publish, propagates. A notification failure is only logged.
 */
using AbpExt.BranchAuthority;
using AbpExt.BranchAuthority.Abstractions;
using Melteria.DistributedEventArgs;
using Melteria.Pacs.Application;
using Melteria.Pacs.DistributedEventArgs;
using Melteria.Pacs.Reporting;
using Melteria.Pacs.Reporting.WopiAbstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.IO;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;
using WopiHost.CloudStorageProvider;

namespace Melteria.Pacs.EventHandlers;

public class StudyStatusChangedHandler : ILocalEventHandler<StudyStatusChanged>, ITransientDependency
{
	private IAbpLazyServiceProvider LazyServiceProvider { get; }
	private IRepository<StudyReport, Guid> StudyReportRepository { get; }
	private IRepository<Study, Guid> StudyRepository { get; }
	private IWopiStorageProvider StorageProvider { get; }
	private string WopiRoot { get; }
	private ICurrentTenant CurrentTenant { get; }
	private ICurrentUser CurrentUser { get; }
	private IReportSignatureFixer ReportSignatureFixer { get; }
	private IDistributedEventBus DistributedEventBus { get; }
	private ILogger<StudyStatusChangedHandler> Logger { get; }
	private readonly IRepository<Branch, Guid> BranchRepository;
	private readonly IReportHeaderFixer ReportHeaderFixer;
	private readonly IStudySubscriptionNotifier _studySubscriptionNotifier;

	public StudyStatusChangedHandler(
		IAbpLazyServiceProvider lazyServiceProvider,
		IRepository<StudyReport, Guid> repository, 
		IRepository<Study, Guid> studyRepository,
		IWopiStorageProvider wopiStorageProvider,
		IOptions<WopiStorageProviderOptions> storageProviderOptions,
		ICurrentTenant currentTenant,
		IReportSignatureFixer reportSignatureFixer,
		ICurrentUser currentUser,
		IDistributedEventBus distributedEventBus,
		ILogger<StudyStatusChangedHandler> logger,
		IRepository<Branch, Guid> branchRepository,
		IReportHeaderFixer reportHeaderFixer,
		IStudySubscriptionNotifier studySubscriptionNotifier
		)
	{
		StudyReportRepository = repository;
		StudyRepository = studyRepository;
		StorageProvider = wopiStorageProvider;
		// The WOPI root path is read from options once, at construction.
		WopiRoot = storageProviderOptions.Value.RootPath;
		CurrentTenant = currentTenant;
		ReportSignatureFixer = reportSignatureFixer;
		CurrentUser = currentUser;
		DistributedEventBus = distributedEventBus;
		Logger = logger;
		BranchRepository = branchRepository;
		ReportHeaderFixer = reportHeaderFixer;
		LazyServiceProvider = lazyServiceProvider;
		_studySubscriptionNotifier = studySubscriptionNotifier;
	}
	/// <summary>
	/// ABP applies the UnitOfWork attribute by interception, which needs the method to be virtual.
	/// The study log is saved when the method returns.
	/// </summary>
	[UnitOfWork]
	public virtual async Task HandleEventAsync(StudyStatusChanged eventData)
	{
		// Repository queries inside this block are filtered to the event's tenant.
		using (CurrentTenant.Change(eventData.TenantId))
		{
			// Load the Study
			var study = await StudyRepository.GetAsync(eventData.StudyId).ConfigureAwait(false);
			if (study == null)
				return;

			// Only the branch name is used, for the log entry.
			var branch = await BranchRepository.GetAsync(study.BranchId).ConfigureAwait(false);
			// 🧾 Log the action
			study.AddLog(StudyLog.Create(
				study.Id,
				CurrentUser.Id,
				CurrentUser.UserName,
				$"{CurrentUser.Name} {CurrentUser.SurName}".Trim(),
				StudyActionType.StatusChanged,
				string.Empty,
				DateTime.UtcNow,
				branch.Name,
				priority: study.Priority,
				studyStatus: study.StudyStatus
			));
			// The status change goes out to the other services when the unit of work completes.
			var distributedEvent = new StudyStatusUpdatedDistributedEventEto()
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
				StudyStatus = eventData.StudyStatus
			};
			// The final true argument routes the event through the outbox when one is configured.
			await DistributedEventBus.PublishAsync(distributedEvent, true, true).ConfigureAwait(false);

			try
			{
				// Completed maps to StudyCompleted and ReportAccepted maps to StudyAccepted. Every
				// other status yields null, and no notification is sent. The cast on the first arm
				// gives the switch a nullable type.
				var subscriptionEvent = eventData.StudyStatus switch
				{
					Application.StudyStatus.Completed => (StudySubscriptionEvent?)StudySubscriptionEvent.StudyCompleted,
					Application.StudyStatus.ReportAccepted => StudySubscriptionEvent.StudyAccepted,
					_ => null
				};

				if (subscriptionEvent.HasValue)
				{
					await _studySubscriptionNotifier.NotifyStudyEventAsync(eventData.StudyId, subscriptionEvent.Value).ConfigureAwait(false);
				}
			}
			catch (Exception ex)
			{
				// The exception is caught, so the unit of work still completes and both the log
				// entry and the published event persist.
				Logger.LogWarning(ex, "Failed to send study subscription notification for {StudyId}", eventData.StudyId);
			}
		}
	}
}
