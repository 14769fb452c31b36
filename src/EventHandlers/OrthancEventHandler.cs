using AbpExt.FileManagement.Domain.Shared.FileTypes;
using Melteria.Masterdata.Localization;
using Melteria.Masterdata.QueueRoutines;
using Melteria.Pacs.Ai;
using Melteria.Pacs.Enums;
using Melteria.Pacs.JobArgs;
using Melteria.Pacs.Notifications;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity.Integration;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;
using Mediator;
using Volo.Abp.Data;
using Volo.Abp.Users;
using AbpExt.BranchAuthority.Abstractions;
using AbpExt.BranchAuthority.Constants;
using FluentResults;
using Volo.Abp.Application.Dtos;
using Task = System.Threading.Tasks.Task;

namespace Melteria.Pacs.EventHandlers;

public partial class OrthancEventHandler : IDistributedEventHandler<OrthancEvent>, ITransientDependency
{
    private readonly IAbpLazyServiceProvider LazyServiceProvider;
    private ICurrentPrincipalAccessor CurrentPrincipalAccessor => LazyServiceProvider.LazyGetRequiredService<ICurrentPrincipalAccessor>();
    private IOrthancClient OrthancClient;
    private readonly IMediator Mediator;
    private readonly ILogger<OrthancEventHandler> Logger;
    private readonly IUnitOfWorkManager UnitOfWorkManager;
    private readonly ICurrentTenant CurrentTenant;
    private readonly ITenantStore TenantStore;
    private readonly ITenantNormalizer TenantNormalizer;
    private readonly IIdentityUserIntegrationService IdentityUserIntegrationService;
    // Read through IOptionsMonitor so changed eligibility settings apply to the next event.
    private readonly IOptionsMonitor<ChestXrayAiOptions> ChestXrayOptions;

    public OrthancEventHandler(IMediator mediator, ILogger<OrthancEventHandler> logger, IUnitOfWorkManager unitOfWorkManager,
        ICurrentTenant currentTenant, ITenantStore tenantStore, IAbpLazyServiceProvider lazyServiceProvider, ITenantNormalizer tenantNormalizer,
        IIdentityUserIntegrationService identityUserIntegrationService, IOptionsMonitor<ChestXrayAiOptions> chestXrayOptions)
    {
        Mediator = mediator;
        Logger = logger;
        UnitOfWorkManager = unitOfWorkManager;
        CurrentTenant = currentTenant;
        TenantStore = tenantStore;
        LazyServiceProvider = lazyServiceProvider;
        TenantNormalizer = tenantNormalizer;
        IdentityUserIntegrationService = identityUserIntegrationService;
        ChestXrayOptions = chestXrayOptions;
    }

    public async Task HandleEventAsync(OrthancEvent eventData)
    {
        EventData change = eventData.data;

        // The event's source name is normalized and used as the tenant name; if no tenant matches,
        // tenant is null and the work below runs on the host side.
        TenantConfiguration tenant = await TenantStore.FindAsync(TenantNormalizer.NormalizeName(eventData.source))
            .ConfigureAwait(false);

        try
        {
            using (CurrentTenant.Change(tenant?.Id))
            {
            var callerUser = await IdentityUserIntegrationService.FindByUserNameAsync("admin")
                .ConfigureAwait(false);
            // Every change is processed as the "admin" user of that tenant, so audit fields and
            // authorization see that user; if no such user exists the exception is logged below
            // with its details, and the handler returns.
            using (CurrentPrincipalAccessor.Change(callerUser.Id, callerUser.UserName))
            {
                // Resolved here, after the tenant and principal are switched, and stored in a
                // field that the helper methods read.
                OrthancClient = LazyServiceProvider.LazyGetRequiredService<IOrthancClient>();

                if (change.change_type == ChangeType.NewStudy)
                {
                    Logger.LogInformation("processing NewStudy {change}", JsonConvert.SerializeObject(change));

                    // Each change type gets its own new unit of work, so its writes commit
                    // independently of any outer transaction.
                    using var uow = UnitOfWorkManager.Begin(requiresNew: true);

                    await HandleNewStudyAsync(change.resource_id).ConfigureAwait(false);

                    await uow.CompleteAsync().ConfigureAwait(false);
                }

                if (change.change_type == ChangeType.StableSeries)
                {
                    Logger.LogInformation("processing Series {change}", JsonConvert.SerializeObject(change));
                    using var uow = UnitOfWorkManager.Begin(requiresNew: true);

                    await HandleStableSeriesAsync(change.resource_id).ConfigureAwait(false);
                    await uow.CompleteAsync().ConfigureAwait(false);

                    Logger.LogInformation("processed Series {change}", JsonConvert.SerializeObject(change));
                }

                if (change.change_type == ChangeType.StableStudy)
                {
                    Logger.LogInformation("processing stable study {change}", JsonConvert.SerializeObject(change));

                    using var uow = UnitOfWorkManager.Begin(requiresNew: true);

                    await HandleStableStudyAsync(change.resource_id).ConfigureAwait(false);

                    await uow.CompleteAsync().ConfigureAwait(false);
                    Logger.LogInformation("processed stable study {change}", JsonConvert.SerializeObject(change));
                }
            }
        }
        }
        catch (Exception ex)
        {
            Logger.LogCritical(ex, "cant process event " + JsonConvert.SerializeObject(eventData));
        }
    }

