/*
 * Runs the plugin end to end on a demo world built from the stubs. Each case cuts or places
 * prefabs through DemoWorld, advances network time with RunFrames, then checks which small shoots
 * exist or what the save file holds. Loading a world with its own UID gives a case its own save
 * file. Settings are switched by assigning config Values within a case.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Utils;
using UnityEngine;
using Xunit;
using YggShootGrowth.Example;

namespace YggShootGrowth.Tests
{
    public class RegrowthTests : WorldTest
    {
        [Fact]
        public void PluginStartsWithTheCfgFileAndMakesTheSmallShootAPlant()
        {
            // These values come from the tests' .cfg file rather than the 600 s delays that Awake
            // binds by default.
            Assert.Equal(20f, Plugin.StumpRegrowthDelaySeconds.Value);
            Assert.Equal(40f, Plugin.SmallShootRegrowthDelaySeconds.Value);
            Assert.Equal(4f, Plugin.RegrowthSpreadRadius.Value);
            var prefab = ZNetScene.instance.GetPrefab("YggaShoot_small1");
            Assert.NotNull(prefab.GetComponent<GrowingYggShoot>());
            var plant = prefab.GetComponent<Plant>();
            Assert.Equal(new[] { "YggaShoot1", "YggaShoot2", "YggaShoot3" }, plant.m_grownPrefabs.Select(p => p.name));
            Assert.Equal(Heightmap.Biome.Mistlands, plant.m_biome);
            Assert.Equal(Plugin.GrowRadius.Value, plant.m_growRadius);
            Assert.Equal(prefab.GetComponent<HoverText>().m_text, plant.m_name);
        }

        [Fact]
        public void CutStumpAndSmallShootEachRegrowOnceTheirDelayHasPassed()
        {
            DemoWorld.Cut("ShootStump", 10f, 5f);
            DemoWorld.Cut("YggaShoot_small1", -40f, 12f);
            // The stump delay is 20 s and the small shoot delay is 40 s. At 15 s nothing has
            // regrown, at 25 s only the stump's shoot has, and at 45 s the small shoot's has too.
            DemoWorld.RunFrames(15f);
            Assert.Empty(SmallShoots());
            DemoWorld.RunFrames(10f);
            var stumpShoot = Assert.Single(SmallShoots());
            DemoWorld.RunFrames(20f);
            var smallShoot = Assert.Single(SmallShoots(), s => s != stumpShoot);
            foreach (var (shoot, x, z) in new[] { (stumpShoot, 10f, 5f), (smallShoot, -40f, 12f) })
            {
                var position = shoot.transform.position;
                Assert.True(Utils.DistanceXZ(position, new Vector3(x, 0f, z)) <= 4f);
                Assert.Equal(Ground, position.y);
                Assert.NotEqual(0L, shoot.GetComponent<ZNetView>().GetZDO().GetLong(GrowingYggShoot.RegrownAtKey));
            }
        }

        [Fact]
        public void SecondCutAtTheSameSpotIsQueuedOnce()
        {
            DemoWorld.Cut("ShootStump", 0f, 0f);
            // The cuts are 0.5 m apart, and the single saved line shows that the second cut joins
            // the first entry instead of adding its own.
            DemoWorld.Cut("ShootStump", 0.5f, 0f);
            ZNet.instance.SaveWorld();
            Assert.Single(File.ReadAllLines(SaveFile(ZNet.instance.GetWorldUID())));
        }

        [Theory]
        [InlineData("ShootStump")]
        [InlineData("YggaShoot_small1")]
        public void KindTurnedOffIsNotQueued(string prefab)
        {
            var kind = prefab == "ShootStump" ? Plugin.StumpRegrowth : Plugin.SmallShootRegrowth;
            kind.Value = false;
            DemoWorld.Cut(prefab, 0f, 0f);
            // The kind is switched back on before any frame runs, so the switch must be read at
            // the moment of the cut.
            kind.Value = true;
            DemoWorld.RunFrames(50f);
            Assert.Empty(SmallShoots());
        }

        [Fact]
        public void GrownShootAtTheSpotUsesUpTheEntry()
        {
            DemoWorld.Cut("ShootStump", 0f, 0f);
            var grown = DemoWorld.Place("YggaShoot1", 0.5f, 0f);
            DemoWorld.RunFrames(30f);
            // The grown shoot stands 0.5 m from the cut. Even after it is removed, no small shoot
            // appears, so its presence used up the entry rather than postponing it.
            ZNetScene.instance.Destroy(grown);
            DemoWorld.RunFrames(30f);
            Assert.Empty(SmallShoots());
        }

        [Fact]
        public void ClientWithoutTheModOnTheServerQueuesOnlyItsOwnZDOs()
        {
            LoadWorld(100, isServer: false);
            var own = DemoWorld.Place("ShootStump", 10f, 0f);
            var other = DemoWorld.Place("ShootStump", -10f, 0f);
            other.GetComponent<ZNetView>().GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);
            ZNetScene.instance.Destroy(own);
            ZNetScene.instance.Destroy(other);
            DemoWorld.RunFrames(30f);
            // The regrown shoot lands within 4 m of x = 10, so x is above 5. A shoot from the
            // stump at x = -10 would be below -6, so only this session's own ZDO was queued.
            Assert.True(Assert.Single(SmallShoots()).transform.position.x > 5f);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NothingIsQueuedWithTheModOnTheServerOrWithNoWorld(bool modOnServer)
        {
            // When true, this is a client whose server lists the mod's id. When false, this is a
            // host whose world name is then cleared.
            LoadWorld(200, isServer: !modOnServer);
            ModCompatibility.ServerPlugins.Add("velvelor.yggshootgrowth");
            ZNet.instance.m_worldName = modOnServer ? ZNet.instance.m_worldName : null;
            DemoWorld.RunFrames(1f);
            DemoWorld.Cut("ShootStump", 0f, 0f);
            DemoWorld.RunFrames(30f);
            Assert.Empty(SmallShoots());
        }

        [Fact]
        public void HostSavesItsQueueWithTheWorldAndLoadsItAgain()
        {
            LoadWorld(300);
            DemoWorld.Cut("ShootStump", 0f, 0f);
            ZNet.instance.SaveWorld();
            // Loading world 301 in between means the entry for world 300 has to come back from its
            // saved file.
            LoadWorld(301);
            LoadWorld(300);
            DemoWorld.RunFrames(30f);
            Assert.Single(SmallShoots());
        }

        [Fact]
        public void NothingIsSavedWithPersistenceOff()
        {
            Plugin.RegrowthSurvivesRestart.Value = false;
            LoadWorld(400);
            DemoWorld.Cut("ShootStump", 0f, 0f);
            ZNet.instance.SaveWorld();
            Assert.False(File.Exists(SaveFile(400)));
        }

        [Fact]
        public void LineThatFailsToParseKeepsTheEntriesBeforeIt()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SaveFile(500)));
            var ticks = ZNet.instance.GetTime().Ticks;
            // The middle line has a non-numeric first field. Only the shoot from the line before
            // it, at x = 10, is expected, so the line after is dropped. Both valid lines carry the
            // current net time as their tick value.
            File.WriteAllLines(SaveFile(500), new[] { $"10;40;0;{ticks};0", "x;40;0;0;0", $"-10;40;0;{ticks};0" });
            LoadWorld(500);
            DemoWorld.RunFrames(30f);
            Assert.True(Assert.Single(SmallShoots()).transform.position.x > 5f);
        }

        private static string SaveFile(long worldUid) =>
            Path.Combine(Paths.ConfigPath, "YggShootGrowth", $"{DemoWorld.WorldName}_{worldUid}.regrowth");
    }
}
