namespace ItemDrawers;

/// <summary>
/// The compartment grid of a drawer: a single compartment, two rows of one, or two by two.
/// </summary>
internal sealed class LayoutDef
{
    internal int Index;
    internal int Rows;
    internal int Columns;

    /// <summary>Internal name fragment.</summary>
    internal string Suffix;

    internal int Slots => Rows * Columns;

    internal string DisplayName(TierDef tier)
    {
        return Slots == 1 ? tier.Name : $"{tier.Name} ({Slots} compartments)";
    }

    internal static readonly LayoutDef Single = new LayoutDef { Index = 0, Rows = 1, Columns = 1, Suffix = "x1" };
    internal static readonly LayoutDef Double = new LayoutDef { Index = 1, Rows = 2, Columns = 1, Suffix = "x2" };
    internal static readonly LayoutDef Quad = new LayoutDef { Index = 2, Rows = 2, Columns = 2, Suffix = "x4" };

    internal static readonly LayoutDef[] All = { Single, Double, Quad };
}
