/*
 * Gives every test a shared plugin and a fresh world. The static constructor runs once: it makes a
 * temporary working folder, writes the config with the regrowth delays and starts the plugin. Each
 * test's constructor restores the settings on the shared plugin, clears the server plugin list and
 * loads a new world with a new uid. Tests run one at a time because this state is shared.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Utils;
using UnityEngine;
using Xunit;
using YggShootGrowth.Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YggShootGrowth.Tests
{
    /// <summary>
    /// The plugin is started once, as the loader does, in a folder of its own whose .cfg sets the
    /// delays. Each test then loads a new world of the example.
    /// </summary>
    public abstract class WorldTest
    {
        protected const float Ground = DemoWorld.GroundHeight;
        protected static readonly YggShootGrowthPlugin Plugin;
        /// <summary>
        /// Incremented before every load so that no two tests share a world uid.
        /// </summary>
        private static long s_worldUid;

        static WorldTest()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Directory.CreateDirectory(Paths.ConfigPath);
            // The config must exist before StartPlugin so the plugin reads these delays.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "velvelor.yggshootgrowth.cfg"),
                "[Regrowth]\nStumpRegrowthDelaySeconds = 20\nSmallShootRegrowthDelaySeconds = 40\n");
            Plugin = DemoWorld.StartPlugin();
        }

        protected WorldTest()
        {
            // Tests change these settings on the static plugin, so every test starts from the same
            // values.
            Plugin.StumpRegrowth.Value = Plugin.SmallShootRegrowth.Value = Plugin.RegrowthSurvivesRestart.Value = true;
            Plugin.GrowOnRocksAndRoots.Value = false;
            ModCompatibility.ServerPlugins.Clear();
            LoadWorld(++s_worldUid);
        }

        protected static void LoadWorld(long worldUid, bool isServer = true)
        {
            DemoWorld.Load(worldUid, isServer);
            DemoWorld.RunFrames(1f);
        }

        protected static GameObject[] SmallShoots() =>
            Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject).Where(g => g.name == "YggaShoot_small1(Clone)").ToArray();

        protected static GameObject AddBox(string layer, Vector3 position, Vector3 size)
        {
            // The layer is chosen by name and decides how the box takes part in the placement and
            // space checks.
            var box = new GameObject("box") { layer = LayerMask.NameToLayer(layer) };
            box.transform.position = position;
            box.AddComponent<Collider>().size = size;
            return box;
        }
    }
}
