// Stand-in for two namespaces the plug-in imports without using a member of them: the engine's
// code-stripping attributes (UnityEngine.Scripting) and Il2CppInterop's field wrappers of injected classes.
// A namespace of another assembly exists for the compiler only when it holds a type.
namespace UnityEngine.Scripting
{
    internal static class NamespaceMarker { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    internal static class NamespaceMarker { }
}
