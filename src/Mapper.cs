/*
 * Extension methods that convert between branch entities and DTOs. One builds a Branch from a
 * creation DTO through Branch's own validation. The others flatten Branch and BranchLog entities
 * into the DTOs that the query handlers return.
 */
using FluentResults;
using System;

namespace Melteria.Pacs;

public static class Mapper
{
    public static Result<Branch> ToBranch(
        this CreateBranchDto input,
        Guid id)
    {
        // Validation is left to Branch.TryCreate. A null BranchLocalIpDns is replaced by the
        // literal default, while an empty string is passed through as it is.
        var returnVal = Branch.TryCreate(
            id: id,
            input.Name,
            input.SendingAETitle,
            input.BranchLocalIpDns ?? "127.0.0.1");

        // A failed Result is returned unchanged, so its errors reach the caller and Value is never
        // read.
        if (returnVal.IsFailed)
        {
            return returnVal;
        }

        // Code is set only when it is non-blank, and it keeps any surrounding spaces.
        // PacsRouterRealIP, by contrast, is trimmed before it is stored.
        if (!string.IsNullOrWhiteSpace(input.Code))
        {
            returnVal.Value.Code = input.Code;
        }

        if (!string.IsNullOrWhiteSpace(input.PacsRouterRealIP))
        {
            returnVal.Value.PacsRouterRealIP = input.PacsRouterRealIP.Trim();
        }

        return returnVal;
    }

    public static BranchDto ToBranchDto(
        this Branch input)
    {
        var returnVal = new BranchDto
        {
            Code = input.Code,
            Name = input.Name,
            SendingAETitle = input.SendingAeTitle,
        };

        returnVal.Id = input.Id;
        returnVal.BranchLocalIpDns = input.BranchLocalIpDns;
        returnVal.PacsRouterRealIP = input.PacsRouterRealIP;

        returnVal.CreationTime = input.CreationTime;
        returnVal.CreatorId = input.CreatorId;
        returnVal.DeleterId = input.DeleterId;
        returnVal.DeletionTime = input.DeletionTime;
        returnVal.IsDeleted = input.IsDeleted;
        returnVal.TenantId = input.TenantId;
        returnVal.LastModificationTime = input.LastModificationTime;
        returnVal.LastModifierId = input.LastModifierId;
        return returnVal;
    }

    public static BranchLogDto ToBranchLogDto(
        this BranchLog input)
    {
        // The arguments are positional, so their order must match the parameter order of the
        // BranchLogDto constructor.
        return new(
            input.BranchId,
            input.BranchName,
            input.Code,
            input.SendingAeTitle,
            input.BranchLocalIpDns,
            input.CreatorId,
            input.UserName,
            input.Action,
            input.ActionDescription,
            input.CreationTime);
    }
}
