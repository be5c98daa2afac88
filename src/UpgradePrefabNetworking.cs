/*
 * Sets a PhotonView to send a given PhotonTransformView, observed manually and only when its state
 * changes over the unreliable channel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using SynoRio.Roles;
using Photon.Pun;
using UnityEngine;
using ExitGames.Client.Photon;
using MenuLib;
using REPOLib.Objects.Databased;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Slider = UnityEngine.UI.Slider;
namespace SynoRio
{
    // Makes a view observe the given transform explicitly and send it only when it changes.
    internal static class UpgradePrefabNetworking
    {
        internal static void Configure(PhotonView view, PhotonTransformView transform)
        {
            view.ObservedComponents ??= new List<Component>();
            if (!view.ObservedComponents.Contains(transform)) view.ObservedComponents.Add(transform);
            // Manual search keeps Photon from rebuilding the observed list, which would drop the
            // entry added above.
            view.observableSearch = PhotonView.ObservableSearch.Manual;
            view.Synchronization = ViewSynchronization.UnreliableOnChange;
        }
    }

}
