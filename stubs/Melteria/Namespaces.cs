// Namespaces of the maker's libraries (not served) that files of the first commit import and use nothing from.

namespace MelteRia.Application.Permissions
{
    public static class NamespaceMarker { }
}

namespace Melteria.DICOM.Server.Application.Contracts
{
    public static class NamespaceMarker { }
}

namespace Melteria.DICOM.Server.Worker
{
    public static class NamespaceMarker { }
}

namespace Melteria.Masterdata.Application.Contracts
{
    public static class NamespaceMarker { }
}

namespace Melteria.Masterdata.Application.Contracts.DataFilterOptions
{
    public static class NamespaceMarker { }
}

namespace Melteria.Masterdata.Localization
{
    public static class NamespaceMarker { }
}

namespace Melteria.Masterdata.QueueRoutines
{
    public static class NamespaceMarker { }
}

namespace Melteria.Shared.Domain.Enums
{
    public static class NamespaceMarker { }
}

namespace Melteria.Shared.Domain.Shared.Enums
{
    public static class NamespaceMarker { }
}

namespace Melteria.UserManagement.Application.Contracts
{
    public static class NamespaceMarker { }
}

namespace Melteria.UserManagement.Permissions
{
    public static class NamespaceMarker { }
}

namespace Melteria.UserManagement.Shared.Settings
{
    public static class NamespaceMarker { }
}

namespace Melteria.UserManagement.Users
{
    public static class NamespaceMarker { }
}

namespace Melteria.DistributedEventArgs
{
    public static class NamespaceMarker { }
}

namespace Melteria.Shared.Domain.Shared.Constants
{
    public static class NamespaceMarker { }
}

namespace Melteria.Shared.SettingDefinitionProviders
{
    public static class NamespaceMarker { }
}

namespace Melteria.Shared.SettingDefinitionProviders.Pacs
{
    public static class NamespaceMarker { }
}

namespace Melteria.Shared.Domain.Shared.Abp.SaasExt
{
    public static class NamespaceMarker { }
}
