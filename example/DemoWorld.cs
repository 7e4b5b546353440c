using UnityEngine;

namespace YggShootGrowth.Example
{
    /// <summary>
    /// The game's part, played with the stand-ins: starts the plugin and loads a small world of
    /// flat Mistlands ground with the prefabs that the mod uses. The tests use it too.
    /// </summary>
    public static class DemoWorld
    {
        public const string WorldName = "Demo";
        public const float GroundHeight = 40f;

        /// <summary>
        /// Starts the plugin the way the loader does, before any world is loaded.
        /// </summary>
        public static YggShootGrowthPlugin StartPlugin() =>
            new GameObject("BepInEx_Manager").AddComponent<YggShootGrowthPlugin>();

        /// <summary>
        /// Unloads whatever world is loaded, then loads a new one.
        /// </summary>
        public static void Load(long worldUid, bool isServer = true)
        {
            foreach (var transform in Object.FindObjectsOfType<Transform>(true))
            {
                if (!transform.parent && !transform.GetComponent<YggShootGrowthPlugin>())
                {
                    Object.Destroy(transform.gameObject);
                }
            }
            var game = new GameObject("_GameMain");
            game.SetActive(false);
            var net = game.AddComponent<ZNet>();
            net.m_worldName = WorldName;
            net.m_worldUid = worldUid;
            net.m_isServer = isServer;
            game.AddComponent<ZoneSystem>();
            game.AddComponent<ZNetScene>().m_prefabs.AddRange(CreatePrefabs());
            game.SetActive(true);

            var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            terrain.transform.position = new Vector3(0f, GroundHeight, 0f);
            terrain.AddComponent<Collider>().size = new Vector3(1000f, 0f, 1000f);
            terrain.AddComponent<Heightmap>();
        }

        /// <summary>
        /// Prefabs live under an inactive object, as in the game.
        /// </summary>
        private static GameObject[] CreatePrefabs()
        {
            var root = new GameObject("_Prefabs");
            root.SetActive(false);
            var small = CreatePrefab(root, "YggaShoot_small1");
            small.AddComponent<HoverText>().m_text = "Small shoot";
            var beech = new GameObject("beech");
            beech.transform.SetParent(small.transform);
            beech.transform.position = new Vector3(0f, 0.5f, 0f);
            beech.AddComponent<Collider>().size = new Vector3(0.2f, 1f, 0.2f);
            var prefabs = new[] { small, CreatePrefab(root, "ShootStump"), null, null, null };
            for (int i = 1; i <= 3; i++)
            {
                prefabs[i + 1] = CreatePrefab(root, "YggaShoot" + i);
                prefabs[i + 1].AddComponent<TreeBase>();
                prefabs[i + 1].AddComponent<Collider>();
            }
            return prefabs;
        }

        private static GameObject CreatePrefab(GameObject root, string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(root.transform);
            prefab.AddComponent<ZNetView>();
            return prefab;
        }

        /// <summary>
        /// Places a networked object from its prefab on the ground.
        /// </summary>
        public static GameObject Place(string prefabName, float x, float z) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName), new Vector3(x, GroundHeight, z), Quaternion.identity);

        /// <summary>
        /// Places the object and cuts it the game's way, which destroys it with its ZDO.
        /// </summary>
        public static void Cut(string prefabName, float x, float z) => ZNetScene.instance.Destroy(Place(prefabName, x, z));

        /// <summary>
        /// Runs frames of the given step until the seconds have passed.
        /// </summary>
        public static void RunFrames(float seconds, float step = 1f)
        {
            for (var passed = 0f; passed < seconds; passed += step)
            {
                Time.RunFrame(step);
            }
        }
    }
}
