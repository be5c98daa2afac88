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
        haulGoal = _value;
    }
}

public partial class ValuableDirector
{
    public static ValuableDirector instance;

    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();
    // How many cosmetic world objects a level lets the team extract.
    public int cosmeticWorldObjectLevelLoops = 1;

    private void Awake()
    {
        instance = this;
    }

    public int CosmeticWorldObjectLevelLoopsClampedGet()
    {
        return Mathf.Max(1, cosmeticWorldObjectLevelLoops);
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
        physGrabObject = GetComponent<PhysGrabObject>();
        if (RoundDirector.instance != null)
        {
            RoundDirector.instance.cosmeticWorldObjects.Add(this);
        }
    }

    // Counts the object as extracted while the level's cosmetic limit allows.
    [PunRPC]
    public void ExtractRPC()
    {
        RoundDirector round = RoundDirector.instance;
        if (round == null || ValuableDirector.instance == null || round.cosmeticWorldObjectsExtracted.Contains(this))
        {
            return;
        }
        if (round.cosmeticWorldObjectsExtracted.Count >= ValuableDirector.instance.CosmeticWorldObjectLevelLoopsClampedGet())
        {
            return;
        }
        inExtraction = false;
        round.cosmeticWorldObjectsExtracted.Add(this);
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
