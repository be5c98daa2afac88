// Stand-in for the Unity engine: tells stand-in records apart across HostLoop.Reset, which forgets every object.
namespace UnityEngine
{
    internal static class HostSession
    {
        private sealed class Marker : Object { }

        private static Marker marker;
        private static int id;

        // Changes once after each reset.
        internal static int Id
        {
            get
            {
                if (marker == null || !World.objects.Contains(marker))
                {
                    marker = new Marker { name = "Host session" };
                    id++;
                }
                return id;
            }
        }
    }
}
