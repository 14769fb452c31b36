// Stand-in for the maker's Melteria.UserManagement library (not served): the events that the user-management service publishes.
using Volo.Abp.EventBus;

namespace Melteria.UserManagement.PerformingPhysician
{
    /// <summary>The modality groups a performing physician's user is restricted to.</summary>
    public class PerformingPhysicianModalityRestrictionEto
    {
        public Guid? TenantId { get; set; }
        public Guid UserId { get; set; }
        public Guid PerformingPhysicianId { get; set; }
        public List<string>? ModalityGroupNames { get; set; }
    }
}
