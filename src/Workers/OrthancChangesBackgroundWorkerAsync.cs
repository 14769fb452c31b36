/*
 * Polls Orthanc's change log on a timer and reads up to 10000 changes after the stored sequence
 * number. Only NewStudy, StableSeries (Series) and StableStudy changes are passed to their
 * handlers, and each handler runs in its own new unit of work. The Sequence field is the shared
 * cursor. It is loaded from ./seq.txt at start, advanced and written to the file after each
 * change, and written again on stop, so a restart resumes after the last change that was handled.
 * Services are resolved again on every tick from that tick's scope before any change is processed.
 */
using Melteria.DICOM.Server.Application.Contracts;
using Melteria.DICOM.Server.Worker;
using Melteria.Pacs.MemberShip;
using Melteria.Shared.Common;
using Melteria.Shared.Domain.Shared.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Melteria.Pacs.Workers
{
    /// <summary>
    /// Orthanc changes poller. Each relevant Orthanc change is handled
    /// inside its own short-lived unit of work.
    /// </summary>
    public partial class OrthancChangesBackgroundWorkerAsync : AsyncPeriodicBackgroundWorkerBase
    {
        public OrthancChangesBackgroundWorkerAsync(
            AbpAsyncTimer timer,
            IServiceScopeFactory serviceScopeFactory) : base(timer, serviceScopeFactory)
        {
            // The period is in milliseconds, so ticks run five seconds apart.
            Timer.Period = 5000;
        }

        private IOrthancClient OrthancClient { get; set; }

        private Mediator.IMediator Mediator { get; set; }

        private ISettingProvider SettingProvider { get; set; }

        /// <summary>
        /// Holds the sequence number of the last change that was handled. It is passed as the
        /// starting point of the next poll.
        /// </summary>
        private int Sequence;

        private async Task<int> ReadLastSequenceNumberAsync(CancellationToken cancellationToken = default)
        {
            // The relative path resolves against the process's working directory, not the
            // application's folder.
            if (!System.IO.File.Exists("./seq.txt"))
            {
                return 0;
            }

            string fileText = await System.IO.File.ReadAllTextAsync("./seq.txt", cancellationToken).ConfigureAwait(false);

            // A missing seq.txt (first deployment) or an empty one (a save cut short) starts the
            // poll from sequence zero; one that holds another non-integer throws, which makes
            // StartAsync fail before the first poll.
            return string.IsNullOrWhiteSpace(fileText) ? 0 : int.Parse(fileText);
        }

        public override async Task StartAsync(CancellationToken cancellationToken = default)
        {
            await base.StartAsync(cancellationToken).ConfigureAwait(false);

            // Read after the base start, so the first tick may already have polled with Sequence
            // at 0 before the stored value is loaded.
            Sequence = await ReadLastSequenceNumberAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task SaveLastSequenceNumberAsync(int sequence, CancellationToken cancellationToken = default)
        {
            // The file is overwritten with only the number as text, which is the format
            // ReadLastSequenceNumberAsync parses.
            await System.IO.File.WriteAllTextAsync("./seq.txt", sequence.ToString(), cancellationToken).ConfigureAwait(false);
        }

        public override async Task StopAsync(CancellationToken cancellationToken = default)
        {
            // The file is saved before the base stop, so the cursor reached by the last completed
            // change is there for the next StartAsync.
            await SaveLastSequenceNumberAsync(Sequence, cancellationToken).ConfigureAwait(false);
            await base.StopAsync(cancellationToken).ConfigureAwait(false);
        }

        protected override async Task DoWorkAsync(
            PeriodicBackgroundWorkerContext workerContext)
        {
            // These services are resolved from the current tick's scoped provider and are not kept
            // from construction.
            OrthancClient = workerContext.ServiceProvider.GetRequiredService<IOrthancClient>();
            Mediator = workerContext.ServiceProvider.GetRequiredService<Mediator.IMediator>();
            SettingProvider = workerContext.ServiceProvider.GetRequiredService<ISettingProvider>();

            IUnitOfWorkManager unitOfWorkManager =
                workerContext.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();

            // Orthanc returns at most 10000 changes that come after Sequence. If more are pending,
            // later ticks pick them up in turn.
            OrthancChanges changes = await OrthancClient.GetOrthancChangesAsync(10000, Sequence).ConfigureAwait(false);

            foreach (var change in changes.Changes)
            {
                if (change.ChangeType == "NewStudy" && change.ResourceType == "Study")
                {
                    Logger.LogInformation("processing NewStudy {change}", Newtonsoft.Json.JsonConvert.SerializeObject(change));
                    // Each change gets a requiresNew unit of work. If a handler throws, the unit
                    // of work is disposed without completing, so its changes roll back. The
                    // exception also leaves the loop before Sequence advances, so that same change
                    // is fetched again on the next tick.
                    IUnitOfWork uow = unitOfWorkManager.Begin(requiresNew: true);
                    try
                    {
                        await HandleNewStudyAsync(change.ID).ConfigureAwait(false);
                        await uow.CompleteAsync().ConfigureAwait(false);
                    }
                    finally
                    {
                        uow.Dispose();
                    }
                }

                // The checks are separate ifs, but a change has a single type, so no more than one
                // handler runs for it.
                if (change.ChangeType == "StableSeries" && change.ResourceType == "Series")
                {
                    Logger.LogInformation("processing Series {change}", Newtonsoft.Json.JsonConvert.SerializeObject(change));
                    IUnitOfWork uow = unitOfWorkManager.Begin(requiresNew: true);
                    try
                    {
                        await HandleStableSeriesAsync(change.ID).ConfigureAwait(false);
                        await uow.CompleteAsync().ConfigureAwait(false);
                    }
                    finally
                    {
                        uow.Dispose();
                    }
                    Logger.LogInformation("processed Series {change}", Newtonsoft.Json.JsonConvert.SerializeObject(change));
                }

                if (change.ChangeType == "StableStudy" && change.ResourceType == "Study")
                {
                    Logger.LogInformation("processing stable study {change}", Newtonsoft.Json.JsonConvert.SerializeObject(change));
                    IUnitOfWork uow = unitOfWorkManager.Begin(requiresNew: true);
                    try
                    {
                        await HandleStableStudyAsync(change.ID).ConfigureAwait(false);
                        await uow.CompleteAsync().ConfigureAwait(false);
                    }
                    finally
                    {
                        uow.Dispose();
                    }
                    Logger.LogInformation("processed stable study {change}", Newtonsoft.Json.JsonConvert.SerializeObject(change));
                }

                // The cursor also advances past changes that matched no handler, so those are not
                // fetched again. Saving after every change means a crash repeats at most the
                // change that was in progress.
                Sequence = change.Seq;
                await SaveLastSequenceNumberAsync(Sequence).ConfigureAwait(false);
            }
        }
    }
}
