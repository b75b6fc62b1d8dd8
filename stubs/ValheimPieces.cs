// Stand-in for Valheim's building pieces and scene (Piece, PieceTable, WearNTear, CraftingStation, PrivateArea,
// ZNetScene) and the interfaces the player's hover and use reach.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Pieces carry their cost as Requirement entries, wards register in a static list that CheckAccess
/// scans, and ZNetScene indexes its prefabs by stable name hash when it wakes.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>
        /// Ignores qualityLevel, unlike the game, which adds per-level amounts above level one.
        /// </summary>
        public int GetAmount(int qualityLevel) => m_amount;
    }

    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public CraftingStation m_craftingStation;
    public Sprite m_icon;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
    public bool m_upgrader;
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }

    public Action m_onDestroyed;
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public GameObject[] m_fragmentRoots;
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_supports = true;

    /// <summary>The hammer removes the piece: its destroy callback runs, then the piece goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return;
        // blockDrop is ignored and no resources drop, unlike the game.
        m_onDestroyed?.Invoke();
        nview.Destroy();
    }
}

/// <summary>A ward: inside its radius only players with access may use things.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public bool m_localPlayerPermitted;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !s_allAreas.Any(a => a != null && a.isActiveAndEnabled && !a.m_localPlayerPermitted
            && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) && prefab != null ? prefab : null;
}
