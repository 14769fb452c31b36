/*
 * Gathers the permission names as string constants, with dot-separated segments under the group
 * name Pacs.
 */
namespace Melteria.Pacs.Permissions;

/// <summary>The permission names that the application services check.</summary>
public static class PacsPermissions
{
    public const string GroupName = "Pacs";
    /// <summary>
    /// These are const, so their values are copied into every assembly that uses them at compile
    /// time. Changing a value also stops it matching grants stored under the old name.
    /// </summary>
    public const string Default = "Pacs.study.Default";
    public const string DownloadStudy = "Pacs.study.DownloadStudy";
    public const string DownloadDicomDir = "Pacs.study.DownloadDicomDir";
    public const string UploadFiles = "Pacs.study.UploadFiles";
    public const string WebViewer = "Pacs.study.WebViewer";
    public const string AdvancedViewer = "Pacs.study.AdvancedViewer";
    public const string CanConsultAnotherDoctor = "Pacs.study.CanConsultAnotherDoctor";
    public const string SubscribeToStudy = "Pacs.study.Subscription.SubscribeToStudy";
    public const string SubscribeToArrival = "Pacs.study.Subscription.SubscribeToArrival";
    public const string CanSendToNonPaidPatients = "Pacs.study.PatientPortal.CanSendToNonPaidPatients";
    /// <summary>
    /// Unlike the others, this name does not start with the Pacs prefix.
    /// </summary>
    public const string Turnaround = "Statistics.Turnaround";

    /// <summary>A user holding this may take a study's report for editing.</summary>
    public const string EditPermission = "Pacs.study.EditReport";
}
