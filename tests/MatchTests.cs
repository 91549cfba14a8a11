/*
 * Exercises the match rules through World harness commands. It covers prey spawning around a fish
 * and its cap, catches kept through a save, and rounds that end on a wiped team or bring the dead
 * back in respawn mode. It also covers dropped and rejoining players, the progress file and its
 * backup, the round HUD text, and stopping the host. Several tests rehost on
 * SaveManager.CurServerSave.Name to read back what was saved. The one test that changes a Config
 * value restores it in finally, since the plugin collection shares that state.
 */
using System.IO;
using System.Linq;
using BepInEx;
using FishVsHunters.match;
using UnityEngine;
using Xunit;

namespace FishVsHunters.Tests
{
    [Collection("plugin")]
    public class MatchTests
    {
        [Fact]
        public void Job10_PreySpawnsAroundTheFishIsClearedAndCatchesAreKept()
        {
            World.Fresh("key F6", "wait 0.3");
            var runtime = World.Runtime("Host");
            var body = World.Body("Host");
            // One prey exists right after becoming a fish, and a second appears within 4 seconds.
            Assert.Single(runtime.AlivePrey);
            World.Run("wait 4");
            Assert.Equal(2, runtime.AlivePrey.Count);
            Assert.All(runtime.AlivePrey, prey => Assert.True(prey is Fish && prey.BossType == BossType.None && prey.MaxHp <= 60));
            var newest = runtime.AlivePrey.Last().transform.position;
            var d = newest - body.transform.position;
            // The newest prey lies within 11 units of the fish horizontally and between 0.7 and
            // 6.3 units below the water surface.
            Assert.True(new Vector2(d.x, d.z).magnitude <= 11f);
            Assert.InRange(WaterManager.GetWaterHeight(newest) - newest.y, 0.7f, 6.3f);

            var old = runtime.AlivePrey[0];
            // Hurting the prey by its full max hp kills it; Unity's overloaded null check is true
            // once the object is destroyed.
            World.Run($"hurt {old.ObjectId} {old.MaxHp}", "wait 0.05");
            Assert.True(old == null);

            var caught = runtime.AlivePrey[0];
            World.Run("hook " + caught.SpawnableId, "wait 0.05");
            Assert.DoesNotContain(caught, runtime.AlivePrey);
            // Moving the catch 5 units above the fish and waiting 4 seconds checks that it is not
            // killed there.
            caught.transform.position = body.transform.position + new Vector3(2f, 5f, 0f);
            World.Run("wait 4");
            Assert.False(caught.IsDead);
            var saved = World.Run("save");
            // The Replace puts the two listed items in one order, so the check passes whichever
            // order the save reports the catch and the rod in.
            Assert.Contains($"saved: 2 items ({caught.SpawnableId}, rod)", saved.Replace("rod, " + caught.SpawnableId, caught.SpawnableId + ", rod"));

            var world = SaveManager.CurServerSave.Name;
            World.Run("stop", "host " + world, "wait 0.3");
            // After rehosting, the catch is picked out by its id and by a height above 3, which
            // excludes other creatures of the same id below that.
            var back = Object.FindObjectsByType<Creature>().Single(c => c.SpawnableId == caught.SpawnableId && c.transform.position.y > 3f);
            Assert.True(PreySpawner.IsCatch(back));
            World.Run("wait 4");
            Assert.False(back.IsDead);
        }

        [Fact]
        public void Job10_AmbientPreyStopsAtTheCap()
        {
            World.Fresh("key F6");
            var interval = Config.PreySpawnInterval.Value;
            // A 0.05 second interval gives about 40 spawn chances in 2 seconds, so the count can
            // only equal PreyMaxAlive if spawning stops at the cap.
            Config.PreySpawnInterval.Value = 0.05f;
            try
            {
                World.Run("wait 2");
                Assert.Equal(Config.PreyMaxAlive.Value, World.Runtime("Host").AlivePrey.Count);
            }
            finally { Config.PreySpawnInterval.Value = interval; }
        }

