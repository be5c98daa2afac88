using System;

namespace SynoRio.Roles.Patches;

/// <summary>
/// One enemy's sightings of one player with a visibility multiplier. Each vision pass adds the
/// multiplier instead of 1 to the count; the fraction carries over to later passes, so 1.5 adds
/// 1, 2, 1, 2 and so on.
/// </summary>
internal sealed class VisionProgress
{
    private int role;
    private long pass = -1;
    private double carry;

    /// <summary>
    /// vanillaCount is the count the game would store, one above the current one. A second call
    /// in the same pass leaves the count as it is, and a change of role drops the carried
    /// fraction.
    /// </summary>
    internal int Advance(int vanillaCount, double multiplier, long pass, int roleId)
    {
        if (roleId != role)
        {
            role = roleId;
            this.pass = -1;
            carry = 0;
        }
        int current = vanillaCount - 1;
        if (pass == this.pass) return current;
        this.pass = pass;
        carry += multiplier;
        double whole = Math.Floor(carry);
        carry -= whole;
        return current + (int)whole;
    }
}
