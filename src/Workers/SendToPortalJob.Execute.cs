using Melteria.Pacs.JobArgs;
using Microsoft.Extensions.Logging;

namespace Melteria.Pacs.Workers;

public partial class SendToPortalJob
{
    /// <summary>Sends the command the job carries, in the job's tenant; a failed send fails the job so that it is tried again.</summary>
    public override async Task ExecuteAsync(SendToPortalJobArgs args)
    {
        using (CurrentTenant.Change(args.TenantId))
        {
            var result = await Mediator.Send(args.SendToPatientPortalCommand).ConfigureAwait(false);
            if (result.IsFailed)
            {
                Logger.LogWarning("Sending study {StudyId} to the patient portal failed: {Errors}", args.SendToPatientPortalCommand.StudyId, result.Errors);
                throw new InvalidOperationException(string.Join("; ", result.Errors.Select(e => e.Message)));
            }
        }
    }
}