        [Fact]
        public void Job11_AWipedTeamEndsTheRoundAndEveryoneStartsOver()
        {
            World.Fresh("join Bob", "key F6", "wait 0.3");
            // The debug key and the 30 unit boat shift give the new round something to undo: the
            // fish must return to minnow level 1 and the boat to BoatSpawnPos.
            using (World.DebugTools()) World.Run("key F7", "wait 0.1");
            var boat = BoatManager.Boat.HiddenPhysicsRig.transform;
            boat.position += new Vector3(30f, 0f, 0f);
            // With the only hunter dead, the round ends and the HUD shows a 3 second countdown;
            // respawning is refused meanwhile.
            World.Run("move Bob 5 1 10", "wait 3", "hurt Bob 100", "wait 0.2");
            Assert.Contains("РЫБЫ ПОБЕДИЛИ!", World.Hud());
            Assert.Contains("Новый раунд через 3 сек.", World.Hud());
            Assert.DoesNotContain("respawned", World.Run("respawn Bob", "wait 0.1"));
            Assert.True(World.Player("Bob").Dying.IsDead);

            // Waiting out the 3 seconds starts round 2 with the fish at full hp and the hunter
            // alive again at the player spawn.
            var output = World.Run("wait 3");
            Assert.Contains("New round 2", output);
            Assert.Equal(2, RoundDirector.Round);
            var runtime = World.Runtime("Host");
            Assert.Equal(("minnow", 1), (runtime.SkinId, runtime.Level));
            Assert.Equal(runtime.Body.MaxHp, runtime.Body._hp.Value);
            Assert.False(World.Player("Bob").Dying.IsDead);
            Assert.Equal(SpawnManager.PlayerSpawnPos, World.Player("Bob").transform.position);
            Assert.Equal(SpawnManager.BoatSpawnPos, boat.position);
        }

        [Fact]
        public void Job11_RespawnModeBringsTheDeadBackAfterThreeSeconds()
        {
            // F11 switches off automatic round restarts and writes AutoRestartRounds = false to
            // the config file.
            World.Fresh("join Bob", "key F6", "wait 0.3", "key F11", "wait 0.1");
            Assert.False(RoundDirector.AutoRestart);
            Assert.Contains("AutoRestartRounds = false", File.ReadAllText(Path.Combine(World.ConfigDir, "com.fishvshunters.mod.cfg")));
            Assert.Contains("Без побед", World.Hud());
            using (World.DebugTools()) World.Run("key F7", "wait 0.1");
            var dead = World.Body("Host");
            // Waiting 2.8 and then 3.4 seconds in total brackets the three second respawn: the
            // hunter is still dead before and alive at the player spawn after.
            World.Run($"hurt {dead.ObjectId} 1000", "hurt Bob 100", "move Bob 9 1 9", "wait 2.8");
            Assert.True(World.Player("Bob").Dying.IsDead);
            World.Run("wait 0.6");
            Assert.False(World.Player("Bob").Dying.IsDead);
            Assert.Equal(SpawnManager.PlayerSpawnPos, World.Player("Bob").transform.position);
            // The fish returns as a new body, so the old reference reads as destroyed, yet the
            // level 2 gained before death is kept.
            Assert.True(dead == null);
            Assert.Equal(2, World.Runtime("Host").Level);
            Assert.False(World.Body("Host").IsDead);

            // The pause menu button turns automatic rounds back on.
            World.Run("pause", "wait 0.05", "button Включить победы и новый раунд", "pause");
            Assert.True(RoundDirector.AutoRestart);
        }

        [Fact]
        public void Job11_DroppedFishAreRemovedRestoredOnReturnAndDeadHuntersStayDead()
        {
            // The third client becomes a fish and drops; its fish stays registered after 9
            // seconds, is removed by 10.5, and rejoining restores its level 3.
            World.Fresh("join Bob", "join Cy", "send Cy become", "wait 0.2", "send Cy bite 200 false", "wait 0.1", "drop Cy", "wait 9");
            Assert.Contains(FishRegistry.All, r => r.OwnerConn.ClientId == 2);
            World.Run("wait 1.5");
            Assert.DoesNotContain(FishRegistry.All, r => r.OwnerConn.ClientId == 2);
            World.Run("rejoin Cy", "wait 0.3");
            Assert.Equal(3, World.Runtime("Cy").Level);

            // A hunter who dies, drops and rejoins stays dead, so killing the last fish still ends
            // the round with the hunters' banner.
            World.Run("hurt Bob 100", "wait 0.5", "drop Bob", "wait 0.5", "rejoin Bob", "wait 0.3");
            Assert.True(World.Player("Bob").Dying.IsDead);
            World.Run($"hurt {World.Body("Cy").ObjectId} 1000", "wait 3");
            Assert.Contains("ОХОТНИКИ ПОБЕДИЛИ!", World.Hud());
        }

