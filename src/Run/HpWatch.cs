/*
 * Watches the boss's health during a fight. When a boss body has run out of health but the stage
 * has not counted the boss as beaten for a few seconds, the fight has stuck: Warning then holds a
 * line for the timer HUD that says so and names the skip key. Reset clears it for a new stage.
 */
using System.Linq;
using UnityEngine;

namespace BossRush.Run
{
    internal static class HpWatch
    {
        /// <summary>Seconds a boss may sit at no health before the warning shows.</summary>
        private const float Grace = 5f;
        private static float _emptySince = -1f;

        /// <summary>The warning to show, or "" while the fight looks sound.</summary>
        public static string Warning { get; private set; } = "";

        public static void Reset()
        {
            _emptySince = -1f;
            Warning = "";
        }

        public static void Tick()
        {
            var boss = BossRushRun.Current;
            bool empty = !FightControl.PostDefeat && boss != null
                && ArenaSpawn.RoomEnemies(boss).Any(h => Difficulty.IsBoss(h, boss) && h.hp <= 0);
            if (!empty) { Reset(); return; }
            if (_emptySince < 0f) _emptySince = Time.unscaledTime;
            Warning = Time.unscaledTime - _emptySince >= Grace ? Loc.T("hud.hp_warning", ("skip", TimerHud.SkipHint)) : "";
        }
    }
}
