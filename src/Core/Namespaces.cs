// Namespaces that files of the program import with `using` although nothing is read from them.
// A namespace exists once it holds a type, so each gets one empty marker class.

namespace Mosaik.FrontEnd.Desktop { internal static class NamespaceMarker { } }
namespace Mosaik.FrontEnd.Layouts { internal static class NamespaceMarker { } }
namespace Mosaik.FrontEnd.Editors { internal static class NamespaceMarker { } }
namespace Mosaik.FrontEnd.Api { internal static class NamespaceMarker { } }
namespace Mosaik.Core { internal static class NamespaceMarker { } }
namespace Mosaik.ClientUtilities { internal static class NamespaceMarker { } }
namespace Mosaik.Extensions { internal static class NamespaceMarker { } }
namespace Mosaik.Shared { internal static class NamespaceMarker { } }
namespace Mosaik.PublicAPI { internal static class NamespaceMarker { } }
namespace Mosaik.PublicAPI.API.Client.Schema { internal static class NamespaceMarker { } }
namespace Mosaik.Components.Relationships { internal static class NamespaceMarker { } }
namespace Mosaik.Components.Messaging { internal static class NamespaceMarker { } }
namespace Mosaik.Components.CustomRenderers { internal static class NamespaceMarker { } }
namespace GraphDB.Schema { internal static class NamespaceMarker { } }
namespace FrontEndAdmin { internal static class NamespaceMarker { } }
