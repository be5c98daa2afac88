/*
 * Keeps one hidden game object alive across scene loads so that MagnetSlotHud.HideIfStale runs
 * after each frame's updates; Ensure creates it only when none exists.
 */
using UnityEngine;

namespace SynoRio.Roles.Patches
{
    internal sealed class MagnetSlotHudDriver : MonoBehaviour
    {
        private static MagnetSlotHudDriver instance;

        internal static void Ensure()
        {
            if (instance != null)
            {
                return;
            }
            GameObject body = new("SyvoLor Magnet Slot HUD Driver") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(body);
            instance = body.AddComponent<MagnetSlotHudDriver>();
        }

        private void LateUpdate()
        {
            MagnetSlotHud.HideIfStale();
        }

        private void OnDestroy()
        {
            // Clears the static only if it still refers to this driver, so a later Ensure builds a
            // new one.
            if (instance == this) instance = null;
        }
    }
}
