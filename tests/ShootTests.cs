/*
 * Tests how shoots regrow after a cut, how a new shoot's visual grows, what hover text it shows
 * and how its grow space is checked. Each test gets a freshly loaded example world from WorldTest.
 * It then shapes the ground, water level, biome or neighbours, places or destroys objects through
 * DemoWorld, runs simulated time and inspects the resulting small shoots or plant status.
 */
using System;
using UnityEngine;
using Xunit;
using YggShootGrowth.Example;

namespace YggShootGrowth.Tests
{
    public class ShootTests : WorldTest
    {
        /// <summary>
        /// Where every try is rejected, the shoot regrows right at the cut spot.
        /// </summary>
        [Theory]
        [InlineData("water", true)]
        [InlineData("meadows", true)]
        [InlineData("blocker", true)]
        [InlineData("rock", true)]
        [InlineData("rock, rocks allowed", false)]
        [InlineData("open ground", false)]
        public void ShootRegrowsOnlyWhereRegrowthTrackerAllowsElseAtTheCutSpot(string ground, bool atCutSpot)
        {
            // Rock cases raise the stump one unit so it sits on the box's top rather than the
            // ground, and the last assertion checks that the shoot keeps this height.
            float height = ground.StartsWith("rock") ? Ground + 1f : Ground;
            // Only the water case puts the water level above the stump; every other case uses 30.
            ZoneSystem.instance.m_waterLevel = ground == "water" ? Ground + 1f : 30f;
            UnityEngine.Object.FindObjectsOfType<Heightmap>()[0].m_biome = ground == "meadows" ? Heightmap.Biome.Meadows : Heightmap.Biome.Mistlands;
            Plugin.GrowOnRocksAndRoots.Value = ground.EndsWith("allowed");
            // The blocker case uses a piece_nonsolid box and the rock cases a static_solid one, 12
            // by 12 around the origin so the cut spot is covered.
            if (ground != "open ground" && ground != "water" && ground != "meadows")
            {
                AddBox(ground == "blocker" ? "piece_nonsolid" : "static_solid", new Vector3(0f, Ground, 0f), new Vector3(12f, 2f, 12f));
            }
            var stump = DemoWorld.Place("ShootStump", 0f, 0f);
            stump.transform.position = new Vector3(0f, height, 0f);
            // Destroying the placed stump is the cut that starts regrowth.
            ZNetScene.instance.Destroy(stump);
            // Thirty simulated seconds passes the 20-second stump delay written to the config by
            // WorldTest.
            DemoWorld.RunFrames(30f);
            var position = Assert.Single(SmallShoots()).transform.position;
            // A shoot counts as at the cut spot only when x and z are both exactly zero.
            Assert.Equal(atCutSpot, position.x == 0f && position.z == 0f);
            Assert.Equal(height, position.y);
        }

        [Fact]
        public void FreshlyRegrownShootScalesUpACopyOfItsVisual()
        {
            DemoWorld.Cut("ShootStump", 0f, 0f);
            // One-second frames run until a shoot appears, since its appearance depends on the
            // regrowth delay.
            while (SmallShoots().Length == 0)
            {
                Time.RunFrame(1f);
            }
            var shoot = SmallShoots()[0].transform;
            Time.RunFrame(0.1f);
            Time.RunFrame(0.1f);
            // Two tenths of a second after appearing, the original beech is hidden and a clone is
            // partway through its growth.
            Assert.False(shoot.Find("beech").gameObject.activeSelf);
            var copy = shoot.Find("beech(Clone)");
            Assert.InRange(copy.localScale.y, 0.1f, 0.9f);
            // After a further 0.3 seconds the original is shown again; the copy is destroyed,
            // which a Unity object's boolean conversion reports as false.
            DemoWorld.RunFrames(0.3f, 0.1f);
            Assert.True(shoot.Find("beech").gameObject.activeSelf);
            Assert.False(copy);
        }

