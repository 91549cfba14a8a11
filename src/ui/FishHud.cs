/*
 * Draws the on-screen IMGUI HUD for one fish creature once Initialize has supplied its body and
 * controller. Each OnGUI pass draws the stats panel, then one choice panel (evolution path, or
 * otherwise the mutation and skin choices), then the sonar and blood-scent side panels, the
 * level-up banner and the crosshair. The stats panel must be drawn first because it records the
 * height that places the side panels below it. Styles and their two background textures are built
 * on the first draw and destroyed with the component, and the controller's level-up event starts a
 * timed banner.
 */
using UnityEngine;
using FishVsHunters.fish;
using FishVsHunters.match;

namespace FishVsHunters.ui
{
    internal class FishHud : MonoBehaviour
    {
        private Creature? _body;
        private FishController? _controller;

        /// <summary>
        /// Time.time after which the banner stops showing; 0 means it is hidden until the first
        /// level-up.
        /// </summary>
        private float _evolutionBannerUntil;
        private int _evolutionBannerLevel;
        // The side panels start 10 px below the stats panel, whose height grows with the skills.
        private float _sidePanelTop;

        /// <summary>
        /// All these styles are filled in together by EnsureStyles and stay null until the first
        /// OnGUI after Initialize.
        /// </summary>
        private GUIStyle? _panelStyle;
        private GUIStyle? _titleStyle;
        private GUIStyle? _lineStyle;
        private GUIStyle? _boldLineStyle;
        private GUIStyle? _bannerStyle;
        private GUIStyle? _crossStyle;
        private GUIStyle? _crossLabelStyle;
        private GUIStyle? _cardStyle;
        private GUIStyle? _cardNumberStyle;

        /// <summary>
        /// Subscribes to level-ups; the handler is removed in OnDestroy.
        /// </summary>
        public void Initialize(Creature body, FishController controller)
        {
            _body = body;
            _controller = controller;
            _controller.OnLevelUp += OnLevelUp;
        }

        private void OnDestroy()
        {
            if (_controller != null)
            {
                _controller.OnLevelUp -= OnLevelUp;
            }
            // The two background textures made in EnsureStyles belong to this HUD.
            if (_panelStyle != null)
            {
                Destroy(_panelStyle.normal.background);
                Destroy(_cardStyle!.normal.background);
            }
        }

        /// <summary>
        /// Example: reaching level 4 at Time.time 10 shows "УРОВЕНЬ 4" until 12.5. A second
        /// level-up in that window replaces the number and restarts the 2.5 s.
        /// </summary>
        private void OnLevelUp(int level)
        {
            _evolutionBannerLevel = level;
            _evolutionBannerUntil = Time.time + 2.5f;
        }

