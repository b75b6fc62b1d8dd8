namespace ItemDrawers;

/// <summary>
/// One piece: a tier in a layout. The grid axes multiply into the ordinary catalogue,
/// so nobody writes a button per drawer.
/// </summary>
internal sealed class DrawerKind
{
    internal TierDef Tier;
    internal LayoutDef Layout;

    internal string PrefabName => "velsavik_drawer_" + Tier.Key + "_" + Layout.Suffix;
    internal string Name => Layout.DisplayName(Tier);

    internal static DrawerKind[] All()
    {
        var kinds = new System.Collections.Generic.List<DrawerKind>();
        foreach (var tier in TierDef.All)
        {
            foreach (var layout in LayoutDef.All)
            {
                kinds.Add(new DrawerKind { Tier = tier, Layout = layout });
            }
        }
        return kinds.ToArray();
    }
}
