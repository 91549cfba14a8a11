/*
 * Checks the game rules directly through plugin code, several of them through private methods
 * reached by reflection. Stat, bite-radius, XP-curve and mutation-offer checks call the
 * calculators with crafted inputs and read the Config values they are clamped against. Others
 * cover skin level bands, round policy, the progress file with its backup, validation of a saved
 * fish, and island residency and travel queuing. Tests that change a Config value restore it in a
 * finally block, because the plugin's state is static and shared by every test in the collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FishVsHunters.fish;
using FishVsHunters.match;
using FishVsHunters.net;
using UnityEngine;
using Xunit;

namespace FishVsHunters.Tests
{
    /// <summary>The rules the jobs rest on, each group through the plugin's own code.</summary>
    [Collection("plugin")]
    public class RuleTests
    {
        /// <summary>
        /// Builds a mutation-to-stack map from pairs; ToDictionary throws if an id is repeated.
        /// </summary>
        private static Dictionary<MutationId, int> Stacks(params (MutationId, int)[] s) => s.ToDictionary(x => x.Item1, x => x.Item2);
        private static readonly SkinDefinition Minnow = SkinCatalog.Get("minnow");

        [Fact]
        public void ComputedStatsAreCappedAndFloored()
        {
            // Loads the plugin on first use so the Config entries below exist.
            World.Run("wait 0.01");
            Assert.Equal(Config.ArmorCapPercent.Value, CalculatedFishStats.Compute(Minnow, 1, Stacks((MutationId.Armor, 20))).ArmorPercent);
            Assert.Equal(Config.BiteCooldownMinimum.Value, CalculatedFishStats.Compute(Minnow, 1, Stacks((MutationId.FastJaw, 10))).BiteCooldown);
            // Thirty Growth stacks plus Gigantism bring turn speed down to exactly 30 degrees per
            // second.
            Assert.Equal(30f, CalculatedFishStats.Compute(Minnow, 1, Stacks((MutationId.Growth, 30), (MutationId.Gigantism, 1))).TurnSpeedDegPerSec);
            Assert.Equal(Config.SwimAcceleration.Value, CalculatedFishStats.Compute(Minnow, 1, null).Acceleration);
            var grown = CalculatedFishStats.Compute(Minnow, 1, Stacks((MutationId.Growth, 23)));
            // Growth divides acceleration by the square root of the resulting scale, and at 100
            // stacks the result is 0.3 of the configured acceleration, which is lower than the
            // bare division gives.
            Assert.Equal(Config.SwimAcceleration.Value / Mathf.Sqrt(grown.Scale), grown.Acceleration, 3);
            Assert.Equal(Config.SwimAcceleration.Value * 0.3f, CalculatedFishStats.Compute(Minnow, 1, Stacks((MutationId.Growth, 100))).Acceleration, 3);
            Assert.Equal(1f, CalculatedFishStats.Compute(Minnow, 1, null).MassMultiplier);
            // A minnow at level 1 has a mass multiplier of 1, and a primal_leviathan at level 100
            // is expected at 900/6.
            Assert.Equal(900f / 6f, CalculatedFishStats.Compute(SkinCatalog.Get("primal_leviathan"), 100, null).MassMultiplier, 3);
        }

        [Fact]
        public void BiteRadiusIsCappedAtEightMetresAndTheConfiguredMaximum()
        {
            World.Run("wait 0.01");
            var go = new GameObject("radius");
            var fc = go.AddComponent<FishController>();
            var radius = typeof(FishController).GetMethod("ComputeBiteRadius", BindingFlags.NonPublic | BindingFlags.Instance);
            // Invokes the private ComputeBiteRadius with range and radius 2: scale 1 gives 4,
            // scale 3 is held at 8, and a configured maximum of 5 lowers that cap to 5.
            float R(float scale) => (float)radius.Invoke(fc, new object[] { new CalculatedFishStats { BiteRange = 2f, BiteRadius = 2f, Scale = scale } });
            Assert.Equal(4f, R(1f));
            Assert.Equal(8f, R(3f));
            var max = Config.BiteRadiusMaximum.Value;
            // The maximum is static config, so it is put back, and the scratch object destroyed,
            // even when the assertion fails.
            Config.BiteRadiusMaximum.Value = 5f;
            try { Assert.Equal(5f, R(3f)); }
            finally { Config.BiteRadiusMaximum.Value = max; UnityEngine.Object.Destroy(go); }
        }

        [Fact]
        public void PredatorAddsItsBonusOnlyBelowTheThreshold()
        {
            World.Fresh("join Bob", "key F6", "wait 0.3");
            var runtime = World.Runtime("Host");
            runtime.Stacks[MutationId.Predator] = 1;
            NetHub.SendPrivateState(runtime);
            var bob = World.Player("Bob");
            // The expectations encode a 12-point bite at 40 health and a 15-point bite at 28, so
            // the 3 extra points apply only once the target's health is below the Predator
            // threshold.
            World.Run("hurt Bob 60", "move Bob 1 -0.5 -20", "wait 0.05", "click", "wait 0.7");
            Assert.Equal(40 - 12, bob.Vitals.Health);
            World.Run("move Bob 1 -0.5 -20", "wait 0.05", "click", "wait 0.1");
            Assert.Equal(28 - 15, bob.Vitals.Health);
        }

        [Fact]
        public void AnEatIsReportedEvenWithoutXpAndOtherZeroReportsAreDropped()
        {
            World.Fresh("key F6", "wait 0.3");
            var body = World.Body("Host");
            var report = typeof(FishController).GetMethod("ReportXp", BindingFlags.NonPublic | BindingFlags.Static);
            // After the health change the report with no XP and no eat leaves hp at 20, while a
            // zero-XP report flagged as an eat raises it to 22.
            body.ServerChangeHp(10);
            report.Invoke(null, new object[] { 0, false });
            World.Run("wait 0.1");
            Assert.Equal(20, body._hp.Value);
            report.Invoke(null, new object[] { 0, true });
            World.Run("wait 0.1");
            Assert.Equal(22, body._hp.Value);
        }

        [Fact]
        public void XpForLevelStartsAtZeroFollowsTheCurveAndIsNeverNegative()
        {
            World.Run("wait 0.01");
            // Levels 1, 0 and -5 all need 0 XP, level 2 needs 93 and level 10 needs 1395; a linear
            // term of -1000 would drive the sum negative, and the result is held at 0.
            Assert.Equal(new[] { 0, 0, 0 }, new[] { Config.XpForLevel(1), Config.XpForLevel(0), Config.XpForLevel(-5) });
            Assert.Equal(93, Config.XpForLevel(2));
            Assert.Equal(1395, Config.XpForLevel(10));
            var linear = Config.XpCurveLinear.Value;
            Config.XpCurveLinear.Value = -1000;
            try { Assert.Equal(0, Config.XpForLevel(10)); }
            finally { Config.XpCurveLinear.Value = linear; }
        }

        /// <summary>
        /// Calls the private OfferMutationChoice sixty times, each on a fresh runtime with the
        /// given level, path and owned stacks, and unions the offers. A single offer holds at most
        /// three ids and may be null, so repeating gathers everything the rules allow.
        /// </summary>
        private static HashSet<MutationId> Offered(int level, EvolutionPath path, params (MutationId, int)[] owned)
        {
            var offer = typeof(MatchController).GetMethod("OfferMutationChoice", BindingFlags.NonPublic | BindingFlags.Static);
            var seen = new HashSet<MutationId>();
            for (int i = 0; i < 60; i++)
            {
                var r = new FishRuntime { Level = level, Path = path };
                foreach (var (id, n) in owned) r.Stacks[id] = n;
                offer.Invoke(null, new object[] { r });
                Assert.True(r.PendingChoice == null || r.PendingChoice.Length <= 3);
                if (r.PendingChoice != null) seen.UnionWith(r.PendingChoice);
            }
            return seen;
        }

        [Fact]
        public void MutationOffersFollowLevelPathStackCapAndPrerequisites()
        {
            World.Run("wait 0.01");
            var start = Offered(1, EvolutionPath.None);
            // At level 1 with no mutations, Dash and ImprovedSonar are withheld while Sonar is
            // offered; owning one Sonar unlocks ImprovedSonar and removes Sonar itself, and level
            // 12 makes Dash available.
            Assert.DoesNotContain(MutationId.Dash, start);
            Assert.DoesNotContain(MutationId.ImprovedSonar, start);
            Assert.Contains(MutationId.Sonar, start);
            Assert.Contains(MutationId.ImprovedSonar, Offered(1, EvolutionPath.None, (MutationId.Sonar, 1)));
            Assert.DoesNotContain(MutationId.Sonar, Offered(1, EvolutionPath.None, (MutationId.Sonar, 1)));
            Assert.Contains(MutationId.Dash, Offered(12, EvolutionPath.None));

            var maxed = MutationCatalog.All.Select(d => (d.Id, d.MaxStacks)).ToArray();
            // With every other mutation at its maximum, Primal is offered only Gigantism and
            // TidalWave, Intelligence only Manipulation, and with everything maxed nothing is
            // offered.
            var allBut = maxed.Where(m => m.Id != MutationId.Gigantism && m.Id != MutationId.TidalWave && m.Id != MutationId.Manipulation).ToArray();
            Assert.Equal(new HashSet<MutationId> { MutationId.Gigantism, MutationId.TidalWave }, Offered(70, EvolutionPath.Primal, allBut));
            Assert.Equal(new HashSet<MutationId> { MutationId.Manipulation }, Offered(70, EvolutionPath.Intelligence, allBut));
            Assert.Empty(Offered(70, EvolutionPath.Primal, maxed));
        }

        [Fact]
        public void SkinBandsClampAtAndPastTheirEnds()
        {
            var pike = SkinCatalog.Get("pike_young");
            // pike_young's band value is 0 up to level 5, 1 from level 11, and 0.5 at level 8
            // halfway between, where scale is 0.825 and max hp 62.5.
            Assert.Equal(new[] { 0f, 0f, 0.5f, 1f, 1f }, new[] { 1, 5, 8, 11, 40 }.Select(pike.BandT));
            Assert.Equal(0.825f, pike.Evaluate(8).Scale, 3);
            Assert.Equal(62.5f, pike.Evaluate(8).MaxHp, 3);
            Assert.Equal(pike.HpAtMax, pike.Evaluate(99).MaxHp);
            Assert.Equal(pike.HpAtMin, pike.Evaluate(-3).MaxHp);
            // A band whose minimum and maximum level are equal yields 0 rather than dividing by a
            // zero width.
            Assert.Equal(0f, new SkinDefinition { MinLevel = 5, MaxLevel = 5 }.BandT(9));
        }

        [Fact]
        public void RoundPolicyNeedsBothTeamsNamesTheWinnerAndNeverFiresANegativeDeadline()
        {
            // Elimination needs the leading flag and nonzero first and third counts, and the last
            // case shows that is not sufficient when all four counts are 1.
            Assert.False(RoundPolicy.Eliminated(false, 1, 0, 1, 1));
            Assert.False(RoundPolicy.Eliminated(true, 0, 0, 1, 1));
            Assert.False(RoundPolicy.Eliminated(true, 1, 0, 0, 0));
            Assert.True(RoundPolicy.Eliminated(true, 1, 0, 1, 1));
            Assert.True(RoundPolicy.Eliminated(true, 1, 1, 1, 0));
            Assert.False(RoundPolicy.Eliminated(true, 1, 1, 1, 1));
            // Winner gives 3 for (0,0), 1 for (1,0) and 2 for (0,1).
            Assert.Equal(new byte[] { 3, 1, 2 }, new[] { RoundPolicy.Winner(0, 0), RoundPolicy.Winner(1, 0), RoundPolicy.Winner(0, 1) });
            // Due fires once the first value reaches the second, inclusive, and never when the
            // second is negative.
            Assert.False(RoundPolicy.Due(100f, -1f));
            Assert.False(RoundPolicy.Due(4f, 5f));
            Assert.True(RoundPolicy.Due(5f, 5f));
        }

        [Fact]
        public void TheProgressStoreFallsBackToTheBackupAndNeverBacksUpADamagedFile()
        {
            var dir = Directory.CreateTempSubdirectory("fvh-store").FullName;
            // The file name is 64 lowercase hex characters plus .json, the boolean argument
            // changes the path, and a missing file reads as round 1.
            var path = ProgressStore.PathFor(dir, "World", true);
            Assert.Matches("^[0-9a-f]{64}\\.json$", Path.GetFileName(path));
            Assert.NotEqual(path, ProgressStore.PathFor(dir, "World", false));
            Assert.Equal(1, ProgressStore.Read(path).Round);

            ProgressStore.Write(path, new SavedMatch { Round = 4 });
            // The second write moves round 4 into the .bak copy.
            ProgressStore.Write(path, new SavedMatch { Round = 5 });
            Assert.Equal(4, ProgressStore.Read(path + ".bak").Round);
            File.WriteAllText(path, "{ damaged");
            // With the main file damaged, Read falls back to the backup's round 4, and the next
            // write leaves the backup at 4 rather than copying the damaged file over it.
            Assert.Equal(4, ProgressStore.Read(path).Round);
            ProgressStore.Write(path, new SavedMatch { Round = 6 });
            Assert.Equal(4, ProgressStore.Read(path + ".bak").Round);
            File.WriteAllText(path, "{ damaged");
            File.WriteAllText(path + ".bak", "[]");
            // When neither file parses, Read throws IOException.
            Assert.Throws<IOException>(() => ProgressStore.Read(path));
        }

        [Fact]
        public void ASavedFishIsValidatedWhenItIsApplied()
        {
            World.Run("wait 0.01");
            var r = new FishRuntime();
            new SavedFish
            {
                // Level 50 is clamped to pike_young's 11, path 3 becomes None, unknown mutation 99
                // is dropped, Sonar's 5 stacks fall to 1, and hp -4 becomes 0.
                Skin = "pike_young", Level = 50, Path = 3, MutationIds = new[] { (int)MutationId.Sonar, 99 }, MutationStacks = new[] { 5, 2 },
                PendingMutations = new[] { 99, 0, 1, 2, 3 }, PendingSkins = new[] { "nope", "minnow", "pike_young", "eel_young", "gar_armored" }, Hp = -4,
            }.Apply(r);
            Assert.Equal((11, EvolutionPath.None, 1, 0), (r.Level, r.Path, r.StackOf(MutationId.Sonar), r.LastHealth));
            Assert.Single(r.Stacks);
            // Unknown ids and skins are dropped from the pending lists, and only the first three
            // valid entries are kept.
            Assert.Equal(new[] { (MutationId)0, (MutationId)1, (MutationId)2 }, r.PendingChoice);
            Assert.Equal(new[] { "minnow", "pike_young", "eel_young" }, r.PendingSkinChoice);

            new SavedFish { Skin = "unknown", Level = 50, Path = 2, PendingPath = true }.Apply(r);
            // An unknown skin becomes the start skin with level 50 clamped to 5, path 2 is
            // Intelligence, and the pending path choice is cleared.
            Assert.Equal((SkinCatalog.StartSkin.Id, 5, EvolutionPath.Intelligence, false), (r.SkinId, r.Level, r.Path, r.PendingPathChoice));
            new SavedFish { Skin = "mind_crab", Level = 1, Path = 1 }.Apply(r);
            // For mind_crab, saved level 1 comes out as 50 and the path stays Intelligence instead
            // of taking the saved 1.
            Assert.Equal((50, EvolutionPath.Intelligence), (r.Level, r.Path));
        }

        /// <summary>
        /// Reads the private static island set through reflection.
        /// </summary>
        private static HashSet<int> Wanted() =>
            (HashSet<int>)typeof(IslandRetention).GetField("_wanted", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void ResidencyListsAreAppliedOnlyWhenWholeAndOnlyOnClients()
        {
            World.Fresh("wait 1.1");
            var own = Wanted();
            // While hosting, a received list is ignored and the set object stays the same.
            IslandRetention.Receive(new S2C_IslandResidency { Current = 0, Builds = "1,2" });
            Assert.Same(own, Wanted());
            World.Run("stop");
            // After stop, lists that fail to parse or do not contain Current leave the set null;
            // only "1,2" with Current 1 is taken.
            IslandRetention.Receive(new S2C_IslandResidency { Current = 0, Builds = "1,x" });
            Assert.Null(Wanted());
            IslandRetention.Receive(new S2C_IslandResidency { Current = 0, Builds = "2,3" });
            Assert.Null(Wanted());
            IslandRetention.Receive(new S2C_IslandResidency { Current = 1, Builds = "2,4" });
            Assert.Null(Wanted());
            IslandRetention.Receive(new S2C_IslandResidency { Current = 1, Builds = "1,2" });
            Assert.Equal(new HashSet<int> { 1, 2 }, Wanted());
        }

        [Fact]
        public void IslandsAreRetainedForTenSecondsAndOnlyRealPositionsAreResident()
        {
            // Either flag keeps an island, otherwise it stays while the first time is less than 10
            // past the second, so 9.9 keeps it and 10 drops it.
            Assert.True(IslandRetention.Retain(true, false, 100f, 0f));
            Assert.True(IslandRetention.Retain(false, true, 100f, 0f));
            Assert.True(IslandRetention.Retain(false, false, 9.9f, 0f));
            Assert.False(IslandRetention.Retain(false, false, 10f, 0f));
            World.Fresh("wait 0.1");
            // On the fresh host z 150 counts as resident and z 170 does not, and NaN or infinite
            // coordinates are never resident.
            Assert.True(IslandRetention.PositionResident(new Vector3(0f, 0f, 150f)));
            Assert.False(IslandRetention.PositionResident(new Vector3(0f, 0f, 170f)));
            Assert.False(IslandRetention.PositionResident(new Vector3(float.NaN, 0f, 0f)));
            Assert.False(IslandRetention.PositionResident(new Vector3(0f, float.PositiveInfinity, 0f)));
        }

        /// <summary>
        /// Yields a single frame, standing in for a travel that ends on its next step.
        /// </summary>
        private static IEnumerator OneFrame() { yield return null; }

        [Fact]
        public void ATravelRequestedDuringTravelRunsOnceTheTravelEnds()
        {
            World.Fresh("wait 0.1");
            var travel = IslandRetention.TrackTravel(OneFrame());
            // The first MoveNext starts the tracked travel, so Queue(2) returns false and holds
            // the request.
            travel.MoveNext();
            Assert.False(IslandRetention.Queue(2));
            // Once the travel is drained and frames pass, the held request has moved to island 2,
            // and with no travel running Queue returns true.
            while (travel.MoveNext()) { }
            World.Run("wait 0.5");
            Assert.Equal(2, OnlineIslandManager.CurIsland);
            Assert.True(IslandRetention.Queue(1));
        }
    }
}
