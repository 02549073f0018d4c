// Stand-in for the Unity engine (UnityEngine.UI, UnityEngine.EventSystems): plain working replacement for running the plug-in outside the game.
// The plug-in imports these namespaces but uses none of their types.

namespace UnityEngine.UI
{
    internal static class NamespaceAnchor { }
}

namespace UnityEngine.EventSystems
{
    internal static class NamespaceAnchor { }
}
