using UnityEngine;

namespace SynoRio.Roles;

// Resolves which player a collider belongs to by walking the ownership chain:
// PlayerAvatar, PlayerPhysPusher, PlayerAvatarCollision/PlayerCollision,
// PlayerTumble, PlayerController, then the attached rigidbody.
internal static class MagnetColliderOwnership
{
    // First-pass ownership: returns the avatar for any collider that belongs to one.
    internal static PlayerAvatar Owner(Collider collider)
    {
        if (collider == null) return null;

        // Order matters: the nearest PlayerAvatar in the parents wins before any linked component
        // is considered.
        PlayerAvatar avatar = collider.GetComponentInParent<PlayerAvatar>();
        if (avatar != null) return avatar;

        PlayerPhysPusher pusher = collider.GetComponentInParent<PlayerPhysPusher>();
        // Each link must point to a player. A component with a null player falls through to the
        // next check.
        if (pusher != null && pusher.Player != null) return pusher.Player;

        PlayerAvatarCollision avatarCollision = collider.GetComponentInParent<PlayerAvatarCollision>();
        if (avatarCollision != null && avatarCollision.PlayerAvatar != null) return avatarCollision.PlayerAvatar;

        PlayerCollision collision = collider.GetComponentInParent<PlayerCollision>();
        if (collision != null && collision.Player != null && collision.Player.playerAvatarScript != null)
            return collision.Player.playerAvatarScript;

        PlayerTumble tumble = collider.GetComponentInParent<PlayerTumble>();
        if (tumble != null && tumble.playerAvatar != null) return tumble.playerAvatar;

        PlayerController controller = collider.GetComponentInParent<PlayerController>();
        if (controller != null && controller.playerAvatarScript != null) return controller.playerAvatarScript;

        // Last resort through the attached rigidbody. Null means no player was found.
        Rigidbody rigidbody = collider.attachedRigidbody;
        if (rigidbody != null)
        {
            avatar = rigidbody.GetComponentInParent<PlayerAvatar>();
            if (avatar == null) avatar = rigidbody.GetComponent<PlayerAvatar>();
            if (avatar != null) return avatar;

            pusher = rigidbody.GetComponentInParent<PlayerPhysPusher>();
            if (pusher != null && pusher.Player != null) return pusher.Player;
        }
        return null;
    }

    // Second-pass: some player colliders (sphere body, controller col, nested tumble/pusher)
    // may not resolve through the first pass for this shooter.
    internal static bool IsShooter(Collider collider, PlayerAvatar shooter)
    {
        if (collider == null || shooter == null) return false;
        // A cheap ownership check comes first. The identity match below runs only when it fails.
        if (Owner(collider) == shooter) return true;
        return BelongsToKnownShooter(collider, shooter);
    }

    // Second-pass identity match: walk the collider's ancestry against the shooter's own
    // component roots instead of trusting GetComponentInParent.
    private static bool BelongsToKnownShooter(Collider collider, PlayerAvatar shooter)
    {
        PlayerPhysPusher pusher = shooter.playerPhysPusher;
        // The collider counts when it is the pusher's collider transform or anything beneath it.
        if (pusher != null && IsUnder(collider.transform, pusher.Collider)) return true;

        PlayerTumble tumble = shooter.tumble;
        // This is a reference match against the shooter's own tumble colliders.
        if (tumble != null && tumble.colliders != null
            && System.Array.IndexOf(tumble.colliders, collider) >= 0)
            return true;

        // PlayerController.instance is a single instance. It matches only when it drives this
        // exact shooter.
        PlayerController controller = PlayerController.instance;
        if (controller != null && controller.playerAvatarScript == shooter
            && controller.col == collider)
            return true;

        return false;
    }

    private static bool IsUnder(Transform node, Transform root)
    {
        if (node == null || root == null) return false;
        // The node itself counts. The walk runs up to the scene root.
        for (Transform t = node; t != null; t = t.parent)
        {
            if (t == root) return true;
        }
        return false;
    }
}
