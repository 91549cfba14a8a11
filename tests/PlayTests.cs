/*
 * Plays the host as a fish through World harness commands and checks movement and combat. Movement
 * covers swimming along the camera heading and gravity out of water. Combat covers biting hunters
 * and eating prey, dash, sonar, bleed, blood scent, ramming, the tidal wave, armor, regeneration,
 * hunger and the hidden human body. Each test reads positions, velocities, hp and HUD text after
 * timed key presses and waits. Abilities come from debug keys under World.DebugTools or from
 * mutation stacks sent with SendPrivateState.
 */
using System.Linq;
using FishVsHunters.fish;
using FishVsHunters.match;
using UnityEngine;
using Xunit;

namespace FishVsHunters.Tests
{
    [Collection("plugin")]
    public class PlayTests
    {
        [Fact]
        public void Job3_SwimsAlongTheCameraHeadingAndFallsOutOfWater()
        {
            World.Fresh("key F6", "wait 0.3");
            var host = World.Player("Host");
            var body = World.Body("Host");
            // The host's own camera is off while it is a fish; pressing F6 again at the end turns
            // it back on.
            Assert.False(host.Camera.enabled);
            var y = body.transform.position.y;
            // Holding LeftCtrl for a second sinks more than 3 units, and 0.3 seconds of Space
            // rises more than half a unit.
            World.Run("key LeftCtrl 1");
            Assert.True(body.transform.position.y < y - 3f);
            y = body.transform.position.y;
            World.Run("key Space 0.3");
            Assert.True(body.transform.position.y > y + 0.5f);
            var start = body.transform.position;

            World.Run("key W 2");
            // Two seconds of W reach a speed between 5.5 and 6.1, carry the fish over 6 units
            // along z, and keep the camera within 5 units.
            Assert.InRange(body.Rig.linearVelocity.magnitude, 5.5f, 6.1f);
            Assert.True(body.transform.position.z > start.z + 6f);
            Assert.True(Vector3.Distance(host.CurCam.transform.position, body.transform.position) < 5f);

            // Turning the look by 600 swings the heading to about 90 degrees, so the same W input
            // now drives along +x.
            World.Run("look 600 0", "key W 2");
            Assert.True(body.Rig.linearVelocity.x > 5f);
            Assert.InRange(body.transform.eulerAngles.y, 85f, 95f);

            // Placing the fish at height 6 with no velocity takes it out of the water: gravity
            // turns on and it falls.
            body.transform.position = new Vector3(0f, 6f, 0f);
            body.Rig.linearVelocity = Vector3.zero;
            World.Run("wait 0.2");
            Assert.True(body.Rig.useGravity);
            Assert.True(body.Rig.linearVelocity.y < -1f);
            World.Run("key W 0.5");
            // Out of water, W gives at most 20 percent of a speed of 6, so horizontal speed stays
            // at or under 1.2 plus a small margin.
            Assert.True(new Vector3(body.Rig.linearVelocity.x, 0f, body.Rig.linearVelocity.z).magnitude <= 6f * 0.2f + 0.01f);
            float vy = body.Rig.linearVelocity.y;
            // A first Space in the air adds more than 3 to upward speed; a second press right
            // after gives no boost, so upward speed keeps falling.
            World.Run("key Space", "wait 0.05");
            Assert.True(body.Rig.linearVelocity.y > vy + 3f);
            vy = body.Rig.linearVelocity.y;
            World.Run("key Space", "wait 0.05");
            Assert.True(body.Rig.linearVelocity.y < vy);

            World.Run("key F6", "wait 0.2");
            Assert.True(host.Camera.enabled);
        }