    private async Task HandleStableSeriesAsync(string seriesId)
    {
        var studyResp = await OrthancClient.GetStudyBySeriesAsync(seriesId).ConfigureAwait(false);
        // The study is looked up by the server's study ID of the parent study, not by the series
        // ID.
        var studyResult = await Mediator.Send(new GetStudyByDicomIdQuery { StudyId = studyResp.ID! }).ConfigureAwait(false);

        if (studyResult.IsFailed || studyResult.Value == null)
        {
            Logger.LogCritical($"Unable to handle sable series {seriesId} because study cannot be retrieved.");
            return;
        }

        // This is not correct units representation on Orthanc to Melteria
        // Because on Orthanc can be multiple studyUnits on single study
        // this is just studyUnit which will sign so operator can assign other studyUnits
        var result = await Mediator.Send(new CreateSignedStudyUnitCommand { StudyId = studyResult.Value.Id }).ConfigureAwait(false);
        // A failure here is only logged; the unit of work opened by the caller still completes.
        if (result.IsFailed)
        {
            Logger.LogCritical($"Unable to create signed study unit for study id {studyResult.Value.Id}. Errors: {string.Join(", ", result.Errors)}");
            return;
        }
    }

    /// <summary>
    /// Schedules the deletion of a study's anonymized copy one hour from now. A failure to schedule
    /// is only logged.
    /// </summary>
    private async Task ScheduleAnonymizedCopySweepAsync(string studyId)
    {
        try
        {
            // Captures CurrentTenant.Id now because the job runs later outside this tenant scope.
            await LazyServiceProvider.LazyGetRequiredService<IBackgroundJobManager>()
                .EnqueueAsync(
                    new DeleteAnonymizedCopyJobArgs { DicomStudyId = studyId, TenantId = CurrentTenant.Id },
                    priority: BackgroundJobPriority.Normal,
                    delay: TimeSpan.FromHours(1))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Could not schedule the sweep for anonymized copy {studyId}", studyId);
        }
    }

    private async Task HandleNewStudyAsync(string studyId)
    {
        GetStudyResponse studyResponse = await OrthancClient.GetStudyAsync(studyId).ConfigureAwait(false);
        // An anonymized copy is no study of its own: it is swept from the engine later.
        if (!string.IsNullOrWhiteSpace(studyResponse.AnonymizedFrom))
        {
            await ScheduleAnonymizedCopySweepAsync(studyId).ConfigureAwait(false);
            return;
        }

        Result<StudyDto> studyResult = await Mediator.Send(new GetStudyByDicomIdQuery { StudyId = studyResponse.ID }).ConfigureAwait(false);

        // A study already registered is left alone, so repeated NewStudy events do not create
        // duplicates.
        if (studyResult.IsSuccess) return;

        GetSeriesResponse seriesResponse = await OrthancClient.GetFirstSeriesAsync(studyId).ConfigureAwait(false);

        // The study is searched by the accession number of its first series, to see whether other
        // studies share that number.
        GetStudyResponse studySearchResponse = await OrthancClient.GetStudyByAccessionNoAsync(seriesResponse.MainDicomTags.AccessionNumber).ConfigureAwait(false);

        // Each series ID is split on '+' and the pieces counted; for series "a" and "b+c" the
        // count is 3. Nothing reads the count.
        long? studyUnitCount = (studyResponse.Series?.ToList() ?? new List<string>()).Sum(x => x.Split("+").Length);

        // server can receive bulk of files. everytime one file comes then only add the study.
        if (studySearchResponse.PrimaryDicomTags.Count() == 1 && studySearchResponse.PrimaryDicomTags.First() == studyId)
        {
            // If the server returns no instances or no StudyInstanceUid, the study is created with
            // an empty UID array.
            string[] studyUids = (await OrthancClient.GetChildInstancesAsync(studyId).ConfigureAwait(false))?.LastOrDefault()?.MainDicomTags?.StudyInstanceUid?.Split('+') ?? new string[0];

            var createStudyResult = await
                Mediator.Send(await ToCreateStudyCommandAsync(studyResponse, seriesResponse, studyUids).ConfigureAwait(false)).ConfigureAwait(false);
        }
    }

