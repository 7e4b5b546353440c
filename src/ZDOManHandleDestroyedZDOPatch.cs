using HarmonyLib;

namespace YggShootGrowth
{
    /// <summary>
    /// Reports each destroyed ZDO to the regrowth tracker while it can still be looked up.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    internal static class ZDOManHandleDestroyedZDOPatch
    {
        /// <summary>
        /// As a prefix this runs before the ZDO is removed, so GetZDO still finds it. Before the
        /// tracker exists, nothing is reported.
        /// </summary>
        private static void Prefix(ZDOMan __instance, ZDOID uid)
        {
            var zdo = __instance.GetZDO(uid);
            if (zdo != null)
            {
                YggShootGrowthPlugin.Regrowth?.OnZDODestroyed(zdo);
            }
        }
    }
}
