/*
 * Handles the local StudyFileAdded event by appending a FileUploaded entry to the study's log. The
 * entry carries the current user's identity and the branch name. The work runs in the event's
 * tenant inside a unit of work, which saves the entry when the method returns.
 */
using AbpExt.BranchAuthority;
using AbpExt.BranchAuthority.Abstractions;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Pacs.EventHandlers;

public class StudyUpdatedEventHandler : ILocalEventHandler<StudyFileAdded>, ITransientDependency
{
	private IRepository<Study, Guid> StudyRepository { get; }
	private readonly IRepository<Branch, Guid> BranchRepository;
	private ICurrentTenant CurrentTenant { get; }
	private ICurrentUser CurrentUser { get; }


	public StudyUpdatedEventHandler(IRepository<Study, Guid> studyRepository, ICurrentTenant currentTenant, ICurrentUser currentUser, IRepository<Branch, Guid> branchRepository)
	{
		StudyRepository = studyRepository;
		CurrentTenant = currentTenant;
		CurrentUser = currentUser;
		BranchRepository = branchRepository;
	}

	/// <summary>
	/// The attribute wraps the virtual method, so the log entry is saved only if the whole method
	/// succeeds.
	/// </summary>
	[UnitOfWork]
	public virtual async Task HandleEventAsync(StudyFileAdded eventData)
	{
		using (CurrentTenant.Change(eventData.TenantId))
		{
			// Load the Study
			var study = await StudyRepository.GetAsync(eventData.StudyId).ConfigureAwait(false);
			// GetAsync throws when the study or branch is missing, and then no entry is written.
			var branch = await BranchRepository.GetAsync(study.BranchId).ConfigureAwait(false);

			// The user's display name joins the first name and surname and trims the result, so a
			// missing surname leaves no trailing space.
			study.AddLog(StudyLog.Create(
				study.Id,
				CurrentUser.Id,
				CurrentUser.UserName,
				$"{CurrentUser.Name} {CurrentUser.SurName}".Trim(),
				StudyActionType.FileUploaded,
				string.Empty,
				DateTime.UtcNow,
				branch.Name,
				priority: study.Priority,
				studyStatus: study.StudyStatus
			));
		}
	}
}
