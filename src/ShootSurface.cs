/*
 * Decides which colliders count as ground for a shoot and finds them by raycasting down. A support
 * is a collider without a rigidbody, on the Default, static_solid or terrain layer, not under a
 * TreeBase or TreeLog, and not part of a shoot-family object. Layer masks are looked up once, on
 * first use. The tracker and the grow-space patch use these helpers to snap spawn points and to
 * let space checks ignore the ground a shoot stands on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace YggShootGrowth
{
    /// <summary>
    /// Classify the ground for shoots. A support is a static solid or terrain collider that
    /// belongs to no tree, log, shoot or stump.
    /// </summary>
    internal static class ShootSurface
    {
        /// <summary>
        /// Rays start this far above the position, so a support slightly above a sunken base is
        /// still found.
        /// </summary>
        private const float SearchMargin = 1f;

        private static int s_solidRayMask;
        private static int s_supportMask;
        /// <summary>
        /// Minus one until EnsureMasks runs; all three values are filled together, keyed on the ray
        /// mask still being zero.
        /// </summary>
        private static int s_terrainLayer = -1;
        private static readonly RaycastHit[] s_rayHits = new RaycastHit[16];

        private static HashSet<int> CreateShootFamilyHashes()
        {
            var hashes = new HashSet<int>
            {
                "YggaShoot_small1".GetStableHashCode(),
                "ShootStump".GetStableHashCode(),
            };
            foreach (var prefabName in YggShootGrowthPlugin.GrownShootPrefabs)
            {
                hashes.Add(prefabName.GetStableHashCode());
            }
            return hashes;
        }

        /// <summary>
        /// Holds the small shoot, the stump and each name in GrownShootPrefabs, hashed as prefab
        /// IDs.
        /// </summary>
        internal static readonly HashSet<int> ShootFamilyHashes = CreateShootFamilyHashes();

        private static void EnsureMasks()
        {
            if (s_solidRayMask == 0)
            {
                s_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                s_supportMask = LayerMask.GetMask("Default", "static_solid", "terrain");
                s_terrainLayer = LayerMask.NameToLayer("terrain");
            }
        }

        internal static bool IsTerrain(Collider collider)
        {
            EnsureMasks();
            return collider.gameObject.layer == s_terrainLayer;
        }

        internal static bool IsSupport(Collider collider)
        {
            EnsureMasks();
            if (collider.attachedRigidbody)
            {
                return false;
            }
            // Converts the layer index to its mask bit, so layer 5 becomes 32.
            int layerBit = 1 << collider.gameObject.layer;
            if ((s_supportMask & layerBit) == 0)
            {
                return false;
            }
            if (collider.GetComponentInParent<TreeBase>() || collider.GetComponentInParent<TreeLog>())
            {
                return false;
            }
            return !IsShootFamily(collider);
        }

        internal static bool IsShootFamily(Collider collider)
        {
            var view = collider.GetComponentInParent<ZNetView>();
            var zdo = view ? view.GetZDO() : null;
            return zdo != null && ShootFamilyHashes.Contains(zdo.GetPrefab());
        }

        internal static bool TryFindTopSupport(ref Vector3 position, bool allowRocksAndRoots, out Collider support)
        {
            EnsureMasks();
            support = null;
            var origin = new Vector3(position.x, position.y + 1000f, position.z);
            // Only the topmost hit counts: if it is a tree, log, shoot, piece or any other
            // non-support, the spot fails instead of looking below it. The ray spans from 1000 m
            // above to 1000 m below.
            if (!Physics.Raycast(origin, Vector3.down, out var hit, 2000f, s_solidRayMask) || !IsSupport(hit.collider))
            {
                return false;
            }
            if (!allowRocksAndRoots && !IsTerrain(hit.collider))
            {
                return false;
            }
            position.y = hit.point.y;
            support = hit.collider;
            return true;
        }

        internal static bool TryFindSupportBelow(Vector3 position, out RaycastHit support)
        {
            EnsureMasks();
            support = default;
            var origin = position + Vector3.up * SearchMargin;
            // RaycastNonAlloc returns at most 16 hits in no set order, so the loop keeps the
            // closest hit that is a support.
            int hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, s_rayHits, 1000f, s_supportMask);
            float nearest = float.MaxValue;
            for (int i = 0; i < hitCount; i++)
            {
                var hit = s_rayHits[i];
                if (hit.distance >= nearest || !IsSupport(hit.collider))
                {
                    continue;
                }
                nearest = hit.distance;
                support = hit;
            }
            return nearest != float.MaxValue;
        }

        internal static bool IsPartOfSupport(Collider collider, Collider support)
        {
            if (!support)
            {
                return false;
            }
            if (collider == support)
            {
                return true;
            }
            // Other colliders count only when they sit under the support's networked object; a
            // support under a LocationProxy object, or with no ZNetView, matches only itself.
            var view = support.GetComponentInParent<ZNetView>();
            if (!view || view.GetComponent<LocationProxy>())
            {
                return false;
            }
            return collider.transform.IsChildOf(view.transform);
        }
    }
}
