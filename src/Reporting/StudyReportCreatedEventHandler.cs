/*
 * Handles ReportCreatedEvent by making sure a WOPI document exists for the study's report. When no
 * file of that name exists, it reads the master template from disk, inserts a StudyReport row, and
 * may swap in a copy seeded from a prior published report before creating the WOPI file from that
 * stream. If the study is not found, the handler returns without doing anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Melteria.Pacs.Application.Contracts;
using Melteria.Pacs.Reporting.WopiAbstractions;
using WopiHost.CloudStorageProvider;

namespace Melteria.Pacs.Reporting;

public class StudyReportCreatedEventHandler : ILocalEventHandler<ReportCreatedEvent>, IScopedDependency
{
    private readonly string WopiRoot;
    private readonly string MasterTemplate;
    private readonly IStudyAppService StudyAppService;
    private readonly IReportHeaderFixer ReportHeaderFixer;
    private readonly IRepository<StudyReport> Repository;
    private readonly IWopiStorageProvider StorageProvider;
    private readonly ICurrentTenant CurrentTenant;
    private readonly PriorReportSeeder PriorReportSeeder;
    private readonly IConfiguration Configuration;


    public StudyReportCreatedEventHandler(
        IOptions<WopiStorageProviderOptions> storageProviderOptions,
        IStudyAppService studyAppService,
        IReportHeaderFixer reportHeaderFixer,
        IRepository<StudyReport> repository,
        IWopiStorageProvider storageProvider,
        IConfiguration configuration,
        ICurrentTenant currentTenant,
        PriorReportSeeder priorReportSeeder)
    {
        StudyAppService = studyAppService;
        ReportHeaderFixer = reportHeaderFixer;
        WopiRoot = storageProviderOptions.Value.RootPath;
        // The template name is read once from the Reporting configuration section and combined
        // with the WOPI RootPath on every event.
        MasterTemplate = configuration.GetSection("Reporting").GetValue<string>("MasterTemplate");
        Repository = repository;
        StorageProvider = storageProvider;
        Configuration = configuration;
        CurrentTenant = currentTenant;
        PriorReportSeeder = priorReportSeeder;
    }

    /// <summary>
    /// ABP applies UnitOfWork through interception, so the method must stay virtual for the
    /// attribute to take effect.
    /// </summary>
    [UnitOfWork]
    public virtual async Task HandleEventAsync(ReportCreatedEvent eventData)
    {
        var study = await StudyAppService.GetStudyByIdAsync(eventData.StudyId);
        if (study == null) return;

        Stream? stream;
        var wopiFilePath = string.Empty;
        string? wopiFileName = null;

        string? fileName = null;
        // With tenant name "north" and accession number "A17", this gives "tenant_north/A17.docx".
        // Without a tenant name, appending to null gives "A17.docx".
        if (!string.IsNullOrEmpty(eventData.TenantName)) fileName = "tenant_" + eventData.TenantName + "/";
        fileName += study.AccessionNumber + ".docx";

        wopiFilePath = Path.Combine(WopiRoot, MasterTemplate);
        // GetFileName keeps only the part after the last separator, so both cases look up and
        // create "A17.docx".
        wopiFileName = Path.GetFileName(fileName);

        IWopiFile wopiFile
            = await StorageProvider.GetWopiFileAsync(wopiFileName);

        // If the file does not exist in WOPI, it will be creataed
        if (!await wopiFile.ExistsAsync())
        {
            // The template must exist on disk; otherwise InvalidDataException is thrown before any
            // StudyReport row is inserted.
            if (File.Exists(wopiFilePath))
            {
                stream = new NonTimeoutMemoryStream(File.ReadAllBytes(wopiFilePath));
            }
            else
            {
                throw new InvalidDataException("Report template not found (wopiFilePath)");
            }
            // The second argument saves the row immediately rather than waiting for the end of the
            // unit of work.
            await Repository.InsertAsync(new StudyReport()
            {
                StudyId = study.Id,
                AccessionNumber = study.AccessionNumber,
                FileName = wopiFileName,
                StudyUID = study.StudyUid
            }, true);

            // Only the first page of two studies for the same DICOM patient is fetched. Seeding is
            // tried only when a second entry exists and has at least one Published report.
            var priorStudies = await StudyAppService.GetPriorStudiesAsync(new PriorStudyRequestDto() { PatientId = study.DicomPatientId, PageSize = 2, Page = 1 });
            if (priorStudies.Items.Count > 1 && priorStudies.Items[1].StudyReports.Where(x => x.ReportStatus == ReportStatusEnum.Published).Any())
            {
                // A seeded copy of the prior report replaces the template before it is uploaded,
                // so the seeded content is part of the new file.
                var seeded = new NonTimeoutMemoryStream();
                if (await PriorReportSeeder.TrySeedAsync(study.DicomStudyId, study.DicomPatientId, seeded))
                {
                    // The stream is rewound because the seeder has just written into it. If
                    // TrySeedAsync returns false, the template stream is used instead.
                    seeded.Position = 0;
                    stream = seeded;
                }
            }

            wopiFile = await StorageProvider.CreateNewAsync(wopiFileName, stream);
        }
        else
        {
            // For an existing file the stream is opened and closed again; nothing further is done with it.
            stream = await wopiFile.GetFileStreamAsync();
            await stream.DisposeAsync();
        }

    }

}
