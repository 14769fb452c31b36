/*
 * Stores auto-assignment rules, one per branch, modality group and weekday, each naming up to
 * three users. AutoAssignPerformingPhysicianManager validates arguments before every insert or
 * update: the first user must be set, and no other rule may share the branch, group and day.
 * Lookups of a missing id return a failed result. Each id is stored with its display name copied
 * from the arguments, so a rule shows its branch, group and users without further lookups.
 */
using FluentResults;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs;

/// <summary>
/// Which users a new study of a branch and modality group is assigned to, by the day of the week of the study.
/// </summary>
public class AutoAssignPerformingPhysician : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid BranchId { get; protected set; }
    public string BranchName { get; protected set; }
    public Guid ModalityGroupId { get; protected set; }
    public string ModalityGroupName { get; protected set; }
    public DayOfWeek DayOfWeek { get; protected set; }
    public Guid? FirstAssignedId { get; protected set; }
    public string FirstAssignedName { get; protected set; }
    public Guid? SecondAssignedId { get; protected set; }
    public string SecondAssignedName { get; protected set; }
    public Guid? ThirdAssignedId { get; protected set; }
    public string ThirdAssignedName { get; protected set; }

    /// <summary>
    /// Left empty for the persistence layer to build instances from stored rows.
    /// </summary>
    protected AutoAssignPerformingPhysician()
    {
    }

    /// <summary>
    /// Only the id comes from args.Id; Set copies everything else, so construction and update
    /// assign fields the same way.
    /// </summary>
    public AutoAssignPerformingPhysician(AutoAssignPerformingPhysicianArgs args) : base(args.Id)
    {
        Set(args);
    }

    /// <summary>
    /// Overwrites every field, so a null second or third id clears that slot; it does no
    /// validation, which is left to the manager, and never touches Id or TenantId.
    /// </summary>
    public void Set(AutoAssignPerformingPhysicianArgs args)
    {
        BranchId = args.BranchId;
        BranchName = args.BranchName;
        ModalityGroupId = args.ModalityGroupId;
        ModalityGroupName = args.ModalityGroupName;
        DayOfWeek = args.DayOfWeek;
        FirstAssignedId = args.FirstAssignedId;
        FirstAssignedName = args.FirstAssignedName;
        SecondAssignedId = args.SecondAssignedId;
        SecondAssignedName = args.SecondAssignedName;
        ThirdAssignedId = args.ThirdAssignedId;
        ThirdAssignedName = args.ThirdAssignedName;
    }
}

public record AutoAssignPerformingPhysicianArgs(
    Guid Id,
    Guid BranchId,
    string BranchName,
    Guid ModalityGroupId,
    string ModalityGroupName,
    DayOfWeek DayOfWeek,
    Guid? FirstAssignedId,
    string FirstAssignedName,
    Guid? SecondAssignedId,
    string SecondAssignedName,
    Guid? ThirdAssignedId,
    string ThirdAssignedName);

/// <summary>
/// Keeps one rule per branch, modality group and day, each naming at least its first user; a missing rule is a failed
/// result, not an exception.
/// </summary>
public class AutoAssignPerformingPhysicianManager(IRepository<AutoAssignPerformingPhysician, Guid> repository) : DomainService
{
    public async Task<Result<AutoAssignPerformingPhysician>> CreateAsync(AutoAssignPerformingPhysicianArgs args, CancellationToken cancellationToken)
    {
        // Validation runs before the entity is built, so an invalid rule is never inserted.
        var invalid = await ValidateAsync(args, cancellationToken).ConfigureAwait(false);
        if (invalid.IsFailed)
        {
            return invalid;
        }

        // FluentResults converts the inserted entity to a successful result.
        return await repository.InsertAsync(new AutoAssignPerformingPhysician(args), cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result<AutoAssignPerformingPhysician>> UpdateAsync(Guid id, AutoAssignPerformingPhysicianArgs args, CancellationToken cancellationToken)
    {
        // Existence is checked before validation, so a missing id fails as not found even when the
        // arguments are also invalid.
        var entity = await repository.FindAsync(id, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return NotFound(id);
        }

        // The id is forced to the stored one so that the uniqueness check skips this rule itself.
        // For example, when rule A keeps its Monday, branch and group, A does not collide with
        // itself, even if args.Id held some other value.
        var invalid = await ValidateAsync(args with { Id = id }, cancellationToken).ConfigureAwait(false);
        if (invalid.IsFailed)
        {
            return invalid;
        }

        // Set ignores args.Id, so the unmodified args can be applied here.
        entity.Set(args);
        return await repository.UpdateAsync(entity, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result<AutoAssignPerformingPhysician>> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        var entity = await repository.FindAsync(id, cancellationToken: cancellationToken).ConfigureAwait(false);
        return entity is null ? NotFound(id) : entity;
    }

    public async Task<Result<bool>> DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        var entity = await repository.FindAsync(id, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            // Gives the same message as NotFound, but builds a Result<bool>, because NotFound
            // produces the rule's own result type.
            return Result.Fail<bool>($"Auto-assign rule {id} does not exist.");
        }

        await repository.DeleteAsync(entity, cancellationToken: cancellationToken).ConfigureAwait(false);
        return true;
    }

    private static Result<AutoAssignPerformingPhysician> NotFound(Guid id) => Result.Fail($"Auto-assign rule {id} does not exist.");

    /// <summary>
    /// Callers read only IsFailed and never the value of the result.
    /// </summary>
    private async Task<Result<AutoAssignPerformingPhysician>> ValidateAsync(AutoAssignPerformingPhysicianArgs args, CancellationToken cancellationToken)
    {
        // Only the first user is required; the second and third may be null.
        if (args.FirstAssignedId is null)
        {
            return Result.Fail("The rule needs its first assigned user.");
        }

        // Any other rule with the same branch, group and day blocks this one. For example, with a
        // Monday rule for branch X and group Y already stored, a new Monday rule for X and Y
        // fails.
        var taken = await repository.AnyAsync(x => x.Id != args.Id && x.BranchId == args.BranchId
            && x.ModalityGroupId == args.ModalityGroupId && x.DayOfWeek == args.DayOfWeek, cancellationToken).ConfigureAwait(false);
        return taken
            ? Result.Fail($"A rule for {args.BranchName}, {args.ModalityGroupName} on {args.DayOfWeek} exists already.")
            : Result.Ok();
    }
}
