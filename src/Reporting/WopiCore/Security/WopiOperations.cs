/*
 * Defines the shared authorization requirements for WOPI file operations, plus a small type that
 * carries the id of the file being checked.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Melteria.Pacs.Reporting.WopiAbstractions;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs.Reporting.WopiCore.Security
{
    /// <summary>
    /// Carries only the file id, which authorization checks use to identify the file in question.
    /// </summary>
    public class FileResource
    {
        public string FileId { get; }

        public FileResource(string fileId)
        {
            FileId = fileId;
        }
    }

    public static class WopiOperations
    {
        /// <summary>
        /// These are single shared instances, one for each permission.
        /// </summary>
        public static readonly WopiAuthorizationRequirement Create = new WopiAuthorizationRequirement(Permission.Create);
        public static readonly WopiAuthorizationRequirement Read = new WopiAuthorizationRequirement(Permission.Read);
        /// <summary>
        /// Update maps to the Write permission.
        /// </summary>
        public static readonly WopiAuthorizationRequirement Update = new WopiAuthorizationRequirement(Permission.Write);
        public static readonly WopiAuthorizationRequirement Delete = new WopiAuthorizationRequirement(Permission.Delete);
    }
}
