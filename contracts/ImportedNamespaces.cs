// Namespaces that files of the first commit import and that hold none of the types those files use.
namespace Melteria.Pacs.ChangeTrigger
{
    /// <summary>
    /// An empty static class is enough to make the namespace exist. A using directive that names a
    /// namespace containing no types fails to compile, so removing one of these markers breaks
    /// every file that imports that namespace.
    /// </summary>
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.DicomEngine
{
    /// <summary>
    /// The markers share one simple name, which compiles because each sits in its own namespace. A
    /// file importing two of these namespaces can refer to NamespaceMarker only by its full name.
    /// </summary>
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Access
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Abstractions
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Application.Contracts.Study
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Data
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Data.Entities
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Domain.BaseEntities
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Domain.Enums
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Domain.Shared.Enums
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Domain.Shared.Helper
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.MemberShip
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Notifications
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.BackgroundJobs
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Reporting.WopiCore.Models.SecurityToken
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Commands
{
    /// <summary>
    /// Static, so it can be neither instantiated nor inherited, and it has no members to call.
    /// </summary>
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Features.Pacs.RemubrateStudies.v1
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Features.Study.ChangeTransferStatus.v1.Events.Batched
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Helpers
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Services
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Services.EventLogService
{
    public static class NamespaceMarker { }
}

namespace Melteria.Pacs.Services.Interfaces
{
    public static class NamespaceMarker { }
}
