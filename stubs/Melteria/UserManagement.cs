// Stand-in for the maker's Melteria.UserManagement library and service (not served, not rebuilt): its events, enums and
// the lookups this program makes, answered from configuration, and its patients, kept in memory.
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

namespace Melteria
{
    public enum Gender
    {
        Male,
        Female
    }

    public enum ContactInfo
    {
        Email,
        PhoneNumber
    }
}

namespace Melteria.UserManagement.Patient
{
    using System.Collections.Concurrent;
    using Volo.Abp.Application.Dtos;

    public class PatientContactInfoDto
    {
        public ContactInfo ContactInfoId { get; set; }
        public string? Value { get; set; }
    }

    public class CreateUpdatePatientDto
    {
        public string PlatformUniqueId { get; set; } = "";
        public string? Code { get; set; }
        public string FirstName { get; set; } = "";
        public string? MiddleName { get; set; }
        public string LastName { get; set; } = "";
        public string? SecondaryLanguageName { get; set; }
        public Gender Gender { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string? Notes { get; set; }
        public string? Password { get; set; }
        public bool IsActive { get; set; }
        public bool IsVip { get; set; }
        public string? VipComment { get; set; }
        public Guid TitleId { get; set; }
        public string? TitleName { get; set; }
        public List<PatientContactInfoDto> PatientContactInfoDto { get; set; } = [];
        public string? CityName { get; set; }
        public string? CountryName { get; set; }
        public string? StateName { get; set; }
        public Guid? RegionId { get; set; }
        public string? RegionName { get; set; }
        public Guid NationalityId { get; set; }
        public string? NationalityName { get; set; }
        public Guid IdentityTypeId { get; set; }
        public string? IdentityTypeName { get; set; }
        public string? IdentityTypeValue { get; set; }
        public string? Height { get; set; }
        public string? Weight { get; set; }
    }

    public class PatientDto : CreateUpdatePatientDto
    {
        public Guid Id { get; set; }
    }

    public class GetPatientListDto : PagedAndSortedResultRequestDto
    {
        public string? PlatformUniqueId { get; set; }
    }

    public interface IPatientAppService
    {
        Task<PagedResultDto<PatientDto>> GetListAsync(GetPatientListDto input);
        Task<PatientDto> CreateAsync(CreateUpdatePatientDto input);
        Task<PatientDto> UpdateAsync(Guid id, CreateUpdatePatientDto input);
    }

    /// <summary>The patients of user management, kept in memory by this process.</summary>
    public class InMemoryPatientAppService : IPatientAppService, ISingletonDependency
    {
        private readonly ConcurrentDictionary<Guid, PatientDto> _patients = new();

        public Task<PagedResultDto<PatientDto>> GetListAsync(GetPatientListDto input)
        {
            var found = _patients.Values.Where(p => input.PlatformUniqueId == null || p.PlatformUniqueId == input.PlatformUniqueId).ToList();
            return Task.FromResult(new PagedResultDto<PatientDto>(found.Count, found.Skip(input.SkipCount).Take(input.MaxResultCount).ToList()));
        }

        public Task<PatientDto> CreateAsync(CreateUpdatePatientDto input)
        {
            var id = Guid.NewGuid();
            return Task.FromResult(_patients[id] = Copy(input, id));
        }

        public Task<PatientDto> UpdateAsync(Guid id, CreateUpdatePatientDto input) =>
            _patients.ContainsKey(id)
                ? Task.FromResult(_patients[id] = Copy(input, id))
                : throw new Volo.Abp.Domain.Entities.EntityNotFoundException(typeof(PatientDto), id);

        private static PatientDto Copy(CreateUpdatePatientDto input, Guid id)
        {
            var patient = System.Text.Json.JsonSerializer.Deserialize<PatientDto>(System.Text.Json.JsonSerializer.Serialize(input))!;
            patient.Id = id;
            return patient;
        }
    }
}