        [Fact]
        public void ShootStampedMoreThanThreeSecondsAgoDoesNotAnimate()
        {
            var shoot = DemoWorld.Place("YggaShoot_small1", 0f, 0f);
            // The regrowth stamp is network time as ticks, set four seconds back, past the window
            // in which the visual is animated.
            shoot.GetComponent<ZNetView>().GetZDO().Set(GrowingYggShoot.RegrownAtKey, ZNet.instance.GetTime().AddSeconds(-4).Ticks);
            Time.RunFrame(0.1f);
            Assert.True(shoot.transform.Find("beech").gameObject.activeSelf);
            Assert.False(shoot.transform.Find("beech(Clone)"));
        }

        [Fact]
        public void RegrownShootShowsItsPlantsHoverTextAndOthersKeepTheirOwn()
        {
            var shoot = DemoWorld.Place("YggaShoot_small1", 0f, 0f);
            Time.RunFrame(1f);
            Assert.Equal(shoot.GetComponent<Plant>().GetHoverText(), shoot.GetComponent<HoverText>().GetHoverText());
            // A HoverText with no Plant beside it keeps returning its own m_text.
            var sign = new GameObject("sign").AddComponent<HoverText>();
            sign.m_text = "Sign";
            Assert.Equal("Sign", sign.GetHoverText());
        }

        [Theory]
        [InlineData("nothing", Plant.Status.Healthy)]
        [InlineData("rock", Plant.Status.NoSpace)]
        [InlineData("rock, rocks allowed", Plant.Status.Healthy)]
        [InlineData("box", Plant.Status.NoSpace)]
        [InlineData("healthy plant", Plant.Status.NoSpace)]
        [InlineData("unhealthy plant", Plant.Status.Healthy)]
        public void RegrownShootGetsItsOwnGrowSpaceCheck(string neighbour, Plant.Status expected)
        {
            Plugin.GrowOnRocksAndRoots.Value = neighbour.EndsWith("allowed");
            if (neighbour.StartsWith("rock"))
            {
                // The 4 by 2 box centred half a unit below ground has its top at Ground + 0.5,
                // where the shoot is placed in the rock cases.
                AddBox("static_solid", new Vector3(0f, Ground - 0.5f, 0f), new Vector3(4f, 2f, 4f));
            }
            else if (neighbour == "box")
            {
                AddBox("Default", new Vector3(0.6f, Ground, 0f), new Vector3(0.2f, 1f, 0.2f));
            }
            else if (neighbour.EndsWith("plant"))
            {
                // The neighbour sits 0.6 units away, and the second box at 0.9 lies inside a 0.3
                // grow radius but outside 0.05. The expected statuses say that only a healthy
                // neighbour leaves the shoot no space.
                var plant = AddBox("Default", new Vector3(0.6f, Ground, 0f), new Vector3(0.2f, 1f, 0.2f)).AddComponent<Plant>();
                plant.m_growRadius = neighbour == "healthy plant" ? 0.05f : 0.3f;
                AddBox("Default", new Vector3(0.9f, Ground, 0f), new Vector3(0.2f, 1f, 0.2f));
            }
            var shoot = DemoWorld.Place("YggaShoot_small1", 0f, 0f).GetComponent<Plant>();
            shoot.transform.position = new Vector3(0f, neighbour.StartsWith("rock") ? Ground + 0.5f : Ground, 0f);
            // Two seconds gives the plant time to run its space check.
            DemoWorld.RunFrames(2f);
            Assert.Equal(expected, shoot.GetStatus());
        }

        [Fact]
        public void PlantWithoutGrowingYggShootGetsTheGamesCheck()
        {
            // Even with rocks allowed, a Plant without GrowingYggShoot on solid ground still gets
            // NoSpace.
            AddBox("static_solid", new Vector3(0f, Ground - 0.5f, 0f), new Vector3(4f, 2f, 4f));
            Plugin.GrowOnRocksAndRoots.Value = true;
            var plant = new GameObject("plant").AddComponent<Plant>();
            plant.transform.position = new Vector3(0f, Ground + 0.5f, 0f);
            DemoWorld.RunFrames(2f);
            Assert.Equal(Plant.Status.NoSpace, plant.GetStatus());
        }
    }
}
