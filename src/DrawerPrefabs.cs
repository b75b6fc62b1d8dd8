using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ItemDrawers.Visuals;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ItemDrawers;

/// <summary>
/// Creates the drawer and ledger prefabs and inserts them into the hammer's build menu.
/// </summary>
internal static class DrawerPrefabs
{
    /// <summary>The ledger's prefab name. Fixed: placed pieces are saved by prefab name, not by their displayed name.</summary>
    internal const string LedgerPrefabName = "velsavik_drawer_ledger";
    /// <summary>The vanilla chest used when a tier's own source chest is unusable.</summary>
    private const string FallbackSource = "piece_chest_wood";
    /// <summary>
    /// Read by reflection because the field is private. It is null when the field cannot be found,
    /// and RegisterInScene then logs an error for each prefab.
    /// </summary>
    private static readonly FieldInfo NamedPrefabsField = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly List<(DrawerKind Kind, GameObject Prefab)> Drawers = new();
    private static GameObject _ledger;
    /// <summary>Inactive parent of the prefabs, so the clones never run as live objects.</summary>
    private static GameObject _holder;
    private static ZNetScene _scene;

    /// <summary>
    /// Rebuilds everything from scratch, so it can run once per scene. The previous drawers, ledger
    /// and holder are dropped first, so repeated calls never accumulate prefabs.
    /// </summary>
    internal static void Build(ZNetScene scene)
    {
        _scene = scene;
        Drawers.Clear();
        _ledger = null;
        ModelKit.ReleaseCreated();
        // The old holder takes the previous clones with it, since they are its children.
        if (_holder != null) Object.Destroy(_holder);
        _holder = new GameObject("ItemDrawers_Holder");
        // Made inactive before any clone is parented under it. A clone instantiated into an
        // inactive hierarchy never becomes active, so its Awake and Update do not run.
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);

        foreach (var kind in DrawerKind.All())
        {
            // Each kind is wrapped on its own, so one failing kind does not stop the rest from
            // being built.
            try
            {
                var prefab = BuildDrawer(scene, kind);
                if (prefab != null)
                {
                    RegisterInScene(scene, prefab);
                    Drawers.Add((kind, prefab));
                }
            }
            catch (Exception e)
            {
                ItemDrawersPlugin.Log.LogError($"Building the {kind.Name} failed: {e}");
            }
        }

        try
        {
            _ledger = BuildLedger(scene);
            if (_ledger != null) RegisterInScene(scene, _ledger);
        }
        catch (Exception e)
        {
            ItemDrawersPlugin.Log.LogError($"Building the Drawer Ledger failed: {e}");
        }

