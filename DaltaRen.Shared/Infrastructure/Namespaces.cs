// Namespaces the client imports without using a type of them yet; a namespace exists for the compiler
// only while it holds a type.
namespace DaltaRen.Shared.Infrastructure.ErrorHandler
{
    internal static class NamespaceMarker
    {
    }
}

namespace DaltaRen.Shared.Infrastructure.Utilities.Extensions
{
    internal static class NamespaceMarker
    {
    }
}
