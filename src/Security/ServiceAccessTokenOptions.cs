/*
 * Plain options holding a DICOM-engine forwarding flag and an identity client name, which defaults
 * to "DicomAuth".
 */
namespace Melteria.Pacs.Security;

public class ServiceAccessTokenOptions
{
    public bool ForwardToDicomEngine { get; set; }

    public string IdentityClientName { get; set; } = "DicomAuth";
}
