namespace Melteria.Pacs.Localization;

/// <summary>The texts of Localization/Pacs/{culture}.json.</summary>
public class PacsResource
{
}
