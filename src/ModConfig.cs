/*
 * Binds every BepInEx setting of the mod into static ConfigEntry fields that the rest of the mod
 * reads directly, so Bind must run before any of them, Tier or IsBlacklisted is used; until then
 * they are null. It binds the general, crafting, ledger, front and pickup sections, then one
 * section per entry of TierDef.All, stored by tier number. Changes to the front's entries raise
 * the FrontVersion counter, which callers can compare against a stored value to notice that
 * something changed. A change of DrawerSize calls DrawerPrefabs.ApplySize at once. IsLocalOnly
 * picks out, by section and key, the entries exempt from sharing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ItemDrawers
{
    /// <summary>
    /// Every setting of the mod. The tiers of drawers are generated from TierDef.All: each
    /// tier gets its own section of settings.
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>
        /// The fields below are filled only by Bind; reading one earlier gives null.
        /// </summary>
        internal static ConfigEntry<KeyCode> TakeOneKey;
        internal static ConfigEntry<string> Blacklist,
            HammerTab;
        internal static ConfigEntry<float> DrawerSize;

        internal static ConfigEntry<bool> CraftFromDrawers;
        internal static ConfigEntry<float> CraftRange;
        internal static ConfigEntry<StockDisplay> ShowStock;
        internal static ConfigEntry<float> LedgerRange;
        internal static ConfigEntry<bool> StoreAllSkipsHotbar;
        internal static ConfigEntry<string> LedgerRequirements;
        internal static ConfigEntry<string> LedgerStation;

        internal static ConfigEntry<float> FrontDistance,
            PictureSize,
            PictureY,
            PictureBrightness,
            LabelY,
            LabelWidth,
            LabelHeight,
            LabelOpacity,
            NumberSize,
            BarY,
            BarHeight;

        internal static ConfigEntry<bool> ShowBar;
        internal static ConfigEntry<bool> PickupEnabled;
        internal static ConfigEntry<float> PickupRange;
        internal static ConfigEntry<float> PickupInterval;

        /// <summary>Goes up each time one of the settings of the drawer's front changes.</summary>
        internal static int FrontVersion { get; private set; }

        /// <summary>
        /// Indexed by tier number minus one and filled in Bind; Tier reads it.
        /// </summary>
        private static TierConfig[] _tiers;
        /// <summary>
        /// Parsed form of Blacklist.Value, rebuilt lazily by IsBlacklisted.
        /// </summary>
        private static HashSet<string> _blacklist = new HashSet<string>();
        /// <summary>
        /// The raw string _blacklist was last built from; it starts null, so the first call always
        /// parses, even when the setting is empty.
        /// </summary>
        private static string _blacklistSource;

        internal static ConfigFile File { get; private set; }

        internal static TierConfig Tier(TierDef tier)
        {
            // Tier numbers are treated as 1-based: Number 1 reads index 0. A Number of 0 or above
            // the count of tiers throws, and so does any call before Bind.
            return _tiers[tier.Number - 1];
        }

        // Settings each client may keep its own value of: the drawer's front, the keys, the
        // hammer tab, the stock display and the pickup interval.
        internal static bool IsLocalOnly(ConfigDefinition definition)
        {
            // Sections and keys are compared exactly and case-sensitively, so they must match the
            // strings passed to cfg.Bind; renaming one there without changing it here makes that
            // setting no longer count as local.
            if (definition.Section == "6 - Drawer Front") return true;
            if (definition.Section == "0 - General" && (definition.Key == "TakeOneKey" || definition.Key == "HammerTab")) return true;
            if (definition.Section == "1 - Crafting" && definition.Key == "ShowStock") return true;
            // Only Interval is local in the pickup section; Enabled and Range there are not.
            return definition.Section == "7 - Pickup" && definition.Key == "Interval";
        }

        internal static bool IsBlacklisted(string prefabName)
        {
            // The null check keeps both the comparison and Split below away from null.
            string current = Blacklist.Value ?? string.Empty;
            // The string is parsed again only when it differs from the one parsed last. Edits made
            // while the game runs therefore take effect on the next lookup, with no SettingChanged
            // handler.
            if (_blacklistSource != current)
            {
                _blacklistSource = current;
                // Example: " Coins, ,thunderstone" splits into " Coins", " " and "thunderstone".
                // Trimming turns the middle part into "", which the length filter drops, leaving
                // Coins and thunderstone. Because of the ignore-case comparer, a lookup of
                // "Thunderstone" also matches.
                _blacklist = new HashSet<string>(current.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            }
            return _blacklist.Contains(prefabName);
        }

        /// <summary>
        /// Binds the settings of the drawer's front; each change of one of them moves
        /// FrontVersion.
        /// </summary>
        private static void BindFront(ConfigFile cfg)
        {
            // Appended to the Distance description only.
            const string tip = " If some of them disappear into the drawer from far away, raise it. Above 2.7 they stick out of the frame.";
            // The AcceptableValueRange on each entry makes BepInEx clamp out-of-range values, here
            // to between 0.3 and 15 centimeters.
            FrontDistance = Rebuilds(cfg.Bind("6 - Drawer Front", "Distance", 8f, new ConfigDescription("How far the picture, the number and the bar stand out from the wood, in centimeters." + tip, new AcceptableValueRange<float>(0.3f, 15f))));
            PictureSize = Rebuilds(cfg.Bind("6 - Drawer Front", "PictureSize", 0.58f, new ConfigDescription("Size of the item's picture, as a fraction of the compartment.", new AcceptableValueRange<float>(0.15f, 1f))));
            // Offsets are fractions of the compartment measured from its centre, so the ±0.45
            // bounds keep the picture's centre inside the compartment.
            PictureY = Rebuilds(cfg.Bind("6 - Drawer Front", "PictureY", 0.13f, new ConfigDescription("Height of the picture's centre: 0 = middle of the compartment, 0.5 = top edge, -0.5 = bottom edge.", new AcceptableValueRange<float>(-0.45f, 0.45f))));
            PictureBrightness = Rebuilds(cfg.Bind("6 - Drawer Front", "PictureBrightness", 1f, new ConfigDescription("Brightness of the item's icon on the drawer: 1 = as in the inventory, lower = darker (if it glows too much in the dark).", new AcceptableValueRange<float>(0.2f, 1f))));
            LabelY = Rebuilds(cfg.Bind("6 - Drawer Front", "LabelY", -0.235f, new ConfigDescription("Height of the dark label with the number: 0 = middle, 0.5 = top edge, -0.5 = bottom edge.", new AcceptableValueRange<float>(-0.45f, 0.45f))));
            LabelWidth = Rebuilds(cfg.Bind("6 - Drawer Front", "LabelWidth", 0.62f, new ConfigDescription("Width of the label (and of the bar), as a fraction of the compartment.", new AcceptableValueRange<float>(0.15f, 1f))));
            LabelHeight = Rebuilds(cfg.Bind("6 - Drawer Front", "LabelHeight", 0.16f, new ConfigDescription("Height of the label, as a fraction of the compartment. The number grows with it.", new AcceptableValueRange<float>(0.05f, 0.5f))));
            LabelOpacity = Rebuilds(cfg.Bind("6 - Drawer Front", "LabelOpacity", 0.88f, new ConfigDescription("How dark the label behind the number is: 0 = no label, only the outlined number; 1 = solid.", new AcceptableValueRange<float>(0f, 1f))));
            NumberSize = Rebuilds(cfg.Bind("6 - Drawer Front", "NumberSize", 0.90f, new ConfigDescription("Height of the number, as a fraction of the label's height.", new AcceptableValueRange<float>(0.3f, 1.5f))));
            // Even the bool is wrapped in Rebuilds, so turning the bar on or off raises
            // FrontVersion.
            ShowBar = Rebuilds(cfg.Bind("6 - Drawer Front", "ShowBar", true, "Show the bar of how full the compartment is."));
            BarY = Rebuilds(cfg.Bind("6 - Drawer Front", "BarY", -0.333f, new ConfigDescription("Height of the bar: 0 = middle, 0.5 = top edge, -0.5 = bottom edge.", new AcceptableValueRange<float>(-0.48f, 0.48f))));
            BarHeight = Rebuilds(cfg.Bind("6 - Drawer Front", "BarHeight", 0.053f, new ConfigDescription("Thickness of the bar, as a fraction of the compartment.", new AcceptableValueRange<float>(0.005f, 0.15f))));
        }

        /// <summary>Counts every change of the entry in FrontVersion.</summary>
        private static ConfigEntry<T> Rebuilds<T>(ConfigEntry<T> entry)
        {
            // The counter only tells that something on the front changed, not which entry. It
            // rises by one for each change event of each wrapped entry.
            entry.SettingChanged += (sender, args) => FrontVersion++;
            return entry;
        }

        internal static void Bind(ConfigFile cfg)
        {
            // Exposes the ConfigFile passed in to other code.
            File = cfg;

            DrawerSize = cfg.Bind("0 - General", "DrawerSize", 0.5f, new ConfigDescription("Width and height of a drawer, in meters (it is half as deep). 0.5 = four of them side by side fill a 2 m wall, 1 = two. Also resizes the drawers already built, at once.", new AcceptableValueRange<float>(0.3f, 1f)));
            // This handler is what makes the resize of already built drawers happen at once.
            DrawerSize.SettingChanged += (sender, args) => DrawerPrefabs.ApplySize();
            // No change handler is attached here; the description says a new value applies on the
            // next game start.
            HammerTab = cfg.Bind("0 - General", "HammerTab", "Drawers", "Name of the hammer tab that holds the drawers and the ledger. Needs Jotunn (most modded games have it); without it, or with this left empty, they go in the Furniture tab. Applied on the next game start.");
            TakeOneKey = cfg.Bind("0 - General", "TakeOneKey", KeyCode.LeftControl, "Hold this key while pressing Use on a drawer to take a single item instead of a whole stack.");
            // Read through IsBlacklisted, which parses this string.
            Blacklist = cfg.Bind("0 - General", "Blacklist", string.Empty, "Items that can never go into a drawer, as prefab names separated by commas (e.g. Coins,Thunderstone). Drawers only take stackable items anyway: weapons, armor and tools stay out.");
            CraftFromDrawers = cfg.Bind("1 - Crafting", "CraftFromDrawers", true, "Workbenches, forges, cauldrons and the hammer also use the materials stored in the drawers near you, after the ones in your inventory. Drawers inside a ward you have no access to are left alone.");
            CraftRange = cfg.Bind("1 - Crafting", "Range", 25f, new ConfigDescription("Drawers within this many meters of you count for crafting and building.", new AcceptableValueRange<float>(2f, 100f)));
            // The Split, Total and Off choices come from the StockDisplay enum.
            ShowStock = cfg.Bind("1 - Crafting", "ShowStock", StockDisplay.Split, "What the cost of a recipe or a building piece shows next to the amount it needs. Split = needed/in inventory+in drawers (e.g. 2/3+10), Total = needed/in inventory and drawers together (2/13), Off = only the amount needed, as in the vanilla game.");
            LedgerRange = cfg.Bind("2 - Ledger", "Range", 40f, new ConfigDescription("The Drawer Ledger lists and fills every drawer within this many meters of it.", new AcceptableValueRange<float>(5f, 100f)));
            StoreAllSkipsHotbar = cfg.Bind("2 - Ledger", "StoreAllSkipsHotbar", true, "The ledger's Store all button leaves the first row of your inventory (the hotbar) alone.");
            // The default matches the Prefab:Amount format the description asks for.
            LedgerRequirements = cfg.Bind("2 - Ledger", "Requirements", "Wood:10,LeatherScraps:4,Resin:4", "Cost of the Drawer Ledger, as Prefab:Amount separated by commas.");
            LedgerStation = cfg.Bind("2 - Ledger", "CraftingStation", "piece_workbench", "Crafting station that must be nearby to build the Drawer Ledger. Empty = none.");

            // Binds the front's entries and hooks each of them to FrontVersion.
            BindFront(cfg);

            PickupEnabled = cfg.Bind("7 - Pickup", "Enabled", true, "Items lying on the ground near a drawer go into it by themselves, if one of its compartments is already set to that item and has room: empty your bag on the storeroom floor and everything files itself away. A drawer never takes an item none of its compartments was set to.");
            PickupRange = cfg.Bind("7 - Pickup", "Range", 5f, new ConfigDescription("How far from a drawer, in meters, items on the ground are pulled in.", new AcceptableValueRange<float>(1f, 50f)));
            PickupInterval = cfg.Bind("7 - Pickup", "Interval", 1f, new ConfigDescription("Seconds between two looks at the ground.", new AcceptableValueRange<float>(0.25f, 10f)));

            // Sized to TierDef.All, with each tier stored at Number - 1. Numbers must therefore
            // run from 1 to the count of tiers without repeats: a larger number throws here, and a
            // repeated one leaves a slot null for Tier to return.
            _tiers = new TierConfig[TierDef.All.Length];
            foreach (TierDef tier in TierDef.All)
            {
                // Each tier has its own section, so repeating the keys Enabled, Stacks,
                // CraftingStation and Requirements in each one does not clash, since BepInEx keys
                // an entry by section and key.
                string section = tier.Section;
                TierConfig c = new TierConfig
                {
                    Enabled = cfg.Bind(section, "Enabled", true, "The " + tier.Name + "s can be built with the hammer."),
                    Stacks = cfg.Bind(section, "Stacks", tier.Stacks, new ConfigDescription("How many full stacks one drawer holds. All players should use the same value.", new AcceptableValueRange<int>(1, 10000))),
                    Station = cfg.Bind(section, "CraftingStation", tier.Station, "Crafting station that must be nearby to build them (piece_workbench, forge, blackforge...). Empty = none."),
                    Requirements = cfg.Bind(section, "Requirements", tier.Requirements[LayoutDef.Single.Index], "Cost of the " + tier.Name + ", as Prefab:Amount separated by commas.")
                };
                _tiers[tier.Number - 1] = c;
            }
        }
    }

    /// <summary>
    /// Holds the four settings of one tier. Bind makes one per TierDef, and ModConfig.Tier returns
    /// it.
    /// </summary>
    internal sealed class TierConfig
    {
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<int> Stacks;
        internal ConfigEntry<string> Station;
        internal ConfigEntry<string> Requirements;
    }
}
