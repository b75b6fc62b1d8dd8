/*
 * Describes the three drawer tiers as static instances, gathered in All in the order of their
 * Number, 1 to 3. Each pairs a display name and config section with a source prefab, a stack
 * capacity, a crafting station, cost strings, health and a WearNTear material.
 */
namespace ItemDrawers
{
    /// <summary>One tier of drawers: its material, capacity, station and costs.</summary>
    internal sealed class TierDef
    {
        internal int Number;
        internal string Key;
        internal string Name;
        internal string Section;
        internal string SourcePrefab;
        /// <summary>
        /// Capacity in stacks: 24, 64 and 160 across the three tiers.
        /// </summary>
        internal int Stacks;
        internal string Station;
        /// <summary>
        /// Three cost strings per tier; each is a comma-separated list of name:amount pairs, such
        /// as FineWood:10,Iron:2.
        /// </summary>
        internal string[] Requirements;
        internal float Health;
        internal WearNTear.MaterialType Material;
        /// <summary>
        /// Set only on the Iron tier, as Marble is only on the Black Marble tier; both stay false
        /// elsewhere.
        /// </summary>
        internal bool IronFittings;
        internal bool Marble;

        internal static readonly TierDef Wood = new TierDef
        {
            Number = 1,
            Key = "wood",
            Name = "Wooden Drawer",
            Section = "3 - Wooden Drawers",
            SourcePrefab = "piece_chest_wood",
            Stacks = 24,
            Station = "piece_workbench",
            Requirements = new[] { "Wood:10", "Wood:12", "Wood:16" },
            Health = 400f,
            Material = WearNTear.MaterialType.Wood
        };

        internal static readonly TierDef Iron = new TierDef
        {
            Number = 2,
            Key = "iron",
            Name = "Iron-bound Drawer",
            Section = "4 - Iron-bound Drawers",
            SourcePrefab = "piece_chest",
            Stacks = 64,
            Station = "forge",
            Requirements = new[] { "FineWood:10,Iron:2", "FineWood:12,Iron:3", "FineWood:14,Iron:4" },
            Health = 1000f,
            Material = WearNTear.MaterialType.Wood,
            IronFittings = true
        };

        internal static readonly TierDef BlackMarble = new TierDef
        {
            Number = 3,
            Key = "marble",
            Name = "Black Marble Drawer",
            Section = "5 - Black Marble Drawers",
            SourcePrefab = "piece_chest_blackmetal",
            Stacks = 160,
            Station = "blackforge",
            Requirements = new[] { "BlackMarble:10,YggdrasilWood:6,Copper:2", "BlackMarble:12,YggdrasilWood:6,Copper:3", "BlackMarble:14,YggdrasilWood:8,Copper:4" },
            Health = 1500f,
            Material = WearNTear.MaterialType.Stone,
            Marble = true
        };

        /// <summary>
        /// A tier that is declared but not listed here is left out of All.
        /// </summary>
        internal static readonly TierDef[] All = { Wood, Iron, BlackMarble };
    }
}