        [Fact]
        public void Job4_BiteHurtsAHunterInReachAndEatsPrey()
        {
            // The hunter stands one unit beside and half a unit below the fish at z -20, inside
            // bite reach.
            World.Fresh("join Bob", "key F6", "wait 0.3", "move Bob 1 -0.5 -20", "wait 0.05");
            var body = World.Body("Host");
            var bob = World.Player("Bob");
            var runtime = World.Runtime("Host");
            var scale = body.transform.localScale;
            Assert.Contains("Bob", World.Hud());

            // The first bite takes the hunter from 100 to 88, pushes it past x 1.3 and changes the
            // fish scale; a click 0.1 seconds later does no damage, and after 0.4 seconds the
            // scale is restored.
            var output = World.Run("click", "wait 0.1");
            Assert.Equal(88, bob.Vitals.Health);
            Assert.True(bob.transform.position.x > 1.3f);
            Assert.NotEqual(scale, body.transform.localScale);
            output += World.Run("click", "wait 0.4");
            Assert.Equal(88, bob.Vitals.Health);
            Assert.Equal(scale, body.transform.localScale);
            Assert.Equal(12, runtime.Xp);

            World.Run("move Bob 50 -0.5 -20", "wait 0.3");
            output += World.Run("click", "wait 0.1", "click", "wait 0.6");
            // With the hunter 50 units away, two clicks 0.1 seconds apart log only one miss, as
            // the second falls inside the bite cooldown.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "BITE -> \\(nothing\\)"));

            // ServerChangeHp subtracts, as the armor test shows, so this lowers the fish hp by 10.
            // Three bites 0.62 seconds apart then eat the cod for 20 XP (12 to 32) and leave hp at
            // 22.
            body.ServerChangeHp(10);
            World.Run("spawn cod 0 -0.3 -19.5", "wait 0.05");
            Assert.Contains("Cod", World.Hud());
            output = World.Run("click", "wait 0.62", "click", "wait 0.62", "click", "wait 0.1");
            Assert.Contains("EAT -> Cod (+20 XP)", output);
            Assert.Equal(32, runtime.Xp);
            Assert.Equal(22, body._hp.Value);
            Assert.DoesNotContain(Object.FindObjectsByType<Creature>(), c => c.SpawnableId == "cod" && c.Owner == null && c.transform.position.z > -21f && c.transform.position.z < -15f);

            // Hurting the hunter by 80 from 88 leaves 8, so one more 12 damage bite kills it, and
            // XP grows by 12 plus the hunter kill reward.
            World.Run("hurt Bob 80", "move Bob 1 -0.5 -20", "wait 0.6");
            Assert.Contains("HIT -> Bob (-12hp) [KILL]", World.Run("click", "wait 0.1"));
            Assert.Equal(32 + 12 + Config.XpFromHunterKill.Value, runtime.Xp);
        }

        [Fact]
        public void Job8_DashSonarBleedAndBloodScent()
        {
            World.Fresh("join Bob", "join Eve", "hurt Eve 60", "send Eve become", "key F6", "wait 0.3");
            var previous = Config.DashCooldown.Value;
            // With a 2 second cooldown, each loop dashes once, has a second press about 1.1
            // seconds later refused, then waits past the cooldown before the next phase.
            Config.DashCooldown.Value = 2f;
            var body = World.Body("Host");
            var bob = World.Player("Bob");
            try
            {
                using (World.DebugTools()) World.Run("key Pause", "wait 0.1");
                // LeftCtrl sinks the fish and a second of waiting slows it below speed 1 before
                // the dashes.
                World.Run("key LeftCtrl 0.4", "wait 1");
                Assert.True(body.Rig.linearVelocity.magnitude < 1f);
                var start = body.transform.position;
                // A cycle of 131 frames puts each press on another of the six frame phases of 60 fps
                // against 50 physics steps a second.
                for (int phase = 0; phase < 6; phase++)
                {
                    World.Run("key Q", "wait 0.05");
                    Assert.True(body.Rig.linearVelocity.z > 3f, "phase " + phase);
                    World.Run("wait 1", "key Q", "wait 0.05");
                    Assert.True(body.Rig.linearVelocity.magnitude < 1f);
                    World.Run("wait 1.05");
                }
                body.transform.position = start;
            }
            finally { Config.DashCooldown.Value = previous; }

            // The other player, who became a fish, is placed 3 units away; sonar must list the
            // hunter with its distance but leave that player out.
            World.Player("Eve").transform.position = body.transform.position + new Vector3(3f, 0f, 0f);
            World.Run("move Bob 0 -0.5 -30", "key E", "wait 0.1");
            Assert.Contains("СОНАР", World.Hud());
            BelowStats("СОНАР");
            Assert.Matches("Bob: 1[01]м", World.Hud());
            Assert.DoesNotContain("Eve", World.Hud());

            // The bite leaves the hunter at 100 minus the rounded bite damage; 2.1 seconds of
            // bleed then take two or three ticks of 9, between 18 and 27 more.
            bob.transform.position = body.transform.position + new Vector3(1f, -0.5f, 0f);
            World.Run("wait 0.05", "click");
            int bitten = 100 - Mathf.RoundToInt(World.Runtime("Host").Stats.BiteDamage);
            Assert.Equal(bitten, bob.Vitals.Health);
            World.Run("wait 2.1");
            Assert.InRange(bob.Vitals.Health, bitten - 9 * 3, bitten - 9 * 2);

            var runtime = World.Runtime("Host");
            // One BloodScent stack, sent with the private state, shows the blood scent panel once
            // the hunter is hurt.
            runtime.Stacks[MutationId.BloodScent] = 1;
            net.NetHub.SendPrivateState(runtime);
            World.Run("hurt Bob 20", "wait 1.1");
            Assert.Contains("КРОВАВЫЙ НЮХ", World.Hud());
            BelowStats("КРОВАВЫЙ НЮХ");
            Assert.Contains("Bob: ", World.Hud());
            Assert.DoesNotContain("Eve", World.Hud());

            // A side panel starts below the last line of the stats panel, which sonar and dash lengthen.
            static void BelowStats(string title)
            {
                var frame = GUI.LastFrame;
                Assert.True(frame.Single(c => c.Text == title).Rect.y > frame.Where(c => c.Rect.x == 32).Max(c => c.Rect.y + c.Rect.height), title);
            }
        }

