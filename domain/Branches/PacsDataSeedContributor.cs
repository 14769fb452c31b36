using Microsoft.Extensions.Configuration;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs;

/// <summary>
/// A new tenant starts with one branch, "Main", that takes the studies no other branch claims; the host starts with the
/// master list of diagnoses of the configuration's "Diagnoses".
/// </summary>
public class PacsDataSeedContributor(IRepository<Branch, Guid> repository, IRepository<Diagnosis, Guid> diagnosisRepository,
    IConfiguration configuration) : IDataSeedContributor, ITransientDependency
{
    public const string MainBranchName = "Main";

    public async Task SeedAsync(DataSeedContext context)
    {
        if (context.TenantId is null && !await diagnosisRepository.AnyAsync(d => true).ConfigureAwait(false))
        {
            foreach (var diagnosis in configuration.GetSection("Diagnoses").GetChildren())
            {
                await diagnosisRepository.InsertAsync(new Diagnosis(Guid.Parse(diagnosis["Id"]!), diagnosis["Title"]!, diagnosis["Details"])).ConfigureAwait(false);
            }
        }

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
