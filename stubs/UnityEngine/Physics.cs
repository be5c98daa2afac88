// Stand-in for the Unity engine: Physics queries answered from the live colliders' bounds.
namespace UnityEngine
{
    public static partial class Physics
    {
        internal static void Reset() { }
    }
}
