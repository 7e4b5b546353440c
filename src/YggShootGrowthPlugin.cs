/*
 * Starts the mod under BepInEx. Awake binds the eight Regrowth settings, then builds the
 * RegrowthTracker that holds the pending regrowths, then applies every Harmony patch in the
 * assembly. After that, each Update frame hands control to the tracker. Other classes reach this
 * plugin and its tracker through the static Instance and Regrowth properties, and both stay null
 * until Awake has run. Settings are read through their Value, so the tests change behaviour by
 * assigning Value directly.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace YggShootGrowth
{
    /// <summary>
    /// The mod's start: binds the config, creates the regrowth tracker and applies the patches.
    /// </summary>
    [BepInPlugin(ModGuid, "YggShootGrowth", "1.0.0")]
    [BepInDependency("com.jotunn.jotunn")]
    public class YggShootGrowthPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the plugin GUID, which names the .cfg file, and as the Harmony id. The tests
        /// add this same string to the server plugin list to stand for the mod running on the
        /// server.
        /// </summary>
        internal const string ModGuid = "velvelor.yggshootgrowth";
        private const string Section = "Regrowth";

        /// <summary>
        /// The grown shoots that a regrown small shoot's Plant grows into.
        /// </summary>
        internal static readonly string[] GrownShootPrefabs = { "YggaShoot1", "YggaShoot2", "YggaShoot3" };

        /// <summary>
        /// Assigned before anything else in Awake, so it is set by the time the tracker is built
        /// and the patches run.
        /// </summary>
        internal static YggShootGrowthPlugin Instance { get; private set; }
        /// <summary>
        /// Null until the plugin has started.
        /// </summary>
        internal static RegrowthTracker Regrowth { get; private set; }

        public ConfigEntry<bool> StumpRegrowth { get; private set; }
        public ConfigEntry<bool> SmallShootRegrowth { get; private set; }
        public ConfigEntry<float> StumpRegrowthDelaySeconds { get; private set; }
        public ConfigEntry<float> SmallShootRegrowthDelaySeconds { get; private set; }
        public ConfigEntry<float> RegrowthSpreadRadius { get; private set; }
        public ConfigEntry<bool> GrowOnRocksAndRoots { get; private set; }
        public ConfigEntry<float> GrowRadius { get; private set; }
        public ConfigEntry<bool> RegrowthSurvivesRestart { get; private set; }

        private void Awake()
        {
            Instance = this;
            StumpRegrowth = Config.Bind(Section, nameof(StumpRegrowth), true,
                "Regrow a small shoot where a shoot stump was destroyed.");
            SmallShootRegrowth = Config.Bind(Section, nameof(SmallShootRegrowth), true,
                "Regrow a small shoot where a small shoot was destroyed.");
            // 600 s is the default. The tests' .cfg file sets the stump delay to 20 s and the
            // small shoot delay to 40 s.
            StumpRegrowthDelaySeconds = Config.Bind(Section, nameof(StumpRegrowthDelaySeconds), 600f,
                "Seconds of network time after a stump is destroyed before it regrows; also applies to entries already queued.");
            SmallShootRegrowthDelaySeconds = Config.Bind(Section, nameof(SmallShootRegrowthDelaySeconds), 600f,
                "Seconds of network time after a small shoot is destroyed before it regrows; also applies to entries already queued.");
            RegrowthSpreadRadius = Config.Bind(Section, nameof(RegrowthSpreadRadius), 4f,
                "Metres around the destroyed spot where the shoot may regrow: half of it for the first tries, then all of it. 0 regrows at the spot.");
            GrowOnRocksAndRoots = Config.Bind(Section, nameof(GrowOnRocksAndRoots), false,
                "Let shoots regrow and grow on static solids such as rocks and roots, not only on terrain.");
            GrowRadius = Config.Bind(Section, nameof(GrowRadius), 0.5f,
                "Metres around a regrown shoot that must be free of colliders beyond its support, to regrow and to grow.");
            RegrowthSurvivesRestart = Config.Bind(Section, nameof(RegrowthSurvivesRestart), true,
                "Save the pending regrowths with the world, so they survive a restart.");
            // The tracker is built only after every entry is bound because it is handed this
            // plugin. The patches are applied last, when Regrowth is no longer null.
            Regrowth = new RegrowthTracker(this, Logger);
            new Harmony(ModGuid).PatchAll(typeof(YggShootGrowthPlugin).Assembly);
        }

        private void Update()
        {
            // Awake runs before the first Update, so Regrowth is always set here.
            Regrowth.Update();
        }
    }
}
