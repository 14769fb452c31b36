// Namespaces that files of the first commit import and that hold none of the types those files use.
namespace Melteria.Pacs.ChangeTrigger
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.DicomEngine
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Access
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Reporting.WopiCore.Security
{
    public static class NamespaceMarker { }
}
