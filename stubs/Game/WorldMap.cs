// Stand-in for the game's map: the map itself, custom map markers and the map tool.
using UnityEngine;

public partial class Map
{
    public static Map Instance;

    public bool Active;
    public Transform OverLayerParent;

    private void Awake()
    {
        Instance = this;
    }
}

public partial class MapCustom
{
    public Sprite sprite;
    public Color color;
    public bool autoAdd = true;
    public MapCustomEntity mapCustomEntity;

    public void Add()
    {
    }
}

public partial class MapCustomEntity
{
    public SpriteRenderer spriteRenderer;
}

public partial class MapToolController
{
    public static MapToolController instance;

    public bool Active;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
    }
}