        ItemDrawersPlugin.Log.LogInfo($"{Drawers.Count} drawers and {(_ledger != null ? "the" : "no")} ledger created.");
        // Has no effect while ObjectDB has no items yet, so it must also run again once ObjectDB
        // is ready.
        TryFinalize();
    }

    /// <summary>The chest a clone copies.</summary>
    private static GameObject Source(ZNetScene scene, string name)
    {
        var source = scene.GetPrefab(name);
        // A missing source, or one without Piece or WearNTear, falls back to the wood chest. If
        // that is also unusable, the result is null.
        if (source == null || source.GetComponent<Piece>() == null || source.GetComponent<WearNTear>() == null)
            source = scene.GetPrefab(FallbackSource);
        return (source != null && source.GetComponent<Piece>() != null && source.GetComponent<WearNTear>() != null) ? source : null;
    }

    /// <summary>
    /// Copy of the source with everything that made it a chest removed: extra components, child objects and
    /// colliders. The network view, piece and wear components are kept so build preview, health and the
    /// hammer behave like any vanilla building; the caller adds its own model and colliders.
    /// </summary>
    private static GameObject StrippedClone(GameObject source, string name, float health, WearNTear.MaterialType material, out Transform model)
    {
        var prefab = Object.Instantiate(source, _holder.transform, worldPositionStays: false);
        prefab.name = name;
        var root = prefab.transform;

        // Only the components a building piece needs stay.
        foreach (var mb in prefab.GetComponents<MonoBehaviour>())
        {
            // DestroyImmediate is used because the clone is configured in the same frame. With
            // Destroy, the removed parts would linger until the end of the frame.
            if (mb is not ZNetView && mb is not Piece && mb is not WearNTear)
                Object.DestroyImmediate(mb);
        }

        // Iterates backwards because DestroyImmediate removes the child at once and shifts the
        // later indices.
        for (int i = root.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(root.GetChild(i).gameObject);
        foreach (var collider in prefab.GetComponents<Collider>())
            Object.DestroyImmediate(collider);

        var wnt = prefab.GetComponent<WearNTear>();
        // These referenced the chest's visuals, which were destroyed together with the child
        // objects.
        wnt.m_new = null; wnt.m_worn = null; wnt.m_broken = null;
        wnt.m_wet = null; wnt.m_snow = null; wnt.m_snowWorn = null; wnt.m_snowBroken = null;
        wnt.m_fragmentRoots = null;
        wnt.m_nonSolidRenderers?.Clear();
        wnt.m_health = health;
        wnt.m_materialType = material;
        var piece = prefab.GetComponent<Piece>();
        // m_comfort 0 keeps the room's comfort unchanged.
        piece.m_enabled = true;
        piece.m_category = Piece.PieceCategory.Furniture;
        piece.m_comfort = 0;
        piece.m_comfortGroup = Piece.ComfortGroup.None;
        // Shares the prefab's layer, so the hover ray and collisions treat the model like the
        // piece itself.
        model = new GameObject("model") { layer = prefab.layer }.transform;
        model.SetParent(root, false);
        return prefab;
    }

    private static GameObject BuildDrawer(ZNetScene scene, DrawerKind kind)
    {
        var source = Source(scene, kind.Tier.SourcePrefab);
        if (source == null)
        {
            ItemDrawersPlugin.Log.LogError($"No vanilla chest to build the {kind.Name} from.");
            return null;
        }

        var prefab = StrippedClone(source, kind.PrefabName, kind.Tier.Health, kind.Tier.Material, out var model);

        // Drawers carry what is built on top of them.
        prefab.GetComponent<WearNTear>().m_supports = true;

        float scale = ModConfig.DrawerSize.Value;
        // Only the model is scaled; the root stays at scale 1. Colliders placed under the model
        // therefore scale with DrawerSize, while snap points on the root need the scale passed in.
        model.localScale = Vector3.one * scale;

        var cells = DrawerModel.Build(scene, model, kind.Tier, kind.Layout);

        // Body collider over the whole drawer.
        ModelKit.AddBoxCollider(model, new Vector3(0f, 0.5f, -0.01f), new Vector3(1f, 1f, 0.46f), Quaternion.identity);

        // One thin grab target per compartment at the front, so the hover ray picks the compartment directly.
        for (int i = 0; i < cells.Count; i++)
        {
            var grab = new GameObject($"compartment{i}") { layer = prefab.layer };
            grab.transform.SetParent(model, false);
            // The body's front face is at -0.01 + 0.46/2 = 0.22. At z 0.235 with depth 0.03, the
            // grab box spans 0.22 to 0.25, sitting directly on that face.
            grab.transform.localPosition = new Vector3(cells[i].Center.x, cells[i].Center.y, 0.235f);
            grab.AddComponent<BoxCollider>().size = new Vector3(cells[i].Size.x, cells[i].Size.y, 0.03f);
            // The index matches the position in m_faces, so slot i and face i describe the same
            // compartment.
            grab.AddComponent<DrawerSlot>().m_slot = i;
        }

        AddSnapPoints(prefab.transform, scale);

        var piece = prefab.GetComponent<Piece>();
        piece.m_name = kind.Name;
        piece.m_description = kind.Layout.Slots == 1
            ? "Holds a great many of one item. Its front shows what is inside and how much."
            : string.Format("{0} compartments, each holding a great many of one item.", kind.Layout.Slots);

        var drawer = prefab.AddComponent<Drawer>();
        drawer.m_tier = kind.Tier.Number;
        drawer.m_layout = kind.Layout.Index;
        drawer.m_faces = cells.Select(c => c.Face).ToArray();
        drawer.m_cellSize = cells[0].Size;
        drawer.m_scale = scale;
        return prefab;
    }

    private static GameObject BuildLedger(ZNetScene scene)
    {
        var source = Source(scene, FallbackSource);
        if (source == null) return null;

        var prefab = StrippedClone(source, LedgerPrefabName, health: 400f, WearNTear.MaterialType.Wood, out var model);

        LedgerModel.Build(scene, model);
        ModelKit.AddBoxCollider(model, LedgerModel.ColliderCenter, LedgerModel.ColliderSize, Quaternion.identity);

        var piece = prefab.GetComponent<Piece>();
        piece.m_name = "Drawer Ledger";
        piece.m_description = "The book of everything kept in the drawers around it: browse it, search it, take from it, and put things away from one place.";
        prefab.AddComponent<Ledger>();
        return prefab;
    }

    /// <summary>Snap points at the drawer's corners: a second drawer lands by the first at its own size, not the vanilla chest's.</summary>
    private static void AddSnapPoints(Transform root, float scale)
    {
        // This gives 8 points: 2 heights × 2 sides × 2 depths. At scale 2, x is ±1, z is ±0.5 and
        // y is 0 or 2.
        float halfWidth = 0.5f * scale;
        float halfHeight = 0.25f * scale;
        foreach (float height in new[] { 0f, 1f * scale })
        foreach (float side in new[] { -halfWidth, halfWidth })
        foreach (float depth in new[] { -halfHeight, halfHeight })
        {
            // The tag is what marks the object as a snap point for building.
            var snap = new GameObject("_snappoint") { layer = root.gameObject.layer, tag = "snappoint" };
            snap.transform.SetParent(root, false);
            snap.transform.localPosition = new Vector3(side, height, depth);
        }
    }

    // ---------------------------------------------------------------
    // Everything that depends on ObjectDB
    // ---------------------------------------------------------------
    // Safe to call repeatedly: the piece table is purged of ours first, so nothing is listed twice.

    internal static void TryFinalize()
    {
        if (Drawers.Count == 0 && _ledger == null) return;
        var odb = ObjectDB.instance;
        // An empty item list means ObjectDB is not loaded yet, so a later call has to do the work.
        if (odb == null || odb.m_items.Count == 0) return;

        var table = odb.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
        if (table == null) return;

        var ours = new HashSet<string>(Drawers.Select(d => d.Prefab.name)) { LedgerPrefabName };
        // Removes our earlier inserts and any null entries, so a repeated call re-inserts each
        // piece once.
        table.m_pieces.RemoveAll(p => p == null || ours.Contains(p.name));

        var category = BuildCategory.Get();
        foreach (var prefab in Drawers.Select(d => d.Prefab).Concat(new[] { _ledger }).Where(p => p != null))
            prefab.GetComponent<Piece>().m_category = category;

        // Directly after the last of the vanilla chests, or at the end when none is listed.
        int index = new[] { "piece_chest_blackmetal", "piece_chest", FallbackSource }
            .Select(name => table.m_pieces.FindIndex(p => p.name == name))
            .DefaultIfEmpty(-1)
            .Max();
        index = index >= 0 ? index + 1 : table.m_pieces.Count;

        if (_ledger != null)
        {
            _ledger.GetComponent<Piece>().m_resources = ParseRequirements(
                odb, ModConfig.LedgerRequirements.Value, "Wood:10,LeatherScraps:4,Resin:4", "Drawer Ledger");
            _ledger.GetComponent<Piece>().m_craftingStation = FindStation(ModConfig.LedgerStation.Value, "Drawer Ledger");
            // The post-increment keeps the insertion order: the ledger first, then the drawers in
            // build order.
            table.m_pieces.Insert(index++, _ledger);
        }
        // Every layout gets its cost and station; only the single-compartment drawers of enabled tiers go into the menu.
        foreach (var (kind, prefab) in Drawers)
        {
            var tier = ModConfig.Tier(kind.Tier);
            var piece = prefab.GetComponent<Piece>();

            bool single = kind.Layout == LayoutDef.Single;
            string defaults = kind.Tier.Requirements[kind.Layout.Index];
            // Only single-compartment drawers take their cost from the tier's config. Other
            // layouts always use the tier's default table entry.
            piece.m_resources = ParseRequirements(odb, single ? tier.Requirements.Value : defaults, defaults, kind.Name);
            piece.m_craftingStation = FindStation(tier.Station.Value, kind.Name);
            if (single && tier.Enabled.Value)
                table.m_pieces.Insert(index++, prefab);
        }
    }

    /// <summary>
    /// Applies the DrawerSize setting to the built prefabs and to every drawer already placed.
    /// </summary>
    internal static void ApplySize()
    {
        float scale = ModConfig.DrawerSize.Value;
        foreach (var (_, prefab) in Drawers)
            if (prefab != null) Drawer.Resize(prefab, scale);

        // Iterates a copy of the live set of placed drawers while resizing them.
        foreach (var drawer in Drawer.All.Where(d => d != null).ToList())
            Drawer.Resize(drawer.gameObject, scale);
    }

    /// <summary>Renders build-menu icons for all drawers and the ledger.</summary>
    internal static void RenderIcons()
    {
        foreach (var prefab in Drawers.Select(d => d.Prefab).Concat(new[] { _ledger }).Where(p => p != null))
        {
            var icon = IconRenderer.Render(prefab);
            if (icon != null) prefab.GetComponent<Piece>().m_icon = icon;
        }
    }

    /// <summary>
    /// Resolves a crafting station by prefab name; absent or empty means no station is required.
    /// Unknown names fall back to "no station" so the piece stays buildable.
    /// </summary>
    private static CraftingStation FindStation(string name, string what)
    {
        name = (name ?? string.Empty).Trim();
        if (name.Length == 0) return null;
        // Before Build has run, _scene is null, so any named station is reported as not found.
        var station = _scene != null ? _scene.GetPrefab(name)?.GetComponent<CraftingStation>() : null;
        if (station == null)
            ItemDrawersPlugin.Log.LogWarning($"{what}: crafting station '{name}' not found, none required.");
        return station;
    }

    private static Piece.Requirement[] ParseRequirements(ObjectDB odb, string raw, string fallback, string what)
    {
        var list = Parse(odb, raw, what);
        // Comparing with the fallback avoids parsing the same string twice and warning twice.
        if (list.Count == 0 && raw != fallback)
        {
            ItemDrawersPlugin.Log.LogWarning($"{what}: no valid requirements, using the default cost.");
            list = Parse(odb, fallback, what);
        }
        if (list.Count == 0)
            list.Add(new Piece.Requirement { m_resItem = odb.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10, m_recover = true });
        return list.ToArray();
    }

    private static List<Piece.Requirement> Parse(ObjectDB odb, string raw, string what)
    {
        var list = new List<Piece.Requirement>();
        // With empty entries removed, "Wood:10,,Resin:4" and a trailing comma both parse cleanly.
        foreach (var entry in (raw ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var split = entry.Trim().Split(':');
            // "Wood:10" is accepted. "Wood", "Wood:0", "Wood:-2" and "A:1:2" are all rejected.
            if (split.Length != 2 || !int.TryParse(split[1].Trim(), out int amount) || amount <= 0)
            {
                ItemDrawersPlugin.Log.LogWarning($"{what}: invalid requirement '{entry}'. Expected format Prefab:Amount.");
                continue;
            }
            var item = odb.GetItemPrefab(split[0].Trim())?.GetComponent<ItemDrop>();
            if (item == null)
            {
                ItemDrawersPlugin.Log.LogWarning($"{what}: item '{split[0].Trim()}' not found in ObjectDB, skipped.");
                continue;
            }
            list.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
        }
        return list;
    }

    private static void RegisterInScene(ZNetScene scene, GameObject prefab)
    {
        // Replaces any stale entry of the same name, then registers the prefab for lookup by name hash.
        scene.m_prefabs.RemoveAll(p => p == null || (p != prefab && p.name == prefab.name));
        if (!scene.m_prefabs.Contains(prefab))
            scene.m_prefabs.Add(prefab);
        if (NamedPrefabsField?.GetValue(scene) is Dictionary<int, GameObject> named)
            named[prefab.name.GetStableHashCode()] = prefab;
        else
            ItemDrawersPlugin.Log.LogError($"Cannot access ZNetScene.m_namedPrefabs: '{prefab.name}' will not be buildable.");
    }
}
