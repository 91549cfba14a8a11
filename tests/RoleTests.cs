/*
 * Drives the example host through console commands and checks when a player may become a fish and
 * how it comes back. F6 or a client's become request spawns a fish body owned by the player's
 * connection while the human is frozen, kinematic, input-blocked and hidden; a second F6 removes
 * the body and restores the human. Requests are refused when the requester is already a fish, when
 * both slots are taken, or when no Player exists for the connection.
 */
using System.Linq;
using FishVsHunters.Example;
using FishVsHunters.fish;
using FishVsHunters.match;
using Xunit;

namespace FishVsHunters.Tests
{
    [Collection("plugin")]
    public class RoleTests
    {
        [Fact]
        public void Job2_F6MakesAMinnowBodyHidesTheHumanAndF6BringsItBack()
        {
            var output = World.Fresh("key F6", "wait 0.3");
            var host = GameSession.Find("Host");
            var body = Host.BodyOf(host);
            Assert.Equal("cod", body.SpawnableId);
            Assert.Equal("minnow", FishRegistry.GetByBody(body).SkinId);
            Assert.Same(host.Owner, body.Owner);
            Assert.NotNull(body.GetComponent<FishController>());
            Assert.NotNull(body.GetComponent<FishCamera>());
            Assert.False(host.Movement.enabled);
            Assert.True(host.Rigidbody.isKinematic);
            Assert.True(host.BlockInputs);
            Assert.All(host.GetComponentsInChildren<UnityEngine.Renderer>(true), r => Assert.False(r.enabled));
            Assert.Contains("conn#0 is now a fish (1/2)", output);

            // Unity's overloaded == reports a destroyed object as null, so this catches the
            // despawned body where Assert.Null on the still-held reference would not.
            World.Run("key F6", "wait 0.3");
            Assert.True(body == null);
            Assert.True(host.Movement.enabled);
            Assert.All(host.GetComponentsInChildren<UnityEngine.Renderer>(true), r => Assert.True(r.enabled));
            Assert.False(MatchController.IsLocalFish);
        }

        [Fact]
        public void Job2_RequestsAreRefusedWhenSlotsAreFullOrThePlayerCannotBeAFish()
        {
            // A and B fill both slots, so A's second request hits the already-a-fish refusal and
            // the host's F6 hits the full-slots refusal.
            var output = World.Fresh("join A", "join B", "join C", "wait 0.1", "send A become", "send B become", "wait 0.2", "send A become", "key F6", "wait 0.2");
            Assert.Contains("conn#1 request denied: already a fish.", output);
            Assert.Contains("Fish slots full (2/2), request denied.", output);
            Assert.Null(Host.BodyOf(GameSession.Find("Host")));
            Assert.Equal(2, FishRegistry.All.Count);

            // A leaving frees a slot, yet C, hurt by 100, is still refused, and a remote
            // connection with no Player gets its own refusal; only B's fish remains.
            World.Run("send A leave", "hurt C 100", "wait 0.2", "send C become", "wait 0.2");
            Assert.Null(Host.BodyOf(GameSession.Find("C")));
            var ghost = FishNet.Managing.NetworkManager.Instance.ConnectRemote();
            ghost.SendToServer(new net.C2S_BecomeFishRequest());
            Assert.Contains($"conn#{ghost.ClientId} request denied: matching Player is not spawned yet.", World.Run("wait 0.1"));
            Assert.Single(FishRegistry.All);
        }
    }
}
