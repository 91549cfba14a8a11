/*
 * These xUnit tests drive a scripted game world through text commands and then check fish
 * progression. The commands cover joining, keys, waits, moves, clicks and client messages. The
 * checked areas are level-ups with mutation offers and stacks, form changes that swap the body,
 * the once-only evolution path, the fish HUD text, and debug hotkeys. Each test starts from
 * World.Fresh and reads results through World.Runtime, World.Body, World.Player, World.Hud, the
 * text World.Run returns, and a connection's inbox.
 */
using System.Linq;
using FishVsHunters.match;
using FishVsHunters.net;
using UnityEngine;
using Xunit;

namespace FishVsHunters.Tests
{
    [Collection("plugin")]
    public class GrowTests
    {
        [Fact]
        public void Job5_LevelUpOffersMutationsAndAChoiceAppliesTheStack()
        {
            World.Fresh("join Bob", "key F6", "wait 0.3");
            var runtime = World.Runtime("Host");
            // Each round places Bob at a fixed point, clicks and waits. After eight rounds the
            // test expects exactly level 2, with three options pending.
            for (int i = 0; i < 8; i++) World.Run("move Bob 1 -0.5 -20", "wait 0.05", "click", "wait 0.6");
            Assert.Equal(2, runtime.Level);
            Assert.Equal(3, runtime.PendingChoice.Length);
            // The second option is taken so that pressing Digit2 below can be checked against its
            // stack count.
            var chosen = runtime.PendingChoice[1];
            Assert.Contains("ВЫБЕРИ МУТАЦИЮ", World.Hud());
            Assert.Contains(MutationCatalog.Get(chosen).DisplayName, World.Hud());
            World.Run("key Digit2", "wait 0.1");
            Assert.Equal(1, runtime.StackOf(chosen));
            Assert.Null(runtime.PendingChoice);
            var body = World.Body("Host");
            // The body's MaxHp is an int, so it must match the stat rounded with Mathf.RoundToInt.
            // The scale must match the stat exactly.
            Assert.Equal(Mathf.RoundToInt(runtime.Stats.MaxHp), body.MaxHp);
            Assert.Equal(runtime.Stats.Scale, body.transform.localScale.x);

            // Cy is a remote client driven only by sent messages. The last mutation offer in its
            // inbox must carry three options.
            World.Run("join Cy", "send Cy become", "wait 0.2", "send Cy bite 93 false", "wait 0.1");
            var cy = World.Runtime("Cy");
            var offer = GameSession.Connection("Cy").ReadInbox().OfType<S2C_MutationOffer>().Last();
            Assert.Equal(3, offer.Count);
            // Index 3 lies outside the three offered, so the choice must stay pending. Index 0
            // then applies the offer's Option0.
            World.Run("send Cy mutation 3", "wait 0.1");
            Assert.NotNull(cy.PendingChoice);
            World.Run("send Cy mutation 0", "wait 0.1");
            Assert.Equal(1, cy.StackOf((MutationId)offer.Option0));
        }

        [Fact]
        public void Job6_TheFormGateOffersNextFormsAndAChoiceSwapsTheBody()
        {
            World.Fresh("key F6", "wait 0.3");
            // F8 takes effect only inside a DebugTools scope; Job17 shows it doing nothing outside
            // one.
            using (World.DebugTools()) World.Run("key F8", "wait 0.1");
            var runtime = World.Runtime("Host");
            Assert.Equal(5, runtime.Level);
            // The order matters: Numpad2 below picks the second entry, and the resulting body's
            // SpawnableId is expected to be "mackerel".
            Assert.Equal(new[] { "pike_young", "mackerel_shoal" }, runtime.PendingSkinChoice);
            Assert.Contains("[2]  Скумбрия   (ур. 5–11)", World.Hud());
            var old = World.Body("Host");
            old.ServerChangeHp(15);
            var place = old.transform.position;

            World.Run("key Numpad2", "wait 0.2");
            var body = World.Body("Host");
            Assert.True(old == null);
            Assert.Equal("mackerel", body.SpawnableId);
            Assert.True(Vector3.Distance(place, body.transform.position) < 0.5f);
            // The new body's hp is expected to be 40 * 30 / 45 = 26.67, rounded to 27.
            Assert.Equal(Mathf.RoundToInt(40 * 30f / 45f), body._hp.Value);
            Assert.NotNull(body.GetComponent<fish.FishController>());
            Assert.NotNull(body.GetComponent<fish.FishCamera>());
            Assert.NotNull(body.GetComponent<ui.FishHud>());
            // The player's own camera must be off while the fish camera lives on the body.
            Assert.False(World.Player("Host").Camera.enabled);

            using (World.DebugTools()) World.Run("key F8", "wait 0.1");
            // A second F8 from level 5 must land inside 6 to 11, the range the HUD shows for this
            // form.
            Assert.InRange(runtime.Level, 6, 11);
        }

