/*
 * Extension methods that copy a LocalUser or LocalUserLog entity into its DTO field by field; the
 * users list handler uses ToLocalUserDto and the log list handler uses ToLocalUserLogDto.
 */
using System;
using AutoMapper;
using Melteria.Masterdata.Branch;
using Melteria.Masterdata.Doctor;
using Melteria.Masterdata.ReferringDoctor;
using Melteria.Shared.Domain.Shared;
using Melteria.Shared.Infrastructure.Application;
using Volo.Abp.Content;
using FluentResults;

namespace Melteria.Pacs
{
    public static class LocalUserMapper
    {
        public static LocalUserDto ToLocalUserDto(this LocalUser input)
        {
            var user=new LocalUserDto()
                    {
                        Email=input.Email,
                        Name=input.Name,
                        Surname=input.Surname,
                        IsActive=input.IsActive,
                        PhoneNumber=input.PhoneNumber,
                        UserName=input.UserName
                    };

             user.Id=input.Id;
            return user;
        }

        public static LocalUserLogDto ToLocalUserLogDto (this LocalUserLog input)
        {
            // Arguments are positional and several share the string type, so they must follow the
            // DTO constructor's parameter order exactly; a swap still compiles.
            return new LocalUserLogDto (input.UserId,input.UserName,input.Name,input.Surname,input.Email,input.PhoneNumber,input.IsActive,input.CreatorId,input.CreatorUserName,input.Action,input.ActionDescription,input.CreationTime);
        }
    }
    
}
