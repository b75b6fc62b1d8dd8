using HarmonyLib;
using UnityEngine;

namespace ItemDrawers
{
    [HarmonyPatch(typeof(WearNTear), "Remove")]
    internal static class WearNTear_Remove_Patch
    {
        private static void Prefix(WearNTear __instance)
        {
            // Only drawers and ledgers.
            if (__instance.GetComponent<Drawer>() == null && __instance.GetComponent<Ledger>() == null) return;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || nview.IsOwner()) return;

            long owner = nview.GetZDO().GetOwner();
            if (owner == 0 || !ModNetwork.HasMod(owner))
            {
                // Nobody, or a peer without the mod, owns it: take it over before it is removed.
                nview.ClaimOwnership();
            }
        }
    }
}
