using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace YggShootGrowth.Patches
{
    /// <summary>
    /// Make the small shoot that the tracker spawns a growing plant once the scene has registered
    /// its prefabs.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        /// <summary>
        /// The prefab outlives the scene, so a later world load finds it prepared already.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            var prefab = __instance.GetPrefab("YggaShoot_small1");
            if (!prefab || prefab.GetComponent<Plant>())
            {
                return;
            }
            prefab.AddComponent<GrowingYggShoot>();
            var plant = prefab.AddComponent<Plant>();
            plant.m_grownPrefabs = YggShootGrowthPlugin.GrownShootPrefabs
                .Select(name => __instance.GetPrefab(name))
                .Where(grown => grown)
                .ToArray();
            plant.m_growRadius = YggShootGrowthPlugin.Instance.GrowRadius.Value;
            plant.m_biome = Heightmap.Biome.Mistlands;
            plant.m_name = prefab.GetComponent<HoverText>().m_text;
        }
    }
}
