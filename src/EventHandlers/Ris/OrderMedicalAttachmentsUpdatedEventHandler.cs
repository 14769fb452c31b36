/*
 * Handles a distributed event reporting changes to an order's attachments by copying file metadata
 * from the shared file service into the local Files table and rebuilding the study's order medical
 * attachment set. It looks up the tenant from the event and switches to it. Everything then runs
 * in a fresh unit of work, so the file upserts and the study change are saved together at
 * CompleteAsync. IDs from both the added and removed lists are fetched in one page and upserted,
 * and only then are the removed ones left out of the new attachment set.
 */
using AbpExt.FileManagement.Files;
using Mediator;
using Melteria.Pacs.Application;
using Melteria.Pacs.DistributedEventArgs;
using Melteria.Shared.Domain.Shared.Abp.SaasExt;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;

namespace Melteria.Pacs.EventHandlers.Ris;

public class OrderMedicalAttachmentsUpdatedEventHandler : IDistributedEventHandler<OrderMedicalAttachmentsUpdatedDistributedEventEto>, ITransientDependency
{
	/// <summary>
	/// Services behind this provider are resolved on first property access, not when the handler is
	/// constructed.
	/// </summary>
	private IAbpLazyServiceProvider LazyServiceProvider { get; }
	private ICurrentPrincipalAccessor CurrentPrincipalAccessor => LazyServiceProvider.LazyGetRequiredService<ICurrentPrincipalAccessor>();
	private IRepository<Study, Guid> StudyRepository => LazyServiceProvider.LazyGetRequiredService<IRepository<Study, Guid>>();
	private AbpExt.FileManagement.Files.IFilesAppService SharedFilesAppService => LazyServiceProvider.LazyGetRequiredService<AbpExt.FileManagement.Files.IFilesAppService>();

	private readonly ILogger<OrderMedicalAttachmentsUpdatedEventHandler> Logger;
	private readonly IUnitOfWorkManager UnitOfWorkManager;
	private readonly ICurrentTenant CurrentTenant;
	private readonly ITenantStore TenantStore;
	private readonly IRepository<Files, Guid> FilesRepository;

	public OrderMedicalAttachmentsUpdatedEventHandler(IMediator mediator,
		ILogger<OrderMedicalAttachmentsUpdatedEventHandler> logger,
		IUnitOfWorkManager unitOfWorkManager,
		ICurrentTenant currentTenant,
		ITenantStore tenantStore,
		IRepository<Files, Guid> filesRepository,
		IAbpLazyServiceProvider lazyServiceProvider)
	{
		Logger = logger;
		UnitOfWorkManager = unitOfWorkManager;
		CurrentTenant = currentTenant;
		TenantStore = tenantStore;
		LazyServiceProvider = lazyServiceProvider;
		FilesRepository = filesRepository;
	}

	public async Task HandleEventAsync(OrderMedicalAttachmentsUpdatedDistributedEventEto eventData)
	{
		var tenant = await TenantStore.FindAsync(eventData.TenantId).ConfigureAwait(false);
		using (CurrentTenant.Change(tenant.Id, tenant.Name))
		{
			// requiresNew starts a unit of work separate from any ambient one, so only
			// CompleteAsync at the end saves these changes.
			using (var unitOfWork = UnitOfWorkManager.Begin(requiresNew: true))
			{
				Logger.LogInformation(
					"Starting order medical attachments sync for study {StudyUid}, tenant {TenantId}, SourceUserId {SourceUserId}, SourceTenantId {SourceTenantId}, SourceUser {SourceUserName}, added {AddedCount}, removed {RemovedCount}, applyDeletions {ApplyDeletions}",
					eventData.StudyUid,
					eventData.TenantId,
					eventData.SourceUserId,
					eventData.SourceTenantId,
					eventData.SourceUsername ?? string.Empty,
					eventData.AddedFiles.Count,
					eventData.RemovedFiles.Count,
					eventData.ApplyDeletions);

				// The false argument skips loading the study's details. The repository's GetAsync
				// throws when no study has this ID.
				var study = await StudyRepository.GetAsync(eventData.StudyId, false).ConfigureAwait(false);

				// Step 1: Resolve all valid unique file IDs from the full list (added + removed)
				var allFileIds = eventData.AddedFiles.Select(x => x.FileId)
					.Union(eventData.RemovedFiles.Select(x => x.FileId))
					.Distinct()
					.ToArray();
				// Returning here disposes the unit of work without completing it, which is
				// harmless because nothing has changed yet.
				if (allFileIds.Length == 0)
				{
					return;
				}

				// MaxResultCount equals the ID count, so a single page can hold every requested
				// file. IDs the service does not return simply drop out of the steps below.
				var sharedFilesPage = await SharedFilesAppService.GetListAsync(new FilesFilter()
				{
					Ids = allFileIds,
					SkipCount = 0,
					MaxResultCount = allFileIds.Length,
				}).ConfigureAwait(false);

				// Step 2: Apply full upsert logic
				foreach (var file in sharedFilesPage.Items.Select(file => new Files(file.Id)
				{
					FilePath = file.FilePath,
					OriginalName = file.OriginalName,
					ContentType = file.ContentType,
					Code = file.Code,
					Description = file.Description,
				}))
				{
					// Removed files are upserted as well, so their local metadata stays current
					// even though they leave the attachment set.
					await FilesRepository.InsertOrUpdateAsync(file).ConfigureAwait(false);
				}

				// Step 3: Convert and assign StudyFile objects
				var sharedFiles = sharedFilesPage.Items.Where(file => !eventData.RemovedFiles.Any(x => x.FileId == file.Id)).ToList();

				// The new set is built only from returned files not listed as removed, so they are left out
				// whatever ApplyDeletions says. Files StudyFile.TryCreate rejects are skipped, and
				// the comparer drops duplicates. Example: 3 returned, 1 invalid, gives 2
				// attachments.
				study.OrderMedicalAttachments = sharedFiles
					.Select(file => StudyFile.TryCreate(file.FilePath, file.OriginalName, file.ContentType))
					.Where(result => result.IsSuccess)
					.Select(result => result.Value)
					.ToHashSet(OrderMedicalAttachmentValueComparer.Instance);
				Logger.LogInformation(
					"Order medical attachments sync completed for study {StudyUid}. Saved OrderMedicalAttachments {AttachmentCount}",
					eventData.StudyUid,
					study.OrderMedicalAttachments.Count);

				// The unit of work commits here. An exception before this line discards the
				// upserts and the new attachment set.
				await unitOfWork.CompleteAsync().ConfigureAwait(false);
			}
		}
	}
}
