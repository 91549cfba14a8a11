/*
 * Runs the example host twice in a temporary directory. The checks are that a first load writes a
 * complete config file, that edits to that file are used on the next load, and that every Harmony
 * patch class in the plugin is applied. The first run only quits, which is enough to create the
 * config; the second uses the edited role key and start skin.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace FishVsHunters.Tests
{
    [Collection("plugin")]
    public class LoadTests
    {
        [Fact]
        public void Job1_LoadWritesConfigUsesEditedValueAndAppliesEveryPatch()
        {
            var dir = Directory.CreateTempSubdirectory("fvh-load").FullName;
            var first = World.RunExample(dir, "quit");
            Assert.Contains("Fish vs Hunters v0.8.7 loaded. Role key: F6; host round-mode key: F11.", first);

            var cfgPath = Path.Combine(dir, "BepInEx", "config", "com.fishvshunters.mod.cfg");
            var cfg = File.ReadAllText(cfgPath);
            foreach (var section in new[] { "Match", "Fish", "Movement", "Bite", "Camera", "Prey", "Evolution", "Balance",
                "Mutation.Survival", "Mutation.Offense", "Mutation.Mobility", "Mutation.Size", "Mutation.Hunting",
                "Ability.Dash", "Ability.Sonar", "Ability.Ram", "Debug" })
                Assert.Contains("[" + section + "]", cfg);
            // Counts the public static ConfigEntry fields of Config and expects exactly that many
            // lines starting with a name and " = ", so each entry is written once.
            int entries = typeof(match.Config).GetFields(BindingFlags.Static | BindingFlags.Public)
                .Count(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>));
            Assert.Equal(entries, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);

            // Edits the saved file in place; the second run must announce F7 as the role key and,
            // after F7 is pressed, show a pike creature owned by connection 0.
            File.WriteAllText(cfgPath, cfg.Replace("StartSkinId = minnow", "StartSkinId = pike_young").Replace("BecomeFishKey = F6", "BecomeFishKey = F7"));
            var second = World.RunExample(dir, "host", "wait 0.2", "key F7", "wait 0.5", "state", "quit");
            Assert.Contains("Role key: F7;", second);
            Assert.Matches(@"creature pike #\d+ .*owner=conn#0 .*FishController", second);

            World.Run("wait 0.1");
            // Collects the declaring types of every prefix, postfix and transpiler registered
            // under the plugin's Harmony id; each class in the patches namespace carrying a
            // HarmonyPatch attribute must be among them.
            var patchOwners = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers))
                .Where(p => p.owner == Plugin.Guid)
                .Select(p => p.PatchMethod.DeclaringType)
                .ToHashSet();
            var patchClasses = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.Namespace == "FishVsHunters.patches" && t.GetCustomAttributes<HarmonyPatch>().Any());
            Assert.All(patchClasses, t => Assert.Contains(t, patchOwners));
        }
    }
}
