// Stand-in for the maker's Melteria.UserManagement library and service (not served, not rebuilt): its events, enums and
// the lookups this program makes, answered from configuration.
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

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

namespace Melteria.UserManagement.ReferringPhysician
{
    public class ReferringPhysicianDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";

        /// <summary>The user whom the physician's studies go to.</summary>
        public Guid? AssignedUserId { get; set; }
    }

    public interface IReferringPhysicianAppService
    {
        Task<ReferringPhysicianDto> GetAsync(Guid id);
    }

    /// <summary>The referring physicians listed under <c>UserManagement:ReferringPhysicians</c>.</summary>
    public class ConfigurationReferringPhysicianAppService(IConfiguration configuration) : IReferringPhysicianAppService, ITransientDependency
    {
        public Task<ReferringPhysicianDto> GetAsync(Guid id) =>
            Task.FromResult((configuration.GetSection("UserManagement:ReferringPhysicians").Get<List<ReferringPhysicianDto>>() ?? []).FirstOrDefault(p => p.Id == id)
                            ?? throw new Volo.Abp.Domain.Entities.EntityNotFoundException(typeof(ReferringPhysicianDto), id));
    }
}

namespace Melteria.UserManagement.Domain.Enums
{
    /// <summary>Which studies a user's worklist view shows.</summary>
    public enum EUserBranchView
    {
        AllBranches = 0,
        MyBranch = 1,
        MyOwnBranch = 2,
        WorkList = 3,
        MyReportPending = 4
    }
}
