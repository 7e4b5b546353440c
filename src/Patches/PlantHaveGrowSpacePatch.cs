using HarmonyLib;
using UnityEngine;

namespace YggShootGrowth.Patches
{
    /// <summary>
    /// Space check for regrown shoots: the shoot's own colliders are ignored, and so is the
    /// support below it when growing on rocks and roots is allowed. Any other collider blocks,
    /// except plants that are not healthy.
    /// </summary>
    [HarmonyPatch(typeof(Plant), "HaveGrowSpace")]
    internal static class PlantHaveGrowSpacePatch
    {
        private static int s_spaceMask;
        private static readonly Collider[] s_colliders = new Collider[30];

        /// <summary>
        /// Only regrown shoots take this path; every other plant runs the game's check. Returning
        /// false skips the original method and uses __result.
        /// </summary>
        private static bool Prefix(Plant __instance, ref bool __result)
        {
            if (!__instance.GetComponent<GrowingYggShoot>())
            {
                return true;
            }
            if (s_spaceMask == 0)
            {
                // The layer mask is resolved once, on the first regrown shoot checked.
                s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            }
            var origin = __instance.transform;
            Collider support = null;
            // With no support found, support stays null, so no collider is skipped as ground.
            if (YggShootGrowthPlugin.Instance.GrowOnRocksAndRoots.Value
                && ShootSurface.TryFindSupportBelow(origin.position, out var supportHit))
            {
                support = supportHit.collider;
            }
            // At most 30 colliders are considered; further ones are ignored.
            int hitCount = Physics.OverlapSphereNonAlloc(origin.position, __instance.m_growRadius, s_colliders, s_spaceMask);
            for (int i = 0; i < hitCount; i++)
            {
                var collider = s_colliders[i];
                if (collider.transform.IsChildOf(origin) || ShootSurface.IsPartOfSupport(collider, support))
                {
                    continue;
                }
                var plant = collider.GetComponent<Plant>();
                // A collider without a Plant always blocks. Another plant blocks only while
                // Healthy, so wilted or unhealthy neighbours leave room.
                bool isBlocking = !plant || plant != __instance && plant.GetStatus() == Plant.Status.Healthy;
                if (isBlocking)
                {
                    __result = false;
                    return false;
                }
            }
            __result = true;
            return false;
        }
    }
}
