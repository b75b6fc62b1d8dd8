// Stand-in for Valheim's player and game (Character, Humanoid, Player, Game, MessageHud, Chat, Localization,
// ZInput, ZoneSystem): the player's inventory, messages printed to the console, the requirement checks and
// spending the game does, and the keys and buttons the player holds.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Stands in for the player and game: messages go to the console after Localize swaps $tokens,
/// requirement checks count inventory items by shared name, and ZInput reports what HeldButtons or
/// Unity's Input holds.
/// </summary>
public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Character : MonoBehaviour
{
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        Console.WriteLine($"[Message:{type}] {Localization.instance?.Localize(msg) ?? msg}{(amount > 0 ? " x" + amount : string.Empty)}");
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;

    public CraftingStation m_currentStation;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>A recipe's items are all in the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Piece.Requirement[] resources, bool discover, int qualityLevel)
    {
        foreach (Piece.Requirement res in resources)
        {
            if (res.m_resItem != null && m_inventory.CountItems(res.m_resItem.m_itemData.m_shared.m_name) < res.GetAmount(qualityLevel)) return false;
        }
        return true;
    }

    /// <summary>A piece's cost is in the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode) => HaveRequirementItems(piece.m_resources, false, 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement res in requirements)
        {
            if (res.m_resItem == null) continue;
            int amount = res.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(res.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Console.WriteLine("[Info   :Game] World started.");
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    private void Awake() => instance = this;

    public void AddString(string text) => Console.WriteLine("[Chat] " + text);
}

public class Localization
{
    public static Localization instance;

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Replaces every known $token.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$[A-Za-z0-9_]+", m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}

public static class ZInput
{
    /// <summary>The game buttons the player holds (the host's part).</summary>
    public static readonly HashSet<string> HeldButtons = new HashSet<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => HeldButtons.Contains(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => HeldButtons.Contains(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
}

public enum GlobalKeys { NoPortals, TeleportAll }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}
