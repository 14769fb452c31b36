/*
 * Handles the local StudyStatusRolledBack event inside a unit of work. In the event's tenant it
 * loads the study and its branch, clears ReportSentToPortal, and appends a status-change log
 * entry. It then sends a subscription notification when the event's status is Completed or
 * ReportAccepted. A notification failure is logged as a warning and the other changes are still
 * saved.
 */
using System;
using System.Threading.Tasks;
using AbpExt.BranchAuthority.Abstractions;
using Melteria.DistributedEventArgs;
using Melteria.Pacs.BackgroundJobs;
using Melteria.Pacs.DistributedEventArgs;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Pacs.EventHandlers
{
	public class StudyStatusRolledBackEventHandler : ILocalEventHandler<StudyStatusRolledBack>, ITransientDependency
	{
		private readonly IRepository<Study, Guid> StudyRepository;
		private readonly IRepository<Branch, Guid> BranchRepository;
		private readonly ICurrentTenant CurrentTenant;
		private readonly ICurrentUser CurrentUser;
		private readonly IStudySubscriptionNotifier _studySubscriptionNotifier;
		private readonly ILogger<StudyStatusRolledBackEventHandler> _logger;
		public StudyStatusRolledBackEventHandler(IRepository<Study, Guid> studyRepository,
			ICurrentTenant currentTenant,
			ICurrentUser currentUser,
			IRepository<Branch, Guid> branchRepository,
			IStudySubscriptionNotifier studySubscriptionNotifier,
			ILogger<StudyStatusRolledBackEventHandler> logger)
		{
			StudyRepository = studyRepository;
			CurrentTenant = currentTenant;
			CurrentUser = currentUser;
			this.BranchRepository = branchRepository;
			_studySubscriptionNotifier = studySubscriptionNotifier;
			_logger = logger;

		}
		/// <summary>
		/// The attribute needs the virtual method so interception can wrap it. Changes to the study
		/// are saved when the method returns.
		/// </summary>
		[UnitOfWork]
		public async virtual Task HandleEventAsync(StudyStatusRolledBack eventData)
		{
			using (CurrentTenant.Change(eventData.TenantId))
			{
				// GetAsync throws when the study or branch is missing, which aborts the unit of
				// work before anything changes.
				var study = await StudyRepository.GetAsync(eventData.StudyId).ConfigureAwait(false);
				var branch = await BranchRepository.GetAsync(study.BranchId).ConfigureAwait(false);
				// After a rollback the report is marked as not sent to the portal.
				study.ReportSentToPortal = false;
				// The description text comes from the loaded study's status. For example, "Status:
				// Completed" if the study holds Completed.
				study.AddLog(StudyLog.Create(
			   study.Id,
			   CurrentUser.Id,
			   CurrentUser.UserName,
			   $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(),
			   StudyActionType.StatusChanged,
			   $"Status: {study.StudyStatus.ToString()}",
			   DateTime.UtcNow,
			   branch.Name,
			   priority: study.Priority,
			   studyStatus: study.StudyStatus
			   ));

				try
				{
					// The mapping uses the status carried by the event, not the study's stored
					// status.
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
					// The exception is swallowed so the rollback's flag change and log entry still
					// commit.
					_logger.LogWarning(ex, "Failed to send study subscription notification for {StudyId}", eventData.StudyId);
				}

			}
		}
	}
}
