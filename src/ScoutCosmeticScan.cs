/*
 * Attached to the RoundDirector, it tracks which valuables and cosmetic world objects a scan has
 * revealed. Networked items are tracked by view id and offline items by object reference. Grabbing
 * an item removes it from every reveal set, and its view id is then filtered out of later
 * additions, so the item never shows again while this component lives. GetOrAdd also makes sure a
 * ScoutValuableVisual sits beside it, and MarkGrabbed tells that visual to forget the item.
 */
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SynoRio
{
    internal sealed class ScoutCosmeticScan : MonoBehaviour
    {
        internal readonly HashSet<int> ValuableViews = new HashSet<int>();
        internal readonly HashSet<ValuableObject> OfflineValuables = new HashSet<ValuableObject>();
        readonly HashSet<int> grabbedViews = new HashSet<int>();
        readonly HashSet<PhysGrabObject> grabbedObjects = new HashSet<PhysGrabObject>();
        internal readonly HashSet<int> RevealedViews = new HashSet<int>();
        internal readonly HashSet<CosmeticWorldObject> OfflineReveals = new HashSet<CosmeticWorldObject>();

        internal static ScoutCosmeticScan Current => RoundDirector.instance
            ? RoundDirector.instance.GetComponent<ScoutCosmeticScan>() : null;

        internal static ScoutCosmeticScan GetOrAdd(RoundDirector round)
        {
            var result = round.GetComponent<ScoutCosmeticScan>()
                         ?? round.gameObject.AddComponent<ScoutCosmeticScan>();
            if (round.GetComponent<ScoutValuableVisual>() == null)
                round.gameObject.AddComponent<ScoutValuableVisual>();
            return result;
        }

        internal bool HasReveals => RevealedViews.Count > 0 || OfflineReveals.Count > 0;
        internal void ClearValuableDiscoveries()
        {
            ValuableViews.Clear();
            OfflineValuables.Clear();
        }
        /// <summary>
        /// A cosmetic counts as revealed only while IsAvailable still holds, even if its id is in a
        /// set.
        /// </summary>
        internal bool IsRevealed(CosmeticWorldObject cosmetic)
            => IsAvailable(cosmetic) && (OfflineReveals.Contains(cosmetic) ||
                (cosmetic.TryGetComponent(out PhotonView view) && RevealedViews.Contains(view.ViewID)));
        internal static bool IsAvailable(CosmeticWorldObject cosmetic)
            => cosmetic != null && cosmetic.gameObject.activeInHierarchy &&
               cosmetic.physGrabObject != null && !cosmetic.physGrabObject.dead &&
               cosmetic.physGrabObject.hasNeverBeenGrabbed &&
               Current?.WasGrabbed(cosmetic.physGrabObject) != true;
        internal bool WasGrabbed(PhysGrabObject item)
            => grabbedObjects.Contains(item) || (item.TryGetComponent(out PhotonView view)
                && grabbedViews.Contains(view.ViewID));
        internal void MarkGrabbed(PhysGrabObject item)
        {
            grabbedObjects.Add(item);
            // View ids of 0 or below are not recorded, so the item is tracked by object reference
            // only.
            if (item.TryGetComponent(out PhotonView view) && view.ViewID > 0)
            {
                grabbedViews.Add(view.ViewID);
                ValuableViews.Remove(view.ViewID);
                RevealedViews.Remove(view.ViewID);
            }
            if (item.TryGetComponent(out ValuableObject valuable))
                OfflineValuables.Remove(valuable);
            if (item.TryGetComponent(out CosmeticWorldObject cosmetic))
                OfflineReveals.Remove(cosmetic);
            GetComponent<ScoutValuableVisual>()?.Forget(item);
        }
        /// <summary>
        /// Ids already grabbed are filtered out, so a later scan result can't reveal them again.
        /// </summary>
        internal void AddValuableViews(IEnumerable<int> ids)
            => ValuableViews.UnionWith(ids.Where(id => !grabbedViews.Contains(id)));
        internal void AddCosmeticViews(IEnumerable<int> ids)
            => RevealedViews.UnionWith(ids.Where(id => !grabbedViews.Contains(id)));
    }
}
