// Stand-in for the Unity Collections package (Unity.Collections): plain working replacement for running the plug-in outside the game.
namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}