        private void EnsureStyles()
        {
            // Builds everything only once; each later call returns here.
            if (_panelStyle != null) return;
            // A 1×1 black texture at 0.6 alpha, stretched by GUI.Box into a translucent panel
            // background.
            var bg = new Texture2D(1, 1);
            bg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.6f));
            bg.Apply();
            _panelStyle = new GUIStyle { normal = { background = bg } };
            _titleStyle = new GUIStyle
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
            };
            _titleStyle.normal.textColor = Color.white;
            _lineStyle = new GUIStyle
            {
                fontSize = 15,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
            };
            _lineStyle.normal.textColor = Color.white;
            // Copies the plain line style, then changes it to bold and a gold-yellow colour for
            // highlighted lines.
            _boldLineStyle = new GUIStyle(_lineStyle) { fontStyle = FontStyle.Bold };
            _boldLineStyle.normal.textColor = new Color(1f, 0.85f, 0.3f);
            _bannerStyle = new GUIStyle
            {
                fontSize = 30,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
            };
            _bannerStyle.normal.textColor = new Color(1f, 0.85f, 0.2f);
            // The crosshair styles get no colour here; DrawCrosshair sets it every frame.
            _crossStyle = new GUIStyle
            {
                fontSize = 26,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
            };
            _crossLabelStyle = new GUIStyle
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
            };
            var cardBg = new Texture2D(1, 1);
            cardBg.SetPixel(0, 0, new Color(0.035f, 0.12f, 0.16f, 0.96f));
            cardBg.Apply();
            // Copies the panel style and then swaps in its own darker teal texture, so cards do
            // not reuse the panel background.
            _cardStyle = new GUIStyle(_panelStyle) { padding = new RectOffset(16, 16, 14, 14) };
            _cardStyle.normal.background = cardBg;
            _cardNumberStyle = new GUIStyle(_titleStyle) { fontSize = 30, alignment = TextAnchor.UpperCenter };
            _cardNumberStyle.normal.textColor = new Color(1f, 0.78f, 0.18f);
        }

        private void OnGUI()
        {
            // Draws nothing until Initialize has run.
            if (_body == null || _controller == null) return;
            EnsureStyles();

            // GUI.color is global IMGUI state, so it is reset to plain white before any drawing.
            GUI.color = Color.white;

            // Must come before DrawSonarReadout and DrawBloodScent, which read the _sidePanelTop
            // set here.
            DrawStatsPanel();
            // DrawPathChoice returns true whenever it drew, so the mutation and skin choices stay
            // hidden while a path choice is pending.
            if (!DrawPathChoice())
            {
                DrawPerkChoice();
                DrawSkinChoice();
            }
            DrawSonarReadout();
            DrawBloodScent();
            DrawEvolutionBanner();
            DrawCrosshair();
        }

        private void DrawStatsPanel()
        {
            var s = _controller.Stats;
            bool hasActive = s.DashUnlocked || s.SonarUnlocked;
            // The 11 fixed rows run from the title to size. A header row and one row per skill are
            // added only when dash or sonar is unlocked.
            int lineCount = 11 + (hasActive ? 1 + (s.DashUnlocked ? 1 : 0) + (s.SonarUnlocked ? 1 : 0) : 0);
            // Example: with both skills the count is 14, giving a height of 24·14+16 = 352, so the
            // side panels start at 20+352+10 = 382. With neither skill the height is 280 and they
            // start at 310.
            float height = 24 * lineCount + 16;
            var panel = new Rect(20, 20, 290, height);
            GUI.Box(panel, GUIContent.none, _panelStyle);
            _sidePanelTop = panel.y + height + 10;

            float ly = 28;
            // Each call draws one 24 px row and moves the cursor down. The first row starts at y
            // 28, 8 px inside the panel.
            void Line(string text, GUIStyle? style = null)
            {
                GUI.Label(new Rect(32, ly, 266, 24), text, style ?? _lineStyle);
                ly += 24;
            }

            Line("РЫБА", _titleStyle);
            Line($"Уровень: {_controller.Level} / {Config.MaxLevel}");
            Line($"Путь: {PathName(_controller.Path)}", _controller.AwaitingPathChoice ? _boldLineStyle : _lineStyle);
            Line($"Форма: {_controller.SkinDisplayName}", _controller.AwaitingSkinChoice ? _boldLineStyle : _lineStyle);
            // At the level cap the XP line shows a max marker. While a skin choice is pending it
            // shows a prompt instead of the next threshold.
            string xpLine = _controller.Level >= Config.MaxLevel
                ? $"Биомасса: {_controller.Xp} (МАКС)"
                : _controller.AwaitingSkinChoice
                    ? $"Биомасса: {_controller.Xp}  (нужен выбор формы)"
                    : $"Биомасса: {_controller.Xp} / {_controller.NextThreshold}";
            Line(xpLine);
            Line($"ХП: {_body._hp.Value} / {_body.MaxHp}");
            Line($"Броня: {s.ArmorPercent:0}%");
            Line($"Урон укуса: {s.BiteDamage:0}");
            float cd = _controller.BiteCooldownRemaining;
            // The bite row turns bold gold once the cooldown reaches zero.
            Line(cd > 0 ? $"Укус: {cd:0.0}с" : "Укус: ГОТОВ", cd > 0 ? _lineStyle : _boldLineStyle);
            Line($"Скорость: {s.SwimSpeed:0.0}");
            Line($"Размер: {s.Scale:0.00}x");
            if (hasActive)
            {
                Line("АКТИВНЫЕ:", _boldLineStyle);
                if (s.DashUnlocked)
                {
                    float dashCd = _controller.DashCooldownRemaining;
                    Line(dashCd > 0 ? $"[Q] Рывок — {dashCd:0.0}с" : "[Q] Рывок — ГОТОВ");
                }
                if (s.SonarUnlocked)
                {
                    float sonarCd = _controller.SonarCooldownRemaining;
                    Line(sonarCd > 0 ? $"[E] Сонар — {sonarCd:0.0}с" : "[E] Сонар — ГОТОВ");
                }
            }
        }

        private void DrawPerkChoice()
        {
            // A null pending choice means no mutation offer, so nothing is drawn.
            var choice = _controller.PendingChoice;
            if (choice == null) return;

            // The panel is capped at 900 px wide and shrinks to 20 px margins on narrower screens.
            // Its top sits at 56% of screen height.
            float pw = Mathf.Min(900, Screen.width - 40);
            const float ph = 250f;
            var panel = new Rect((Screen.width / 2f) - (pw / 2f), Screen.height * 0.56f, pw, ph);
            GUI.Box(panel, GUIContent.none, _panelStyle);

            var headerStyle = new GUIStyle(_titleStyle) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 22 };
            GUI.Label(new Rect(panel.x + 18f, panel.y + 8f, pw - 36f, 42f), "ЭВОЛЮЦИЯ! ВЫБЕРИ МУТАЦИЮ", headerStyle);

            var nameStyle = new GUIStyle(_lineStyle)
            {
                fontStyle = FontStyle.Bold,
                wordWrap = true,
                alignment = TextAnchor.UpperCenter,
                fontSize = 17,
            };
            nameStyle.normal.textColor = new Color(0.65f, 0.93f, 1f);
            var descStyle = new GUIStyle(_lineStyle)
            {
                wordWrap = true,
                alignment = TextAnchor.UpperCenter,
                fontSize = 14,
            };

            const float gap = 14f;
            const float sidePad = 18f;
            // Three equal cards fill the width between two 18 px side paddings and two 14 px gaps.
            // At pw 900 each card is (900−36−28)/3 ≈ 278.7 px wide.
            float cardWidth = (pw - sidePad * 2f - gap * 2f) / 3f;
            float cardY = panel.y + 42f + 10f;
            // Example: 250−42−24 = 184 px tall, which leaves 184−116 = 68 px for the description.
            float cardHeight = ph - 42f - 24f;

            for (int i = 0; i < choice.Length; i++)
            {
                var def = MutationCatalog.Get(choice[i]);
                // An id unknown to the catalog is skipped but keeps its slot, so the other cards
                // stay where their index places them.
                if (def == null) continue;
                int stack = _controller.StackOf(choice[i]);
                // Describes the stack the player would get by taking the mutation: at stack 2 it
                // describes stack 3. A missing Describe gives an empty text.
                string desc = def.Describe != null ? def.Describe(stack + 1) : "";
                var card = new Rect(panel.x + sidePad + i * (cardWidth + gap), cardY, cardWidth, cardHeight);
                GUI.Box(card, GUIContent.none, _cardStyle);
                GUI.Label(new Rect(card.x + 8f, card.y + 8f, card.width - 16f, 38f), (i + 1).ToString(), _cardNumberStyle);
                GUI.Label(new Rect(card.x + 12f, card.y + 50f, card.width - 24f, 48f), def.DisplayName, nameStyle);
                GUI.Label(new Rect(card.x + 12f, card.y + 105f, card.width - 24f, card.height - 116f), desc, descStyle);
            }
        }

        /// <summary>
        /// Any value other than the two named paths, such as no choice yet, shows a dash.
        /// </summary>
        private static string PathName(EvolutionPath p)
        {
            switch (p)
            {
                case EvolutionPath.Primal: return "ИНСТИНКТ";
                case EvolutionPath.Intelligence: return "РАЗУМ";
                default: return "—";
            }
        }

        private bool DrawPathChoice()
        {
            // Returns false when no path choice is pending, which lets OnGUI draw the other choice
            // panels instead.
            if (!_controller.AwaitingPathChoice) return false;

            float pw = 720f;
            float ph = 664f;
            var panel = new Rect((Screen.width / 2f) - (pw / 2f), Screen.height * 0.16f, pw, ph);
            GUI.Box(panel, GUIContent.none, _panelStyle);

            var headerStyle = new GUIStyle(_titleStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 22 };
            var choiceNameStyle = new GUIStyle(_lineStyle) { fontStyle = FontStyle.Bold, fontSize = 17 };
            choiceNameStyle.normal.textColor = new Color(1f, 0.85f, 0.3f);
            var descStyle = new GUIStyle(_lineStyle) { wordWrap = true };
            var warnStyle = new GUIStyle(_lineStyle) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            warnStyle.normal.textColor = new Color(1f, 0.5f, 0.4f);

            float ly = panel.y + 20;
            // Each call draws a 26 px row, and the indent narrows the row so it still ends at the
            // same right edge. The half-row gaps of 13 px between sections are added directly to
            // ly.
            void Line(string text, GUIStyle style, float indent = 0f)
            {
                GUI.Label(new Rect(panel.x + 20 + indent, ly, 680 - indent, 26), text, style);
                ly += 26;
            }

            Line("ВЫБЕРИ ПУТЬ ЭВОЛЮЦИИ", headerStyle);
            ly += 13;
            Line("[1]  ИНСТИНКТ", choiceNameStyle);
            Line("Совершенствуй тело. Стань вершиной пищевой цепи.", descStyle, 20);
            Line("• огромный размер   • здоровье   • природная броня", descStyle, 20);
            Line("• укус   • таран   • регенерация   • чудовищные формы", descStyle, 20);
            ly += 13;
            Line("[2]  РАЗУМ", choiceNameStyle);
            Line("Совершенствуй разум. Используй мир против своих врагов.", descStyle, 20);
            Line("• передвижение по суше   • взаимодействие с предметами", descStyle, 20);
            Line("• использование экипировки   • оружие   • техника", descStyle, 20);
            ly += 13;
            Line("ВЫБОР НЕОБРАТИМ", warnStyle);

            return true;
        }

        private void DrawSkinChoice()
        {
            if (!_controller.AwaitingSkinChoice) return;
            var choices = _controller.PendingSkinIndices;
            // The height starts at 0 and is set below once it is known whether any options have
            // arrived.
            var panel = new Rect((Screen.width / 2f) - 320, Screen.height * 0.40f, 640, 0);

            var headerStyle = new GUIStyle(_titleStyle) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            if (choices == null || choices.Count == 0)
            {
                panel.y = Screen.height * 0.5f;
                panel.height = 60f;
                GUI.Box(panel, GUIContent.none, _panelStyle);
                GUI.Label(panel, "ЭВОЛЮЦИЯ ДОСТУПНА — жди варианты...", headerStyle);
                return;
            }

            // Per skin: a button line followed by two stat lines.
            const float btnRow = 28.8f;
            const float statRow = 27.2f;
            float rowHeight = 96f;
            // Example: three skins give 64+96·3 = 352 px. That covers the 48 px header area plus
            // one 96 px row each.
            panel.height = 64f + rowHeight * choices.Count;
            GUI.Box(panel, GUIContent.none, _panelStyle);
            GUI.Label(new Rect(panel.x + 16, panel.y + 16, 608, 32), "ЭВОЛЮЦИЯ! ВЫБЕРИ НОВУЮ ФОРМУ", headerStyle);

            var btnStyle = new GUIStyle(_lineStyle) { fontStyle = FontStyle.Bold, wordWrap = true };
            var statStyle = new GUIStyle(_lineStyle) { wordWrap = true };

            for (int i = 0; i < choices.Count; i++)
            {
                float rowY = panel.y + 16 + 32 + rowHeight * i;
                var def = SkinCatalog.GetByIndex(choices[i]);
                if (def == null)
                {
                    // An unknown index still takes its row and number, so the numbers match
                    // positions in the list.
                    GUI.Label(new Rect(panel.x + 16, rowY, 608, 32f),
                        $"[{i + 1}]  (неизвестная форма)", btnStyle);
                    continue;
                }
                // Stats are evaluated at both ends of the skin's level range. HP, damage and size
                // are shown as min→max, while speed, armour, turn rate and mass are shown at the
                // minimum level only.
                var atMin = def.Evaluate(def.MinLevel);
                var atMax = def.Evaluate(def.MaxLevel);

                var btnRect = new Rect(panel.x + 16, rowY, 608, btnRow);
                GUI.Label(btnRect,
                    $"[{i + 1}]  {def.DisplayName}   (ур. {def.MinLevel}–{def.MaxLevel})", btnStyle);

                // Stat lines sit at one and two statRow steps (27.2 and 54.4 px) below the button
                // line and are indented 24 px.
                var hpRect = new Rect(panel.x + 16 + 24, rowY + statRow, 584, btnRow);
                GUI.Label(hpRect,
                    $"ХП {atMin.MaxHp:0}→{atMax.MaxHp:0}  ·  Урон {atMin.BiteDamage:0}→{atMax.BiteDamage:0}  ·  Скор {atMin.SwimSpeed:0.0}  ·  Броня {atMin.ArmorPercent:0}%",
                    statStyle);

                var scaleRect = new Rect(panel.x + 16 + 24, rowY + statRow * 2, 584, btnRow);
                GUI.Label(scaleRect,
                    $"Размер {atMin.Scale:0.0}→{atMax.Scale:0.0}x  ·  Поворот {atMin.TurnSpeedDegPerSec:0}°/с  ·  Масса {atMin.Mass:0}",
                    statStyle);
            }
        }

        private void DrawSonarReadout()
        {
            // Draws nothing while the controller reports no sonar lines.
            var lines = _controller.SonarLines;
            if (lines == null || lines.Count == 0) return;
            DrawSidePanel("СОНАР", lines, _sidePanelTop);
        }

        private void DrawBloodScent()
        {
            var lines = _controller.BloodScentLines;
            if (lines == null || lines.Count == 0) return;
            // The blood scent panel moves 130 px down, below the sonar panel, when sonar lines are
            // visible, and takes sonar's slot when they are not.
            float yOffset = (_controller.SonarLines != null && _controller.SonarLines.Count > 0) ? _sidePanelTop + 130 : _sidePanelTop;
            DrawSidePanel("КРОВАВЫЙ НЮХ", lines, yOffset);
        }

        private void DrawSidePanel(string title, System.Collections.Generic.IReadOnlyList<string> lines, float yPos)
        {
            // One 22 px row for the title plus one per line, plus 20 px of padding. Example: three
            // lines give 22·4+20 = 108 px.
            float height = 22 * (lines.Count + 1) + 20;
            var panel = new Rect(20, yPos, 280, height);
            GUI.Box(panel, GUIContent.none, _panelStyle);
            GUI.Label(new Rect(panel.x + 10, panel.y + 10, 260, 22), title, _boldLineStyle);
            for (int i = 0; i < lines.Count; i++)
            {
                GUI.Label(new Rect(panel.x + 10, panel.y + 10 + 22 * (i + 1), 260, 22), lines[i], _lineStyle);
            }
        }

        private void DrawEvolutionBanner()
        {
            // Drawn only until the time set in OnLevelUp; it has no background box.
            if (Time.time >= _evolutionBannerUntil) return;
            var rect = new Rect(Screen.width / 2f - 300, Screen.height * 0.18f, 600, 80);
            GUI.Label(rect, $"ЭВОЛЮЦИЯ!\nУРОВЕНЬ {_evolutionBannerLevel}", _bannerStyle);
        }

        private void DrawCrosshair()
        {
            // A null or empty aim label gives a white, slightly transparent cross. Any text turns
            // the cross red and prints the text 14 px below the screen centre.
            string? tag = _controller.AimLabel;
            bool tagged = !string.IsNullOrEmpty(tag);
            float cx = Screen.width / 2f;
            float cy = Screen.height / 2f;

            Color c = tagged ? new Color(1f, 0.25f, 0.2f) : new Color(1f, 1f, 1f, 0.85f);
            // The colour is written into the shared style each frame because it depends on the
            // current aim label.
            _crossStyle!.normal.textColor = c;
            GUI.Label(new Rect(cx - 16, cy - 16, 32, 32), "+", _crossStyle);

            if (tagged)
            {
                _crossLabelStyle!.normal.textColor = c;
                GUI.Label(new Rect(cx - 150, cy + 14, 300, 22), tag!, _crossLabelStyle);
            }
        }
    }
}
