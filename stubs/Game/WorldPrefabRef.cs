// Stand-in for the game's prefab reference: a prefab and the resource path it is spawned from.
using UnityEngine;

public partial class PrefabRef
{
    public string ResourcePath { get; set; }
    public GameObject Prefab { get; set; }

    public bool IsValid()
    {
        return Prefab != null;
    }
}
