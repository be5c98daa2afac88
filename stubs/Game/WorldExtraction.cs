// Stand-in for the game's extraction points, cosmetic world objects and the valuable director.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class ExtractionPoint
{
    public State currentState;
    public int haulGoal;
    public GameObject roomVolume;
    private bool tubeHit;

    private void HaulGoalSet(int _value)
    {
    }
}

public partial class ValuableDirector
{
    public static ValuableDirector instance;

    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();

    private void Awake()
    {
        instance = this;
    }

    public int CosmeticWorldObjectLevelLoopsClampedGet()
    {
        return 0;
    }

    public partial class CosmeticWorldObjectSetup
    {
        public PrefabRef prefab;
        public SemiFunc.Rarity rarity;
    }
}

public partial class CosmeticWorldObject
{
    public PhysGrabObject physGrabObject;
    public SemiFunc.Rarity rarity;
    public bool inExtraction;

    private void Start()
    {
    }

    [PunRPC]
    public void ExtractRPC()
    {
    }
}

public partial class CosmeticWorldObjectUI
{
    public static CosmeticWorldObjectUI instance;

    public GameObject elementPrefab;

    private void Awake()
    {
        instance = this;
    }
}

public partial class CosmeticWorldObjectUIElement
{
    public Color colorCommon;
    public Color colorUncommon;
    public Color colorRare;
    public Color colorUltraRare;
}