        [Fact]
        public void Job12_ProgressIsSavedWithABackupAndReadBack()
        {
            World.Fresh("key F6", "wait 0.3");
            var world = SaveManager.CurServerSave.Name;
            var file = ProgressStore.PathFor(Path.Combine(Paths.ConfigPath, "FishVsHunters", "saves"), world, true);
            using (World.DebugTools()) World.Run("key F7", "wait 0.1", "save");
            Assert.True(File.ReadAllText(file).Contains("\"Level\":2"), File.ReadAllText(file));
            // Switching the mode and waiting 5.2 seconds rewrites the file without a save command,
            // and a .bak file must exist beside it.
            World.Run("key F11", "wait 5.2");
            Assert.Contains("\"AutoRestart\":false", File.ReadAllText(file));
            Assert.True(File.Exists(file + ".bak"));

            World.Run("stop", "host " + world, "wait 0.3");
            Assert.Equal(2, World.Runtime("Host").Level);
            Assert.False(RoundDirector.AutoRestart);

            World.Run("stop");
            // With both the file and its backup unreadable, hosting still starts, reports the
            // checkpoint as preserved, and leaves the file unchanged after save and stop.
            File.WriteAllText(file, "{ damaged");
            File.WriteAllText(file + ".bak", "{ damaged");
            var output = World.Run("host " + world, "wait 0.3", "key F6", "wait 0.3", "save", "stop");
            Assert.Contains("Checkpoint preserved; could not load it", output);
            Assert.Equal("{ damaged", File.ReadAllText(file));
        }

        [Fact]
        public void Job13_TheMatchHudShowsRoundModeAndTheDeathNoticeByMode()
        {
            World.Fresh("join Bob", "join Cy", "send Bob become", "wait 0.3");
            var hud = World.Hud();
            // The HUD shows the round number and mode with the F11 hint; the death notice depends
            // on the mode and changes when F11 switches it for an already dead player.
            Assert.Contains("Раунд 1 · Победы и новый раунд\nF11 — переключить режим", hud);
            World.Run("hurt Host 100", "wait 1.1");
            Assert.Contains("Вы погибли. Ожидайте окончания раунда.", World.Hud());
            World.Run("key F11", "wait 0.1");
            Assert.Contains("Вы погибли. Возрождение через несколько секунд.", World.Hud());
            Assert.Contains("Без побед · постоянный респавн", World.Hud());
        }

        [Fact]
        public void Job16_StopFlushesAndResetsAndANewHostStartsClean()
        {
            World.Fresh("join Bob", "key F6", "wait 0.3");
            var world = SaveManager.CurServerSave.Name;
            var file = ProgressStore.PathFor(Path.Combine(Paths.ConfigPath, "FishVsHunters", "saves"), world, true);
            // Boosting the swell before stop checks that stop restores the base wave heights of
            // 0.1 and 0.05.
            fish.OceanSwell.Boost(10f, 60f);
            var output = World.Run("stop");
            Assert.Equal((0.1f, 0.05f), WaterManager.WaveHeights);
            // Stop must finish lobby cleanup even with Steam already shut down, keep the save
            // file, and clear the round, registry and local fish flag so the next host starts
            // clean.
            Assert.Contains("Steam already shut down; finishing local lobby cleanup.", output);
            Assert.Contains("[Game] left the lobby.", output);
            Assert.True(File.Exists(file));
            Assert.False(RoundDirector.Running);
            Assert.Empty(FishRegistry.All);
            Assert.False(MatchController.IsLocalFish);

            World.Run("host", "wait 0.3", "key F6", "wait 0.3");
            Assert.True(MatchController.IsLocalFish);
        }
    }
}