        [Fact]
        public void Job7_ThePathIsChosenOnceAndDecidesFormsMutationsAndInputs()
        {
            World.Fresh("join Bob", "send Bob become", "wait 0.2", "send Bob bite 200000 false", "wait 0.1");
            // Five form choices of option 0 are expected to end on deep_hunter at level 50, with a
            // path choice pending.
            for (int i = 0; i < 5; i++) World.Run("send Bob skin 0", "wait 0.1");
            var bob = World.Runtime("Bob");
            Assert.Equal(("deep_hunter", 50), (bob.SkinId, bob.Level));
            Assert.True(bob.PendingPathChoice);
            Assert.Contains(GameSession.Connection("Bob").ReadInbox(), m => m is S2C_PathOffer);
            // Two path messages are sent, and only one may take effect; the test expects Primal.
            World.Run("send Bob path 1", "wait 0.1", "send Bob path 2", "wait 0.1");
            Assert.Equal(EvolutionPath.Primal, bob.Path);
            Assert.Equal(new[] { "primal_horror" }, bob.PendingSkinChoice);

            World.Run("key F6", "wait 0.3");
            using (World.DebugTools()) World.Run("key F3", "wait 0.1");
            Assert.Contains("ВЫБЕРИ ПУТЬ ЭВОЛЮЦИИ", World.Hud());
            World.Run("key Digit2", "wait 0.2");
            var host = World.Player("Host");
            Assert.Equal(EvolutionPath.Intelligence, World.Runtime("Host").Path);
            Assert.False(host.BlockInputs);
            // With a knife picked up, a click must print no BITE. After dropping it, the same
            // click must.
            World.Run("move Bob 1 -0.5 -20", "pickup Host knife", "wait 0.05");
            var output = World.Run("click", "wait 0.1");
            Assert.DoesNotContain("BITE", output);
            World.Run("pickup Host none", "wait 0.05");
            Assert.Contains("BITE", World.Run("click", "wait 0.1"));
        }

        [Fact]
        public void Job13_TheFishHudShowsStatsBannerCardsAndTarget()
        {
            World.Fresh("join Bob", "key F6", "wait 0.3", "move Bob 1 -0.5 -20", "wait 0.05");
            var hud = World.Hud();
            // Each expected text is matched against a whole HUD line after splitting on '\n', so
            // spacing and formatting must be exact.
            foreach (var line in new[] { "Уровень: 1 / 100", "Путь: —", "Форма: Малёк", "Биомасса: 0 / 93", "ХП: 30 / 30",
                "Броня: 0%", "Урон укуса: 12", "Укус: ГОТОВ", "Скорость: 6.0", "Размер: 0.55x", "+", "Bob" })
                Assert.Contains(line, hud.Split('\n'));

            using (World.DebugTools()) World.Run("key F7", "wait 0.1");
            hud = World.Hud();
            Assert.Contains("ЭВОЛЮЦИЯ!\nУРОВЕНЬ 2", hud);
            var offer = World.Runtime("Host").PendingChoice;
            foreach (var id in offer)
            {
                Assert.Contains(MutationCatalog.Get(id).DisplayName, hud);
                Assert.Contains(MutationCatalog.Get(id).Describe(1), hud);
            }
            World.Run("click", "wait 0.4");
            // After a click and 0.4 s, the bite line must show a value starting "0." rather than
            // the ready text.
            Assert.Contains("Укус: 0.", World.Hud());
        }

        [Fact]
        public void Job17_DebugHotkeysActOnlyWhenTheToolsAreOn()
        {
            // This F8 press happens outside DebugTools, so Xp must still be 0 afterwards.
            World.Fresh("join Bob", "key F6", "wait 0.3", "key F8", "wait 0.1");
            var runtime = World.Runtime("Host");
            var body = World.Body("Host");
            Assert.Equal(0, runtime.Xp);
            using (World.DebugTools())
            {
                World.Run("key F7", "wait 0.1");
                Assert.Equal(2, runtime.Level);
                World.Run("key F9", "wait 0.1");
                Assert.Equal(3, runtime.Level);
                World.Run("key F8", "wait 0.1");
                // F8 from level 3 is expected to set Xp to XpForLevel(3) plus 500, which lands on
                // level 5.
                Assert.Equal(Config.XpForLevel(3) + 500, runtime.Xp);
                Assert.Equal(5, runtime.Level);
                World.Run("key F10", "wait 0.1");
                Assert.Equal(5, runtime.Level);
                World.Run("key F12", "wait 0.1");
                Assert.Equal(body.MaxHp - 25, body._hp.Value);
                World.Run("key F2", "wait 0.1");
                Assert.Equal(body.MaxHp, body._hp.Value);
                World.Run("key F1", "wait 0.1");
                // The assertion requires the Ram and Growth stacks to add up to 4.
                Assert.Equal(3, runtime.StackOf(MutationId.Ram) + runtime.StackOf(MutationId.Growth) - 1);
                Assert.Contains("Ram=True", World.Run("key Home", "wait 0.05"));
                World.Run("key Delete", "wait 0.1");
                Assert.Empty(runtime.Stacks);
                Assert.Contains("L100:", World.Run("key Insert", "wait 0.05"));
                World.Run("key F3", "wait 0.1");
                Assert.True(runtime.PendingPathChoice);
                World.Run("key F4", "wait 0.1");
                Assert.Equal(EvolutionPath.Primal, runtime.Path);
                World.Run("key F5", "wait 0.1");
                Assert.Equal(EvolutionPath.Primal, runtime.Path);
                int prey = runtime.AlivePrey.Count;
                World.Run("key PageUp", "wait 0.05");
                Assert.Equal(prey + 1, runtime.AlivePrey.Count);
                var fishAt = World.Body("Host").transform.position;
                // Bob sits 0.5 units from the fish and the host sits on it. PageDown must then
                // report Bob as the nearest hunter, and End must bite him.
                World.Player("Bob").transform.position = fishAt + new Vector3(0.5f, 0f, 0f);
                World.Player("Host").transform.position = fishAt;
                World.Run("wait 0.02");
                Assert.Contains("nearest hunter: Bob hp=100/100", World.Run("key PageDown", "wait 0.05"));
                Assert.Contains("BITE -> Bob", World.Run("key End", "wait 0.05"));
                World.Run("key Pause", "wait 0.1");
                Assert.Equal(1, runtime.StackOf(MutationId.Dash));
            }
        }
    }
}
