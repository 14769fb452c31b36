// Stand-in for the AbpExt.BranchAuthority and AbpExt.FileManagement libraries (not served): the user's branches from the
// token's "branch" claims, and the shared file service's lookups over an in-memory file list.
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Security.Claims;

namespace AbpExt.BranchAuthority.Abstractions
{
    public class BranchReferences
    {
        /// <summary>The branches the signed-in user works for.</summary>
        public Guid[] LoggedInReferenceBranchIds { get; set; } = [];
    }

    public interface IBranchAuthorityStore
    {
        Task<BranchReferences> GetBranchReferencesAsync();
        Task<Guid[]> GetUserAllowedBranchesAsync(Guid[] branchIds);
    }

    public interface ICurrentAuthorityBranch
    {
        Guid? CurrentBranchId { get; }
    }

    /// <summary>The user's branches are the token's "branch" claims; the first is the branch the user is signed in to.</summary>
    [ExposeServices(typeof(IBranchAuthorityStore), typeof(ICurrentAuthorityBranch))]
    public class ClaimsBranchAuthority(ICurrentPrincipalAccessor principalAccessor) : IBranchAuthorityStore, ICurrentAuthorityBranch, ITransientDependency
    {
        private Guid[] Branches() =>
            principalAccessor.Principal?.FindAll("branch").Select(c => Guid.TryParse(c.Value, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToArray() ?? [];

        public Task<BranchReferences> GetBranchReferencesAsync() => Task.FromResult(new BranchReferences { LoggedInReferenceBranchIds = Branches() });
        public Task<Guid[]> GetUserAllowedBranchesAsync(Guid[] branchIds) => Task.FromResult(branchIds.Intersect(Branches()).ToArray());
        public Guid? CurrentBranchId => Branches().Select(id => (Guid?)id).FirstOrDefault();
    }
}

namespace AbpExt.BranchAuthority.Constants
{
    public static class NamespaceMarker { }
}

namespace AbpExt.FileManagement.Domain.Shared.FileTypes
{
    public static class NamespaceMarker { }
}

namespace AbpExt.FileManagement.Files
{
    /// <summary>A file of the shared file service.</summary>
    public class SharedFile : Entity<Guid>
    {
        public string FilePath { get; set; } = "";
        public string OriginalName { get; set; } = "";
        public string ContentType { get; set; } = "";
        public string? Code { get; set; }
        public string? Description { get; set; }
        public SharedFile(Guid id) : base(id) { }
    }

    public class FileDto : EntityDto<Guid>
    {
        public string FilePath { get; set; } = "";
        public string OriginalName { get; set; } = "";
        public string ContentType { get; set; } = "";
        public string? Code { get; set; }
        public string? Description { get; set; }
    }

    public class FilesFilter : PagedAndSortedResultRequestDto
    {
        public Guid[] Ids { get; set; } = [];
    }

    public interface IFilesAppService
    {
        Task<ListResultDto<FileDto>> GetListByIdsAsync(Guid[] ids);
        Task<PagedResultDto<FileDto>> GetListAsync(FilesFilter filter);
    }

    public class SharedFilesAppService(IRepository<SharedFile, Guid> repository) : IFilesAppService, ITransientDependency
    {
        public async Task<ListResultDto<FileDto>> GetListByIdsAsync(Guid[] ids) =>
            new((await repository.GetListAsync(f => ids.Contains(f.Id))).Select(ToDto).ToList());

        /// <summary>A page of the files with the ids.</summary>
        public async Task<PagedResultDto<FileDto>> GetListAsync(FilesFilter filter)
        {
            var files = await repository.GetListAsync(f => filter.Ids.Contains(f.Id));
            return new PagedResultDto<FileDto>(files.Count, files.Skip(filter.SkipCount).Take(filter.MaxResultCount).Select(ToDto).ToList());
        }

        private static FileDto ToDto(SharedFile f) => new()
        {
            Id = f.Id, FilePath = f.FilePath, OriginalName = f.OriginalName, ContentType = f.ContentType, Code = f.Code, Description = f.Description
        };
    }
}