        [Fact]
        public void Job8_RamHurtsAHunterAboveTheMinimumSpeedOncePerCooldown()
        {
            World.Fresh("join Bob", "key F6", "wait 0.3");
            using (World.DebugTools()) World.Run("key F1", "wait 0.1");
            var body = World.Body("Host");
            World.Run("key LeftCtrl 0.4", "wait 1");
            var p = body.transform.position;
            // The hunter is placed 8 units ahead and 0.9 below, so 2.5 seconds of W drive into it;
            // the ram must hit exactly once, for between 15 and 80 hp.
            World.Run($"move Bob {p.x} {p.y - 0.9f} {p.z + 8f}");
            var output = World.Run("key W 2.5");
            Assert.True(System.Text.RegularExpressions.Regex.Matches(output, "RAM -> Bob").Count == 1, output);
            Assert.InRange(World.Player("Bob").Vitals.Health, 100 - 80, 100 - 15);
        }

        [Fact]
        public void Job8_TidalWaveHurtsHuntersSwellsTheSeaAndPushesTheBoat()
        {
            World.Fresh("join Bob", "key F6", "wait 0.3");
            using (World.DebugTools()) World.Run("key F4", "wait 0.1");
            var runtime = World.Runtime("Host");
            // A TidalWave stack sent with the private state lets R trigger the wave after the view
            // is turned by 1200.
            runtime.Stacks[MutationId.TidalWave] = 1;
            net.NetHub.SendPrivateState(runtime);
            var boat = BoatManager.Boat.HiddenPhysicsRig.transform;
            var boatStart = boat.position;
            World.Run("move Bob 0 -0.5 -30", "look 1200 0", "wait 0.5", "key R", "wait 0.1");
            Assert.Equal(75, World.Player("Bob").Vitals.Health);
            // The wave takes 25 hp from the hunter and scales the base wave heights of 0.1 and
            // 0.05 by 15; 4 seconds later they are back and the boat has moved over a unit.
            Assert.Equal((0.1f * 15f, 0.05f * 15f), WaterManager.WaveHeights);
            World.Run("wait 4");
            Assert.True(Vector3.Distance(boat.position, boatStart) > 1f);
            Assert.Equal((0.1f, 0.05f), WaterManager.WaveHeights);
        }

        [Fact]
        public void Job9_ArmorRegenerationHungerAndTheHiddenHuman()
        {
            World.Fresh("join Bob", "key F6", "wait 0.3");
            using (World.DebugTools()) World.Run("key F1", "wait 0.1");
            var body = World.Body("Host");
            var runtime = World.Runtime("Host");
            // With 15 percent armor, 25 damage becomes 21.25 and costs 21 hp, and a further
            // ServerChangeHp of 1 costs one more.
            Assert.Equal(15f, runtime.Stats.ArmorPercent);
            int hp = body._hp.Value;
            World.Run($"hurt {body.ObjectId} 25");
            Assert.Equal(hp - 21, body._hp.Value);
            body.ServerChangeHp(1);
            Assert.Equal(hp - 22, body._hp.Value);

            // At level 30 with two Regeneration stacks, no hp returns in the first 4.5 seconds, 8
            // to 16 return by 6 seconds, and hp is full 5 seconds later.
            runtime.Level = 30;
            runtime.Stacks[MutationId.Regeneration] = 2;
            hp = body._hp.Value;
            World.Run("wait 4.5");
            Assert.Equal(hp, body._hp.Value);
            World.Run("wait 1.5");
            Assert.InRange(body._hp.Value, hp + 8, hp + 16);
            World.Run("wait 5");
            Assert.Equal(body.MaxHp, body._hp.Value);

            var host = World.Player("Host");
            var bob = World.Player("Bob");
            // The fish host's fullness stays full while the hunter's drops, the host's human body
            // takes no damage, and underwater sounds play only for the hunter although both are
            // placed under water.
            Assert.True(host.Vitals.Fullness > 99.9f);
            Assert.True(bob.Vitals.Fullness < 99f);
            World.Run("hurt Host 50");
            Assert.Equal(100, host.Vitals.Health);
            host.transform.position = new Vector3(0f, -5f, -20f);
            World.Run("move Bob 3 -5 -20", "wait 0.1");
            Assert.False(host.Underwater.SoundsPlaying);
            Assert.True(bob.Underwater.SoundsPlaying);
        }
    }
}
