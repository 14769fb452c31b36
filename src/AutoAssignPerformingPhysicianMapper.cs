/*
 * Converts create and update DTOs into the argument record the manager consumes, and converts
 * stored entities back into the DTO returned to callers. Both ToArgs overloads pass the same
 * twelve values in the same positional order, so a change to the argument record's constructor
 * must be made in both.
 */
using FluentResults;
using System;

namespace Melteria.Pacs;

public static class AutoAssignPerformingPhysicianMapper {
    /// <summary>
    /// The create DTO carries no id, so the caller supplies one; the create handler passes a
    /// freshly generated Guid.
    /// </summary>
    public static AutoAssignPerformingPhysicianArgs ToArgs(this CreateAutoAssignPerformingPhysicianDto input, Guid id) => 
        new(id, 
            input.BranchId, 
            input.BranchName, 
            input.ModalityGroupId, 
            input.ModalityGroupName, 
            input.DayOfWeek, 
            input.FirstAssignedId, 
            input.FirstAssignedName,
            input.SecondAssignedId,
            input.SecondAssignedName,
            input.ThirdAssignedId,
            input.ThirdAssignedName);

    /// <summary>
    /// Update takes the id from the DTO itself, so the client chooses which record is changed.
    /// </summary>
    public static AutoAssignPerformingPhysicianArgs ToArgs(this UpdateAutoAssignPerformingPhysicianDto input) => 
        new(input.Id,
            input.BranchId, 
            input.BranchName, 
            input.ModalityGroupId, 
            input.ModalityGroupName, 
            input.DayOfWeek, 
            input.FirstAssignedId, 
            input.FirstAssignedName,
            input.SecondAssignedId,
            input.SecondAssignedName,
            input.ThirdAssignedId,
            input.ThirdAssignedName);

    /// <summary>
    /// TenantId is copied to the DTO although neither ToArgs overload carries one, so its value
    /// comes only from the stored entity.
    /// </summary>
    public static AutoAssignPerformingPhysicianDto ToAutoAssignPerformingPhysicianDto(this AutoAssignPerformingPhysician input) => new() {
            Id = input.Id,
            TenantId = input.TenantId,
            BranchId = input.BranchId,
            BranchName = input.BranchName,
            ModalityGroupId = input.ModalityGroupId,
            ModalityGroupName = input.ModalityGroupName,
            DayOfWeek = input.DayOfWeek,
            FirstAssignedId = input.FirstAssignedId,
            FirstAssignedName = input.FirstAssignedName,
            SecondAssignedId = input.SecondAssignedId,
            SecondAssignedName = input.SecondAssignedName,
            ThirdAssignedId = input.ThirdAssignedId,
            ThirdAssignedName = input.ThirdAssignedName
    };
}
