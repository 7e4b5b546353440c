using HarmonyLib;
using UnityEngine;

namespace YggShootGrowth.Patches
{
    /// <summary>
    /// Show the plant's hover text, with its growth, on regrown shoots.
    /// </summary>
    [HarmonyPatch(typeof(HoverText), nameof(HoverText.GetHoverText))]
    internal static class HoverTextGetHoverTextPatch
    {
        /// <summary>
        /// Only regrown shoots that carry a Plant get the plant's text. Every other hover text
        /// keeps the game's result.
        /// </summary>
        private static void Postfix(HoverText __instance, ref string __result)
        {
            if (__instance.GetComponent<GrowingYggShoot>()
                && __instance.TryGetComponent<Plant>(out var plant))
            {
                __result = plant.GetHoverText();
            }
        }
    }
}
