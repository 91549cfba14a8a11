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
            Assert.False(host.Camera.enabled);
            var y = body.transform.position.y;
            World.Run("key LeftCtrl 1");
            Assert.True(body.transform.position.y < y - 3f);
            y = body.transform.position.y;
            World.Run("key Space 0.3");
            Assert.True(body.transform.position.y > y + 0.5f);
            var start = body.transform.position;

            World.Run("key W 2");
            Assert.InRange(body.Rig.linearVelocity.magnitude, 5.5f, 6.1f);
            Assert.True(body.transform.position.z > start.z + 6f);
            Assert.True(Vector3.Distance(host.CurCam.transform.position, body.transform.position) < 5f);

            World.Run("look 600 0", "key W 2");
            Assert.True(body.Rig.linearVelocity.x > 5f);
            Assert.InRange(body.transform.eulerAngles.y, 85f, 95f);

            body.transform.position = new Vector3(0f, 6f, 0f);
            body.Rig.linearVelocity = Vector3.zero;
            World.Run("wait 0.2");
            Assert.True(body.Rig.useGravity);
            Assert.True(body.Rig.linearVelocity.y < -1f);
            World.Run("key W 0.5");
            Assert.True(new Vector3(body.Rig.linearVelocity.x, 0f, body.Rig.linearVelocity.z).magnitude <= 6f * 0.2f + 0.01f);
            float vy = body.Rig.linearVelocity.y;
            World.Run("key Space", "wait 0.02");
            Assert.True(body.Rig.linearVelocity.y > vy + 3f);
            vy = body.Rig.linearVelocity.y;
            World.Run("key Space", "wait 0.02");
            Assert.True(body.Rig.linearVelocity.y < vy);

            World.Run("key F6", "wait 0.2");
            Assert.True(host.Camera.enabled);
        }
    
        [Fact]
        public void Job4_BiteHurtsAHunterInReachAndEatsPrey()
        {
            World.Fresh("join Bob", "key F6", "wait 0.3", "move Bob 1 -0.5 -20", "wait 0.05");
            var body = World.Body("Host");
            var bob = World.Player("Bob");
            var runtime = World.Runtime("Host");
            var scale = body.transform.localScale;
            Assert.Contains("Bob", World.Hud());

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
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "BITE -> \\(nothing\\)"));

            body.ServerChangeHp(10);
            World.Run("spawn cod 0 -0.3 -19.5", "wait 0.05");
            Assert.Contains("Cod", World.Hud());
            output = World.Run("click", "wait 0.62", "click", "wait 0.62", "click", "wait 0.1");
            Assert.Contains("EAT -> Cod (+20 XP)", output);
            Assert.Equal(32, runtime.Xp);
            Assert.Equal(22, body._hp.Value);
            Assert.DoesNotContain(Object.FindObjectsByType<Creature>(), c => c.SpawnableId == "cod" && c.Owner == null && c.transform.position.z > -21f && c.transform.position.z < -15f);
        }
    }
}
