namespace Melteria.Pacs;

/// <summary>The DICOM engine's (Orthanc's) REST API, at the address of the setting Pacs.PacsEngineUrl.</summary>
public interface IOrthancClient
{
}
