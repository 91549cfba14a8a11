/*
 * Holds the fixed table of fish mutations. Each entry carries its category, an optional
 * evolution-path restriction, a minimum level, a stack limit, prerequisites, and a text builder
 * that turns a stack count into a tooltip line from live config values. The entries are created
 * once in a static array, indexed by id in a dictionary and looked up through Get. ApplyConfig
 * then overwrites stack limits and minimum levels on those same shared instances. It should
 * therefore run before any code that reads MaxStacks or MinEvolutionLevel, such as checkpoint
 * restore, which caps saved stacks against MaxStacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FishVsHunters.match
{
    /// <summary>
    /// Mutable per-mutation rules. The catalog shares one instance per id, so a write to any of
    /// these fields is seen by every caller of MutationCatalog.Get.
    /// </summary>
    internal sealed class MutationDefinition
    {
        public MutationId Id;
        public string DisplayName;
        public MutationCategory Category;
        /// <summary>None = any path; otherwise only that evolution may choose this.</summary>
        public EvolutionPath RequiredPath = EvolutionPath.None;
        /// <summary>
        /// Level gate. ApplyConfig replaces it for Regeneration, Bleed, Dash, Gigantism, Ram and
        /// BloodScent; the others keep 1 unless the table sets it, as TidalWave does with 70.
        /// </summary>
        public int MinEvolutionLevel = 1;
        /// <summary>
        /// Defaults to 1, which also makes IsUnlockOnly true, until the table or ApplyConfig raises
        /// it.
        /// </summary>
        public int MaxStacks = 1;
        /// <summary>
        /// Ids the fish must already own; ImprovedDash and ImprovedSonar list their base ability
        /// here.
        /// </summary>
        public MutationId[] Prerequisites = Array.Empty<MutationId>();
        /// <summary>
        /// Receives the stack count n and returns the tooltip. Most entries multiply a per-stack
        /// config value by n, so ThickSkin with 25 HP per stack shows +75 at n = 3.
        /// </summary>
        public Func<int, string> Describe;

        /// <summary>Stacks meaningless: the mutation's power is fixed, it just gates the active ability.</summary>
        public bool IsUnlockOnly => MaxStacks <= 1;
    }

    /// <summary>The data-driven mutation list. Stack limits and minimum levels are taken from config
    /// once via <see cref="ApplyConfig"/>.</summary>
    internal static class MutationCatalog
    {
        /// <summary>
        /// Declared before _byId because static initializers run in textual order, and BuildIndex
        /// reads All; placed after _byId, it would still be null there. Armor's text clamps with
        /// Mathf.Min, so with 10% per stack and a 50% cap, n = 7 shows 50 rather than 70. TidalWave
        /// computes its numbers inline: n = 2 gives radius 12 + 8 = 20 and damage 15 + 20 = 35.
        /// </summary>
        public static readonly IReadOnlyList<MutationDefinition> All = new[]
        {
            new MutationDefinition { Id = MutationId.ThickSkin, DisplayName = "Толстая кожа", Category = MutationCategory.Survival, Describe = n => $"+{Config.ThickSkinHpPerStack.Value * n:0} макс. ХП (стак {n})" },
            new MutationDefinition { Id = MutationId.Armor, DisplayName = "Броня", Category = MutationCategory.Survival, Describe = n => $"-{Mathf.Min(Config.ArmorPercentPerStack.Value * n, Config.ArmorCapPercent.Value):0}% входящего урона (стак {n})" },
            new MutationDefinition { Id = MutationId.Devourer, DisplayName = "Пожиратель", Category = MutationCategory.Survival, Describe = n => $"+{Config.DevourerHealPercentPerStack.Value * n:0}% макс. ХП при поедании рыбы (стак {n})" },
            new MutationDefinition { Id = MutationId.Regeneration, DisplayName = "Регенерация", Category = MutationCategory.Survival, Describe = n => $"+{Config.RegenerationHpPerTickPerStack.Value * n:0.#} ХП/сек вне боя (стак {n})" },
            new MutationDefinition { Id = MutationId.SharpTeeth, DisplayName = "Острые зубы", Category = MutationCategory.Offense, Describe = n => $"+{Config.SharpTeethDamagePerStack.Value * n:0} урона укуса (стак {n})" },
            new MutationDefinition { Id = MutationId.FastJaw, DisplayName = "Быстрая челюсть", Category = MutationCategory.Offense, Describe = n => $"-{Config.FastJawCooldownReductionPerStack.Value * n:0.##}с к перезарядке укуса (стак {n})" },
            new MutationDefinition { Id = MutationId.Bleed, DisplayName = "Кровотечение", Category = MutationCategory.Offense, Describe = n => $"Укус вызывает кровотечение: {Config.BleedDamagePerTick.Value * n:0} урона/сек на {Config.BleedDuration.Value:0}с (стак {n})" },
            new MutationDefinition { Id = MutationId.Predator, DisplayName = "Хищник", Category = MutationCategory.Offense, Describe = n => $"+{Config.PredatorBonusDamagePercentPerStack.Value * n:0}% урона по Hunter с ХП < {Config.PredatorHpThresholdPercent.Value:0}% (стак {n})" },
            new MutationDefinition { Id = MutationId.FastFins, DisplayName = "Быстрые плавники", Category = MutationCategory.Mobility, Describe = n => $"+{Config.FastFinsSpeedPerStack.Value * n:0.#} к скорости плавания (стак {n})" },
            new MutationDefinition { Id = MutationId.Maneuverability, DisplayName = "Манёвренность", Category = MutationCategory.Mobility, Describe = n => $"+{Config.ManeuverabilityTurnPerStack.Value * n:0} град/сек поворота (стак {n})" },
            new MutationDefinition { Id = MutationId.Dash, DisplayName = "Рывок", Category = MutationCategory.Mobility, MaxStacks = 1, Describe = n => "Разблокирует активную способность: [Q] мощный рывок вперёд" },
            new MutationDefinition { Id = MutationId.ImprovedDash, DisplayName = "Улучшенный рывок", Category = MutationCategory.Mobility, Prerequisites = new[] { MutationId.Dash }, Describe = n => $"-{Config.ImprovedDashCooldownReductionPerStack.Value * n:0.#}с к перезарядке рывка (стак {n})" },
            new MutationDefinition { Id = MutationId.Growth, DisplayName = "Рост", Category = MutationCategory.Size, Describe = n => $"+{Config.GrowthScalePerStack.Value * n * 100f:0}% размера, +ХП и дальность укуса, -{Config.GrowthTurnPenaltyPerStack.Value * n:0} град/сек манёвренности (стак {n})" },
            new MutationDefinition { Id = MutationId.Gigantism, DisplayName = "Гигантизм", Category = MutationCategory.Size, MaxStacks = 1, RequiredPath = EvolutionPath.Primal, Describe = n => $"+{Config.GigantismScaleBonus.Value * 100f:0}% размера разом, крупная цель, -{Config.GigantismTurnPenalty.Value:0} град/сек манёвренности" },
            new MutationDefinition { Id = MutationId.Ram, DisplayName = "Таран", Category = MutationCategory.Size, MaxStacks = 1, Describe = n => "Разблокирует: столкновение на скорости наносит урон и отбрасывает Hunter" },
            new MutationDefinition { Id = MutationId.Sonar, DisplayName = "Сонар", Category = MutationCategory.Hunting, MaxStacks = 1, Describe = n => "Разблокирует активную способность: [E] показывает расстояние до Hunters" },
            new MutationDefinition { Id = MutationId.ImprovedSonar, DisplayName = "Улучшенный сонар", Category = MutationCategory.Hunting, Prerequisites = new[] { MutationId.Sonar }, Describe = n => $"-{Config.ImprovedSonarCooldownReductionPerStack.Value * n:0}с перезарядка, +{Config.ImprovedSonarDurationBonusPerStack.Value * n:0}с длительность сонара (стак {n})" },
            new MutationDefinition { Id = MutationId.BloodScent, DisplayName = "Кровавый нюх", Category = MutationCategory.Hunting, MaxStacks = 1, Describe = n => $"Показывает направление на раненых (<{Config.BloodScentHpThresholdPercent.Value:0}% ХП) Hunters в радиусе {Config.BloodScentRange.Value:0}м" },
            new MutationDefinition { Id = MutationId.Manipulation, DisplayName = "Манипуляция", Category = MutationCategory.Hunting, MaxStacks = 3, RequiredPath = EvolutionPath.Intelligence, Describe = n => $"Лучшее обращение с предметами и оружием (стак {n})" },
            new MutationDefinition { Id = MutationId.TidalWave, DisplayName = "Приливная волна", Category = MutationCategory.Offense, MaxStacks = 3, MinEvolutionLevel = 70, RequiredPath = EvolutionPath.Primal, Describe = n => $"[R] волна: радиус {12 + n * 4}м, урон {15 + n * 10} (стак {n})" },
        };

        private static readonly Dictionary<MutationId, MutationDefinition> _byId = BuildIndex();

        /// <summary>
        /// Latch that makes ApplyConfig take effect once. Later calls return immediately, so config
        /// values changed afterwards are not read again.
        /// </summary>
        private static bool _configApplied;

        /// <summary>
        /// Maps each id to its definition. A duplicate id would overwrite the earlier entry rather
        /// than throw, because the indexer is used instead of Add.
        /// </summary>
        private static Dictionary<MutationId, MutationDefinition> BuildIndex()
        {
            var dict = new Dictionary<MutationId, MutationDefinition>();
            foreach (var def in All)
                dict[def.Id] = def;
            return dict;
        }

        /// <summary>
        /// Returns null for an id absent from the table. Callers such as SavedFish.Apply check for
        /// null to drop unknown saved ids.
        /// </summary>
        public static MutationDefinition Get(MutationId id)
            => _byId.TryGetValue(id, out var def) ? def : null;

        /// <summary>
        /// Copies limits from config onto the shared definitions. Every id fetched here is present
        /// in All, so none of these Get calls returns null. Values not touched here keep their
        /// table settings; Dash and Ram, for example, stay at one stack and only receive a level
        /// gate.
        /// </summary>
        public static void ApplyConfig()
        {
            if (_configApplied)
                return;
            _configApplied = true;
            Get(MutationId.ThickSkin).MaxStacks = Config.ThickSkinMaxStacks.Value;
            Get(MutationId.Armor).MaxStacks = Config.ArmorMaxStacks.Value;
            Get(MutationId.Devourer).MaxStacks = Config.DevourerMaxStacks.Value;
            Get(MutationId.Regeneration).MaxStacks = Config.RegenerationMaxStacks.Value;
            Get(MutationId.Regeneration).MinEvolutionLevel = Config.RegenerationMinLevel.Value;
            Get(MutationId.SharpTeeth).MaxStacks = Config.SharpTeethMaxStacks.Value;
            Get(MutationId.FastJaw).MaxStacks = Config.FastJawMaxStacks.Value;
            Get(MutationId.Bleed).MaxStacks = Config.BleedMaxStacks.Value;
            Get(MutationId.Bleed).MinEvolutionLevel = Config.BleedMinLevel.Value;
            Get(MutationId.Predator).MaxStacks = Config.PredatorMaxStacks.Value;
            Get(MutationId.FastFins).MaxStacks = Config.FastFinsMaxStacks.Value;
            Get(MutationId.Maneuverability).MaxStacks = Config.ManeuverabilityMaxStacks.Value;
            Get(MutationId.Dash).MinEvolutionLevel = Config.DashMinLevel.Value;
            Get(MutationId.ImprovedDash).MaxStacks = Config.ImprovedDashMaxStacks.Value;
            Get(MutationId.Growth).MaxStacks = Config.GrowthMaxStacks.Value;
            Get(MutationId.Gigantism).MinEvolutionLevel = Config.GigantismMinLevel.Value;
            Get(MutationId.Ram).MinEvolutionLevel = Config.RamMinLevel.Value;
            Get(MutationId.ImprovedSonar).MaxStacks = Config.ImprovedSonarMaxStacks.Value;
            Get(MutationId.BloodScent).MinEvolutionLevel = Config.BloodScentMinLevel.Value;
        }
    }
}
