/*
 * Keeps every enabled GambledValuable in one shared static set, added on enable and removed on
 * disable. Each item's outcome comes from its die face: zero means unused, and otherwise
 * GamblerDice.IsPositive decides win or loss.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SynoRio.Roles
{
    internal sealed class GambledValuable : MonoBehaviour
    {
        private static readonly HashSet<GambledValuable> activeItems = new();

        internal static System.Collections.Generic.IReadOnlyCollection<GambledValuable> ActiveItems => activeItems;

        internal int Face { get; set; }
        internal RoleGameplayRelay ReservedBy { get; set; }
        /// <summary>
        /// An item counts as reserved exactly while ReservedBy holds a relay; setting it back to
        /// null frees the item.
        /// </summary>
        internal bool Reserved => ReservedBy != null;

        private void OnEnable() => activeItems.Add(this);
        private void OnDisable() => activeItems.Remove(this);

        internal bool Used => Face != 0;
        internal GamblerValueOutcome Outcome => !Used ? GamblerValueOutcome.None : GamblerDice.IsPositive(Face) ? GamblerValueOutcome.Win : GamblerValueOutcome.Loss;
    }
}