    private async Task HandleNewInstanceAsync(string instanceId)
    {
        GetInstanceResponse instanceResponse = await this.OrthancClient.GetInstanceAsync(instanceId).ConfigureAwait(false);

        GetStudyResponse studyResponse = await this.OrthancClient.GetStudyByInstanceIdAsync(instanceId).ConfigureAwait(false);

        Result<StudyDto> studyResult = await Mediator.Send(new GetStudyByDicomIdQuery { StudyId = studyResponse.ID }).ConfigureAwait(false);

        if (studyResult.IsSuccess) return;
        // Same count as in HandleNewStudyAsync: the number of '+'-separated parts over all series,
        // which nothing reads.
        long? studyUnitCount = (studyResponse.Series?.ToList() ?? new List<string>()).Sum(x => x.Split("+").Length);

        // Only the first instance of a study triggers creation, so later instances of the same
        // upload do not.
        if (instanceResponse.IsFirst())
        {
            GetSeriesResponse seriesResponse = instanceResponse.ParentSeries;

            GetStudyResponse studySearchResponse = await OrthancClient.GetStudyByAccessionNoAsync(seriesResponse.MainDicomTags.AccessionNumber).ConfigureAwait(false);
            List<GetChildInstancesResponse> childInstances = await OrthancClient.GetChildInstancesAsync(studyResponse.ID!).ConfigureAwait(false);


            if (studySearchResponse.PrimaryDicomTags!.Count() == 1 && studySearchResponse.PrimaryDicomTags!.First() == studyResponse.ID)
            {
                var createStudyResult = await Mediator.Send(await ToCreateStudyCommandAsync(studyResponse, seriesResponse,
                    childInstances.LastOrDefault()!.MainDicomTags!.StudyInstanceUid!.Split('+')).ConfigureAwait(false)).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Decides whether a study warrants a Chest X-ray AI analysis. The modality must pass the configured
    /// modality allow-list (an empty list allows every modality); a study whose series span two or more
    /// canonical body regions is not eligible. With an empty body-part allow-list every remaining study is
    /// eligible; otherwise the first series' <c>BodyPartExamined</c> must match it, and a blank body part
    /// is eligible only when the options allow it.
    /// </summary>
    private async Task<bool> IsChestXrayEligibleAsync(string dicomStudyId, string modality)
    {
        var options = ChestXrayOptions.CurrentValue.Eligibility;

        // Modality names compare case-insensitively, so "cr" matches "CR".
        if (options.Modalities.Count > 0 && !options.Modalities.Any(m =>
                string.Equals(m, modality, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        List<GetChildSeriesResponse> childSeries = await OrthancClient.GetChildSeriesAsync(dicomStudyId).ConfigureAwait(false);

        // Each series contributes its body part, description and instance count; two or more
        // distinct canonical regions mean a multi-region study, which is excluded even when the
        // body-part list is empty.
        if (BodyRegionResolver.CanonicalRegions(childSeries
                .Select(s => (s.MainDicomTags?.BodyPartExamined, s.MainDicomTags?.SeriesDescription, (long)(s.Instances?.Count ?? 0))), 3).Count >= 2)
        {
            return false;
        }

        if (options.BodyParts.Count == 0) return true;

        // Only the first series' body part is checked, so a later series with another body part
        // does not change the result here.
        string? bodyPart = childSeries.FirstOrDefault()?.MainDicomTags?.BodyPartExamined;
        if (string.IsNullOrWhiteSpace(bodyPart))
        {
            return options.AllowBlankBodyPart;
        }

        return options.BodyParts.Any(b => string.Equals(b, bodyPart, StringComparison.OrdinalIgnoreCase));
    }
}
