// Stand-in for Unity Visual Scripting: the AddComponent extension it gives every component.
using System;
using UnityEngine;

namespace Unity.VisualScripting
{
    public static class ComponentHolderProtocol
    {
        public static T AddComponent<T>(this UnityEngine.Object uo) where T : Component
        {
            if (uo is GameObject go) return go.AddComponent<T>();
            if (uo is Component component) return component.gameObject.AddComponent<T>();
            throw new NotSupportedException("Cannot add a component to " + uo);
        }
    }
}
