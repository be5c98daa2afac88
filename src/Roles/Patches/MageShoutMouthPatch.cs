/*
 * Drives the mouth rotation of a player's talk animation from a MageShoutPlayback's loudness,
 * replacing the game's own Update for that frame. Players without that component, without a
 * current loudness, or under a no-talk override fall through to the original Update.
 */
using HarmonyLib;
using UnityEngine;

namespace SynoRio.Roles.Patches
{
    [HarmonyPatch(typeof(PlayerAvatarTalkAnimation), "Update")]
    internal static class MageShoutMouthPatch
    {
        private static bool Prefix(PlayerAvatarTalkAnimation __instance)
        {
            PlayerAvatar? player = __instance.playerAvatar;
            if (player == null || __instance.objectToRotate == null ||
                !player.TryGetComponent(out MageShoutPlayback playback) || !playback.TryGetLoudness(out float shoutLoudness))
            {
                return true;
            }

            PlayerVoiceChat? voice = player.voiceChat;
            // An active no-talk override leaves the original animation in charge.
            if (voice != null && voice.overrideNoTalkAnimationTimer > 0f)
            {
                return true;
            }

            // Use the stronger local signal so the shared shout stays visible.
            if (voice != null)
            {
                shoutLoudness = Mathf.Max(shoutLoudness, voice.clipLoudness);
            }

            // Loudness above .005 maps linearly onto 0 to -rotationMaxAngle and saturates at .25
            // because Lerp clamps its factor; for example, a loudness of .1 gives a factor of .4,
            // which is 40% of the maximum angle.
            float angle = shoutLoudness > .005f
                ? Mathf.Lerp(0f, -__instance.rotationMaxAngle, shoutLoudness * 4f)
                : 0f;
            Transform target = __instance.objectToRotate.transform;
            target.localRotation = Quaternion.Slerp(
                target.localRotation,
                Quaternion.Euler(angle, 0f, 0f),
                100f * Time.deltaTime);
            // Returning false skips the original Update so it can't overwrite this rotation.
            return false;
        }
    }
}
