using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs;

/// <summary>A file kept in the blob store: its path there, its original name and type.</summary>
public class Files : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string FilePath { get; set; }
    public string OriginalName { get; set; }
    public string ContentType { get; set; }
    public string? Code { get; set; }
    public string? Description { get; set; }

    protected Files()
    {
    }

    public Files(Guid id) : base(id)
    {
    }
}

/// <summary>Inserts the file, or updates the stored one with its id.</summary>
public static class FilesRepositoryExtensions
{
    public static async Task<Files> InsertOrUpdateAsync(this Volo.Abp.Domain.Repositories.IRepository<Files, Guid> repository, Files file)
    {
        var stored = await repository.FindAsync(file.Id).ConfigureAwait(false);
        if (stored == null)
        {
            return await repository.InsertAsync(file).ConfigureAwait(false);
        }

        stored.FilePath = file.FilePath;
        stored.OriginalName = file.OriginalName;
        stored.ContentType = file.ContentType;
        stored.Code = file.Code;
        stored.Description = file.Description;
        return await repository.UpdateAsync(stored).ConfigureAwait(false);
    }
}
