// Stand-in for the one HarmonyX call the plug-in makes that Lib.Harmony lacks: PatchAll(Type).
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches declared on one class, as HarmonyX's PatchAll(Type) does.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
