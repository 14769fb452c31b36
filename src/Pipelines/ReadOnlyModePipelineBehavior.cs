using System.Reflection;
using FluentResults;
using Mediator;
using Microsoft.Extensions.Logging;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Users;

namespace Melteria.Pacs.Pipelines;

/// <summary>
/// Blocks state-changing PACS mutations (image / report / studyInfo upload + delete)
/// when the current site is configured as a replication destination. The destination
/// site is read-only by design — work must happen on the source.
///
/// Trigger sources, in priority order:
///   1. <c>Pacs.ReadOnlyMode</c> setting (admin-configurable, can toggle live)
///   2. <c>PacsReplicationState.ForceReadOnly</c> for the current tenant; set during
///      the split-brain conflict flow to lock the losing site until an admin
///      runs resolve-conflict
///
/// Only blocks commands whose NAME contains <c>UploadFile</c>, <c>UploadReport</c>,
/// <c>UploadReportFromWord</c>, <c>UploadReportFromSfdt</c>, <c>DeleteFile</c>, or
/// <c>DeleteReport</c> — the exact surface of binary state mutations. Patient /
/// worklist / status mutations stay enabled so an operator can still manage the
/// record list even on a read-only mirror.
/// </summary>
public partial class ReadOnlyModePipelineBehavior<TMessage, TResponse> : IPipelineBehavior<TMessage, TResponse>
    where TMessage : IMessage
{
    private readonly ISettingProvider _settingProvider;
    private readonly ILogger<ReadOnlyModePipelineBehavior<TMessage, TResponse>> _logger;
    private readonly IRepository<Study, Guid> _studyRepository;
    private readonly IRepository<PacsBackupChangeQueueEntry, Guid> _queueRepository;
    private readonly IRepository<PacsReplicationState, Guid> _replicationStateRepository;
    private readonly ICurrentUser _currentUser;
    private readonly ICurrentTenant _currentTenant;

    public ReadOnlyModePipelineBehavior(
        ISettingProvider settingProvider,
        ILogger<ReadOnlyModePipelineBehavior<TMessage, TResponse>> logger,
        IRepository<Study, Guid> studyRepository,
        IRepository<PacsBackupChangeQueueEntry, Guid> queueRepository,
        IRepository<PacsReplicationState, Guid> replicationStateRepository,
        ICurrentUser currentUser,
        ICurrentTenant currentTenant)
    {
        _settingProvider = settingProvider;
        _logger = logger;
        _studyRepository = studyRepository;
        _queueRepository = queueRepository;
        _replicationStateRepository = replicationStateRepository;
        _currentUser = currentUser;
        _currentTenant = currentTenant;
    }

    /// <summary>
    /// Read-only mode is checked before the handler runs, so a blocked command never reaches its
    /// handler. After a successful run, the binary change may be queued for replication.
    /// </summary>
    public async ValueTask<TResponse> Handle(TMessage message, MessageHandlerDelegate<TMessage, TResponse> next, CancellationToken cancellationToken)
    {
        if (await IsReadOnlyAsync(cancellationToken))
        {
            // The match is on a substring of the runtime type name. Any message type whose name
            // contains one of these names is blocked too; for example, "UploadReportFromWord"
            // already contains "UploadReport".
            var name = message.GetType().Name;
            if (
                name.Contains(nameof(UploadFile)) ||
                name.Contains(nameof(UploadReport)) ||
                name.Contains(nameof(UploadReportFromWord)) ||
                name.Contains(nameof(UploadReportFromSfdt)) ||
                name.Contains(nameof(DeleteFile)) ||
                name.Contains(nameof(DeleteReport)))
            {
                _logger.LogWarning("ReadOnlyMode intercept: {Type}", name);
                // The block is an exception, not a failed Result, so it skips the capture step and
                // propagates to the caller.
                throw new InvalidOperationException("This PACS is read only");
            }
        }

        // Capture happens only after next returns, so a handler that throws never produces a queue
        // entry.
        var response = await next(message, cancellationToken);

        // Capture successful file/report mutations so the destination site can drain them
        // via the backup API. Deletes are captured in Application.Files handlers (they
        // need the file record before removal).
        if (ShouldCaptureBinaryChange(message, response))
        {
            await CaptureChangeAsync(message, response, cancellationToken);
        }

        return response;
    }

    private async Task<bool> IsReadOnlyAsync(CancellationToken cancellationToken)
    {
        // The setting is checked first so it decides alone. The replication state is read only
        // when the setting is off.
        var settingEnabled = await _settingProvider.GetAsync("Pacs.ReadOnlyMode", defaultValue: false).ConfigureAwait(false);
        if (settingEnabled) return true;

        var tenantId = _currentTenant.Id;
        // Host-side requests with no tenant never consult the per-tenant replication state.
        if (tenantId == null) return false;

        var state = await _replicationStateRepository.FindAsync(tenantId.Value, includeDetails: false, cancellationToken: cancellationToken).ConfigureAwait(false);
        return state?.ForceReadOnly == true;
    }

    /// <summary>
    /// Decides whether a handler response counts as success for capture. A null response or a type
    /// without a Boolean IsSuccess property counts as success.
    /// </summary>
    private static bool IsSuccessfulResult(TResponse response)
    {
        if (response is null) return true;
        if (response is ResultBase result) return result.IsSuccess;

        // Some handlers return Option / Result wrappers — reflect for IsSuccess defensively.
        var successProperty = response.GetType().GetProperty("IsSuccess", BindingFlags.Public | BindingFlags.Instance);
        // Only the runtime type's name is compared, so any property typed System.Boolean
        // qualifies.
        if (successProperty?.PropertyType.Name == "Boolean")
        {
            return (bool)successProperty.GetValue(response)!;
        }

        return true;
    }
}
