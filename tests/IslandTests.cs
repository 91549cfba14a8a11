/*
 * Drives the plugin through the shared World harness with scripted command strings, and checks two
 * things: how island scenes are loaded, kept and released as players travel, and that creatures a
 * player drives skip their own movement. Each test seeds a world, either with World.Fresh or with
 * a save written directly. It then issues join, move, travel, spawn and wait commands and asserts
 * on scene counts, positions, inbox messages and creature state. Both tests share the plugin
 * collection, so xUnit runs them one after another against the same static game state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using FishVsHunters.match;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace FishVsHunters.Tests
{
    [Collection("plugin")]
    public class IslandTests
    {
        /// <summary>
        /// Counts loaded scenes whose build index is the island number plus one, so island 0 maps
        /// to build index 1; a result of 1 means the island's scene is loaded, 0 that it was
        /// released.
        /// </summary>
        private static int Loaded(int island) =>
            Enumerable.Range(0, SceneManager.sceneCount).Count(i => SceneManager.GetSceneAt(i).buildIndex == island + 1);

        [Fact]
        public void Job14_IslandsWithAFishStayLoadedAndEmptyOnesAreReleased()
        {
            World.Fresh("join Bob", "key F6", "wait 0.3", "move Bob 0 1 -85", "wait 0.1");
            var output = World.Run("travel 1", "wait 2");
            Assert.Contains("the boat leaves for island 1", output);
            // Island 0 stays loaded after the hunter travels because the host fish is still there,
            // while island 1 is loaded for the traveller.
            Assert.Equal((1, 1, 1), (Loaded(0), Loaded(1), (int)OnlineIslandManager.CurIsland));
            Assert.Equal(new Vector3(1000f, 1f, -20f), World.Player("Bob").transform.position);
            Assert.Contains(GameSession.Connection("Bob").ReadInbox(), m => m is net.S2C_IslandResidency r && r.Current == 1 && r.Builds == "1,2");
            World.Run("move Bob 1000 1 -105", "travel 0", "wait 2");
            Assert.Equal((1, 1, 0), (Loaded(0), Loaded(1), (int)OnlineIslandManager.CurIsland));
            World.Run("move Bob 0 1 -85", "travel 1", "wait 2");
            Assert.Equal((1, 1, 1), (Loaded(0), Loaded(1), (int)OnlineIslandManager.CurIsland));

            // Moving the host fish onto island 1 leaves island 0 empty; its scene is still loaded
            // after 8 seconds and gone after 4 more, so the release happens between those two
            // times.
            World.Run("move Host 1000 -1 -20", "wait 8");
            Assert.Equal(1, Loaded(0));
            World.Run("wait 4");
            Assert.Equal((0, 1), (Loaded(0), Loaded(1)));

            // A cod spawned out at z 700 must be gone after the wait, while the host body moved to
            // z 450 survives.
            World.Run("move Host 1000 -1 450", "spawn cod 1000 -2 700", "wait 6");
            Assert.NotNull(World.Body("Host"));
            Assert.DoesNotContain(Object.FindObjectsByType<Creature>(), c => c.transform.position.z > 600f);

            // Rehosting the same save must put the fish back within half a unit of the island 0
            // fish spawn.
            var world = SaveManager.CurServerSave.Name;
            World.Run("stop", "host " + world, "wait 0.5");
            Assert.True(Vector3.Distance(RoundDirector.FishSpawn(0), World.Body("Host").transform.position) < 0.5f);
        }

        [Fact]
        public void Job15_DrivenCrabWhaleAndSpiderCrabSkipTheirOwnMovement()
        {
            // Each case restarts hosting from its own save with a skin and the Path value saved
            // for it.
            foreach (var (skin, path) in new[] { ("mind_crab", 2), ("mind_apex", 2), ("primal_leviathan", 1) })
            {
                World.Run("stop");
                // A fresh GUID suffix gives every run a new world name, so no earlier save file is
                // read.
                var world = "drive-" + skin + System.Guid.NewGuid().ToString("N");
                // Writes two level 80 fish of the same skin, 20 units apart, with hp high enough
                // to survive the test, before hosting loads them.
                ProgressStore.Write(ProgressStore.PathFor(Path.Combine(Paths.ConfigPath, "FishVsHunters", "saves"), world, true), new SavedMatch
                {
                    Fish = new List<SavedFish>
                    {
                        new SavedFish { Id = "76561198000000001", Skin = skin, Level = 80, Path = path, Hp = 9999, X = 0f, Y = -10f, Z = 60f },
                        new SavedFish { Id = "76561198000000101", Skin = skin, Level = 80, Path = path, Hp = 9999, X = -20f, Y = -10f, Z = 60f },
                    },
                });
                World.Run("host " + world, "wait 0.5", "join Bob", "wait 0.5");
                var body = World.Body("Host");
                var remote = World.Body("Bob");
                Assert.Equal(skin, World.Runtime("Host").SkinId);
                World.Run($"spawn {body.SpawnableId} 20 -10 60");
                // The spawned copy has no owner, so it runs its own movement and serves as the
                // control: it must move during the wait while both player-owned bodies stay put.
                var other = Object.FindObjectsByType<Creature>().Single(c => c.SpawnableId == body.SpawnableId && c.Owner == null);
                var (a, b, r) = (body.transform.position, other.transform.position, remote.transform.position);
                World.Run("wait 1");
                Assert.True(Vector3.Distance(a, body.transform.position) < 0.01f, skin);
                Assert.True(Vector3.Distance(r, remote.transform.position) < 0.01f, skin);
                Assert.True(Vector3.Distance(b, other.transform.position) > 0.5f, skin);
                // Only bodies with active CrabLegs are checked: the legs must report the rig
                // velocity flattened to the horizontal plane, above 1 after a second of W.
                if (body.GetComponentsInChildren<CrabLegs>(false).FirstOrDefault() is { } legs)
                {
                    World.Run("key W 1");
                    var v = body.Rig.linearVelocity;
                    Assert.Equal(new Vector3(v.x, 0f, v.z), legs.LastVelocity);
                    Assert.True(legs.LastVelocity.magnitude > 1f);
                }
            }
        }
    }
}
