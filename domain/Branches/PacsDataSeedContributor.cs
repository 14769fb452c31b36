using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs;

/// <summary>A new tenant starts with one branch, "Main", that takes the studies no other branch claims.</summary>
public class PacsDataSeedContributor(IRepository<Branch, Guid> repository) : IDataSeedContributor, ITransientDependency
{
    public const string MainBranchName = "Main";

    public async Task SeedAsync(DataSeedContext context)
    {
        if (await repository.AnyAsync(b => true).ConfigureAwait(false))
        {
            return;
        }

        var branch = Branch.TryCreate(Guid.NewGuid(), MainBranchName, string.Empty, "127.0.0.1").Value;
        branch.Code = "MAIN";
        branch.TenantId = context.TenantId;
        await repository.InsertAsync(branch).ConfigureAwait(false);
    }
}
