/*
 * Tests, in shield-local space with the panel on z = 0, whether the segment from a target behind
 * the panel to an attack origin crosses the panel rectangle.
 */
using System;
using UnityEngine;

namespace SynoRio.Roles;

internal static class TankShieldGeometry
{
    internal static bool Blocks(Vector3 origin, Vector3 target, float width, float height, bool ownShield)
    {
        var approach = origin.z - target.z;
        if (target.z >= 0 || approach <= 0.15f || (origin.z < 0 && !ownShield))
            return false;

        // Fraction of the way from target to origin where z reaches 0; target.z -1 and origin.z 3
        // give 0.25.
        var amount = -target.z / approach;
        var x = target.x + (origin.x - target.x) * amount;
        var y = target.y + (origin.y - target.y) * amount;
        return Math.Abs(x) <= width * 0.5f && Math.Abs(y) <= height * 0.5f;
    }
}
