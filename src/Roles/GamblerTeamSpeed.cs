/*
 * Holds one process-wide flag that raises sprint speed by a fixed multiplier while the flag is
 * bound to one scene. The host activates it, clients mirror it from the host by scene name, and a
 * speed read clears it once the active scene has changed.
 */
using UnityEngine.SceneManagement;

namespace SynoRio.Roles;

internal static class GamblerTeamSpeed
{
    private const float Multiplier = 1.25f;
    private static bool active;
    private static Scene activeScene;

    internal static bool Activate(Scene scene)
    {
        // Returns true only when the state really changes, that is on first activation or on a
        // switch to a different scene, so callers can refresh only then.
        bool refresh = !active || !activeScene.Equals(scene);
        active = true;
        activeScene = scene;
        return refresh;
    }

    internal static bool IsActiveFor(Scene scene)
        => active && activeScene.Equals(scene);

    internal static void ApplyFromHost(bool isActive, string sceneName)
    {
        Scene scene = SceneManager.GetActiveScene();
        if (!isActive || scene.name != sceneName)
        {
            active = false;
            activeScene = default;
            return;
        }
        active = true;
        activeScene = scene;
    }

    internal static float SprintSpeedFor(PlayerController controller)
    {
        if (controller == null) return 0;
        if (!active) return controller.SprintSpeed;
        // With the 1.25 multiplier, a sprint speed of 5 becomes 6.25.
        if (activeScene.Equals(SceneManager.GetActiveScene()))
            return controller.SprintSpeed * Multiplier;
        // A stale scene clears the flag lazily here, so this read has a side effect on the shared
        // state.
        active = false;
        activeScene = default;
        return controller.SprintSpeed;
    }
}
