// Stand-in for the Unity engine: LayerMask and the project's fixed table of layer names.
namespace UnityEngine
{
    public partial struct LayerMask
    {
        // Index -> name; Unity's built-in layers first, then the game's.
        internal static readonly string[] layerNames = new string[32];

        static LayerMask()
        {
            layerNames[0] = "Default";
            layerNames[1] = "TransparentFX";
            layerNames[2] = "Ignore Raycast";
            layerNames[4] = "Water";
            layerNames[5] = "UI";
            layerNames[8] = "Player";
            layerNames[9] = "PhysGrabObject";
            layerNames[10] = "PhysGrabObjectHinge";
            layerNames[11] = "StaticGrabObject";
            layerNames[12] = "HideTriggers";
            layerNames[13] = "Enemy";
        }

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
                if (layerNames[i] != null && layerNames[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            // A null array makes this loop throw NullReferenceException here, unlike Unity, which
            // throws ArgumentNullException.
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
