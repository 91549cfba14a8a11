/*
 * Draws the match overlay with immediate-mode GUI, but only for a started client that has a local
 * player and a received roster. It shows a round box with the mode and a key hint, a host-only
 * mode button while paused, a winner banner, and either a restart countdown or a death notice.
 * Everything shown comes from NetHub's client state; only the button changes anything, through
 * RoundDirector.ToggleMode.
 */
using FishNet;
using FishVsHunters.match;
using FishVsHunters.net;
using UnityEngine;

namespace FishVsHunters.ui
{
    internal static class MatchHud
    {
        internal static void Draw()
        {
            if (!InstanceFinder.IsClientStarted || !Player.LocalPlayer || !NetHub.HasRoster)
                return;
            // The box sits 420 px from the right edge but never left of 10: a 1920-wide screen
            // gives 1500, a 400-wide screen gives 10.
            float x = Mathf.Max(10, Screen.width - 420);
            string mode = NetHub.ClientAutoRestart ? "Победы и новый раунд" : "Без побед · постоянный респавн";
            // Only the host sees the toggle key; clients are told that the host changes the mode.
            string key = InstanceFinder.IsServerStarted ? Config.ToggleRestartKey.Value + " — переключить режим" : "Режим меняет хост";
            GUI.Box(new Rect(x, 12, 408, 64), "Раунд " + NetHub.ClientRound + " · " + mode + "\n" + key);
            // GUI.Button returns true in the frame it is clicked, so the mode toggles once per
            // click, and only on a paused host.
            if (InstanceFinder.IsServerStarted && PauseManager.IsPaused &&
                GUI.Button(new Rect(x, 80, 408, 32), NetHub.ClientAutoRestart ? "Отключить победы: включить респавн" : "Включить победы и новый раунд"))
                FishVsHunters.match.RoundDirector.ToggleMode();

            byte winner = NetHub.ClientWinner;
            // Winner 0 means no result and no banner, 1 means the fish won, 2 means the hunters
            // won, and any other value means both teams died.
            string title = winner == 1 ? "РЫБЫ ПОБЕДИЛИ!" : winner == 2 ? "ОХОТНИКИ ПОБЕДИЛИ!" :
                winner == 0 ? null : "НИЧЬЯ — ОБЕ КОМАНДЫ ПОГИБЛИ";
            if (title != null)
            {
                var style = new GUIStyle(GUI.skin.box) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                GUI.Box(new Rect(Screen.width * .5f - 340, 100, 680, 78), title, style);
            }
            // A negative countdown means none is running, and a running countdown hides the death
            // notice; 2.3 seconds left shows as 3.
            if (NetHub.ClientCountdown >= 0)
                GUI.Box(new Rect(Screen.width * .5f - 200, 182, 400, 36), "Новый раунд через " + Mathf.CeilToInt(NetHub.ClientCountdown) + " сек.");
            else if (NetHub.LocalDead)
            {
                // In win mode the dead wait for the round to end; otherwise they respawn.
                string respawn = NetHub.ClientAutoRestart ? "Вы погибли. Ожидайте окончания раунда." : "Вы погибли. Возрождение через несколько секунд.";
                GUI.Box(new Rect(Screen.width * .5f - 220, Screen.height - 110, 440, 46), respawn);
            }
        }
    }
}
