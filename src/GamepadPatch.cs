/*
 * While LedgerPanel.SearchFocused is set, the patched ZInput button and key queries read false, so
 * typed text does not also drive game controls. Escape is still let through in key queries. When
 * the flag is clear, both prefixes let the game's methods run normally.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ItemDrawers
{
    [HarmonyPatch]
    internal static class ZInput_Buttons_Patch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZInput), "GetButtonDown", new[] { typeof(string) });
            yield return AccessTools.Method(typeof(ZInput), "GetButtonUp", new[] { typeof(string) });
            yield return AccessTools.Method(typeof(ZInput), "GetButton", new[] { typeof(string) });
        }

        private static bool Prefix(ref bool __result)
        {
            if (!LedgerPanel.SearchFocused) return true;
            // Setting __result and returning false skips the original, so callers see the button
            // as not pressed.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class ZInput_Keys_Patch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZInput), "GetKeyDown", new[] { typeof(KeyCode), typeof(bool) });
            yield return AccessTools.Method(typeof(ZInput), "GetKeyUp", new[] { typeof(KeyCode), typeof(bool) });
            yield return AccessTools.Method(typeof(ZInput), "GetKey", new[] { typeof(KeyCode), typeof(bool) });
        }

        private static bool Prefix(KeyCode key, ref bool __result)
        {
            // Escape still reaches the game while the search box has focus.
            if (!LedgerPanel.SearchFocused || key == KeyCode.Escape) return true;
            __result = false;
            return false;
        }
    }
}
