/*
 * A component that, on a timer, sweeps every loose item drop and tries to deposit it into drawers
 * near that drop which already hold the same item and data, never into free compartments. Update
 * reads the drop list through reflection and skips the sweep when pickup is off, no drawers exist
 * or there is no local player. TryStore acts only on drops this client owns and can pick up, then
 * destroys a fully stored drop or shrinks and saves a partly stored one.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ItemDrawers;

/// <summary>
/// Loose item drops near a drawer go into it, stacking onto drawers that already hold the item.
/// </summary>
internal sealed class DrawerPickup : MonoBehaviour
{
    private static readonly FieldInfo InstancesField = AccessTools.Field(typeof(ItemDrop), "s_instances");
    private static readonly MethodInfo SaveMethod = AccessTools.Method(typeof(ItemDrop), "Save");
    private static bool _loggedError;
    private float _timer;

    private void Update()
    {
        // The timer starts at zero, so the first frame sweeps at once; after that, sweeps are at
        // least PickupInterval seconds apart.
        _timer -= Time.deltaTime;
        if (_timer > 0f)
        {
            return;
        }
        _timer = ModConfig.PickupInterval.Value;

        if (!ModConfig.PickupEnabled.Value || Drawer.All.Count == 0 || Player.m_localPlayer == null
            || InstancesField?.GetValue(null) is not System.Collections.Generic.List<ItemDrop> instances)
        {
            return;
        }

        // Snapshot first: pickup destroys drops while this would otherwise
        // be iterating the same collection.
        foreach (var drop in instances.ToList())
        {
            try
            {
                TryStore(drop);
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a drop that keeps failing does not flood
                // the log on every sweep.
                if (!_loggedError)
                {
                    _loggedError = true;
                    ItemDrawersPlugin.Log.LogError($"Pickup of '{(drop != null ? drop.name : "?")}' failed: {e}");
                }
            }
        }
    }

    private static void TryStore(ItemDrop drop)
    {
        if (drop == null || drop.IsPiece())
        {
            return;
        }

        var zNetView = drop.GetComponent<ZNetView>();
        if (zNetView == null || !zNetView.IsValid() || !zNetView.IsOwner() || !drop.CanPickup(true))
        {
            return;
        }
        drop.Load();

        var item = drop.m_itemData;
        if (item == null || item.m_stack <= 0 || !ItemInfo.CanStore(item))
        {
            return;
        }

        // With useFree false, items only stack onto compartments already holding this exact item
        // and data.
        int stored = DrawerNetwork.Deposit(
            item.m_dropPrefab.name,
            ItemInfo.DataKey(item),
            item.m_stack,
            drop.transform.position,
            ModConfig.PickupRange.Value,
            useFree: false,
            overflow: Delivery.DropHere);

        if (stored <= 0)
        {
            return;
        }
        if (stored >= item.m_stack)
        {
            zNetView.Destroy();
        }
        else
        {
            // For example, a stack of 20 with 15 stored leaves 5 on the ground; saving keeps the
            // reduced count on the drop.
            item.m_stack -= stored;
            SaveMethod?.Invoke(drop, null);
        }
    }
}
