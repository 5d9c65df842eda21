// Stand-in for the host game's helper library (namespace HG). The mod's files only import the namespace and call
// nothing in it, so it holds one internal marker type that keeps the namespace in the assembly.
namespace HG
{
    internal static class NamespaceMarker { }
}
