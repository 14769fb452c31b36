/*
 * Handles the Mediator update command for a diagnosis. It overwrites the title and details in the
 * repository, publishes a local DiagnosisUpdated event for the current tenant, logs the publish
 * and returns the updated entity as a DTO.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Mediator;
using Microsoft.Extensions.Logging;
using Melteria.Shared.Common;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs.Pacs
{
    public class UpdateDiagnosis : ICommandHandler<UpdateDiagnosisDto, ResultDto<DiagnosisDto>>
    {
        readonly IRepository<Diagnosis, Guid> Repository;
        readonly ILocalEventBus LocalEventBus;
        readonly ICurrentTenant CurrentTenant;
        readonly ILogger<UpdateDiagnosis> Logger;

        public UpdateDiagnosis(IRepository<Diagnosis, Guid> repository, ILocalEventBus localEventBus, ICurrentTenant currentTenant, ILogger<UpdateDiagnosis> logger) {
            Repository = repository;
            LocalEventBus = localEventBus;
            CurrentTenant = currentTenant;
            Logger = logger;
        }

        public async ValueTask<ResultDto<DiagnosisDto>> Handle(UpdateDiagnosisDto command, CancellationToken cancellationToken)
        {
            // ABP's GetAsync throws EntityNotFoundException when no diagnosis matches, so that
            // case never produces a failed result.
            var entity = await Repository.GetAsync(x => x.Id == command.Id);

            // A null field keeps its stored value, so this update cannot clear a field to null. An
            // empty string does overwrite the stored value.
            entity.Title = command.Title ?? entity.Title;
            entity.Details = command.Details ?? entity.Details;
            await Repository.UpdateAsync(entity);
            // In a host context with no tenant, the event carries Guid.Empty.
            await LocalEventBus.PublishAsync(new DiagnosisUpdated(command.Id, CurrentTenant.Id ?? Guid.Empty));
            Logger.LogInformation("Diagnosis Updated Local Event Published, Service : {service}, Method : {method}", nameof(UpdateDiagnosis), nameof(Handle));
            return Result.Ok(entity.ToDiagnosisDto()).ToResultDto();
        }
    }
}
