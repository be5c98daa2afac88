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

// A marker shown on the map for its object: an entity under the map's overlay.
public partial class MapCustom
{
    public Sprite sprite;
    public Color color;
    public bool autoAdd = true;
    public MapCustomEntity mapCustomEntity;

    private void Start()
    {
        if (autoAdd)
        {
            Add();
        }
    }

    public void Add()
    {
        if (mapCustomEntity != null || Map.Instance == null || Map.Instance.OverLayerParent == null)
        {
            return;
        }
        GameObject entity = new GameObject("Map Custom Entity");
        entity.transform.SetParent(Map.Instance.OverLayerParent, false);
        mapCustomEntity = entity.AddComponent<MapCustomEntity>();
        mapCustomEntity.mapCustom = this;
        mapCustomEntity.spriteRenderer = entity.AddComponent<SpriteRenderer>();
    }
}

public partial class MapCustomEntity
{
    public MapCustom mapCustom;
    public SpriteRenderer spriteRenderer;
}

// The map tool is out, and the map open, while the map key is held.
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
        Active = SemiFunc.InputHold(InputKey.Map);
        if (Map.Instance != null)
        {
            Map.Instance.Active = Active;
        }
    }
}
