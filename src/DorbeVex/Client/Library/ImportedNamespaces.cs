// Namespaces that some files import although nothing they use lives there. A namespace
// exists in an assembly only with a type in it, hence the empty internal classes.
namespace DorbeVex.Client.Library.Core.Events.Throttling
{
    internal static class NamespaceMarker
    {
    }
}
