/*
 * Changes damage during an active, unfinished run. Hits on the boss reach TryScale from the
 * rewritten rounding in HealthManager.TakeDamage and from prefixes on both ApplyExtraDamage
 * overloads. TryScale scales them by 10 / bossHp and carries leftover fractions per target until
 * ResetStage. Hero hits open a hit state in the TakeDamage and DoSpecialDamage prefixes, which the
 * TakeHealth, tool and bell patches read while it lasts, and each finalizer closes it. With
 * Tracking on, Seen collects per-name totals.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BossRush.Run
{
    // The run's difficulty settings: damage to the boss scaled by the boss HP setting, extra hazard damage
    // and one-hit death for the hero.
    internal static class Difficulty
    {
        internal const int BossSizedHp = 100; // below this a HealthManager is never treated as the boss
        internal const int DummyHp = 50000;   // at or above this only the boss's listed end objects count

        /// <summary>
        /// Set only inside ApplyUnscaled, so the ApplyExtraDamage prefixes let that call through
        /// unchanged.
        /// </summary>
        static bool _unscaled;
        const int Unscaled = -1;    // Track marker: hit left unscaled
        const int ScriptedKill = -2; // Track marker: hit that ends the boss, left to the game

        public static bool Tracking;
        public static readonly Dictionary<string, DamageLog> Seen = new Dictionary<string, DamageLog>();
        /// <summary>
        /// Fraction of a point owed to each target, keyed by the HealthManager the damage is sent
        /// to.
        /// </summary>
        static readonly Dictionary<HealthManager, float> Carry = new Dictionary<HealthManager, float>();

        /// <summary>
        /// Null outside an active, unfinished run with a save, and each patch here then leaves the
        /// game's behavior alone.
        /// </summary>
        static DifficultySettings Run => BossRushRun.Active && BossRushRun.Save != null && !BossRushRun.Finished
            ? BossRushRun.Save.difficulty
            : null;

        // Clears the carried fractions between stages.
        public static void ResetStage() => Carry.Clear();

        public static bool HitHookInstalled { get; private set; }

        // Deals damage that bypasses the boss HP scaling.
        public static void ApplyUnscaled(HealthManager h, int amount)
        {
            _unscaled = true;
            try { h.ApplyExtraDamage(amount); } finally { _unscaled = false; }
        }

        // In the current boss's room, not an NPC, not part of a starter wave and big enough to be a boss;
        // very large ones only when listed among the boss's end objects.
        public static bool IsBoss(HealthManager h, BossDef boss) =>
            h && boss != null && ArenaSpawn.InRoom(h.gameObject.scene, boss) && h.name != "NPC" &&
            !FightControl.InStarterWave(h) && FightControl.MaxHp(h) >= BossSizedHp &&
            (FightControl.MaxHp(h) < DummyHp || FightControl.EndObjects(boss).Contains(h.name));

        // Scales one hit by 10 / bossHp, carrying what did not fit in a whole point to the next hit on the
        // same target. A bossHp of 10 leaves every hit exactly as it is.
        static bool TryScale(float damage, HealthManager target, HealthManager hit, out int dealt)
        {
            dealt = 0;
            var run = Run;
            // Any of these leaves the hit to the game: no run, an ApplyUnscaled call, a bossHp of
            // 10, no damage, no target, or FightControl.PostDefeat set.
            if (run == null || _unscaled || run.bossHp == 10 || damage <= 0f || !target || FightControl.PostDefeat) return false;

            var boss = BossRushRun.Current;
            // The target is the object the damage is sent to; when that is not the boss, the hit object may be.
            if (!IsBoss(target, boss))
            {
                // Unless the target is the boss, the hit object must be a different object that is
                // the boss; otherwise the hit is logged as unscaled.
                if (hit == target || !IsBoss(hit, boss)) { Track(target, damage, Unscaled); return false; }
            }

            // A hit that ends the boss by itself is left to the game.
            if (damage >= FightControl.MaxHp(target)) { Track(target, damage, ScriptedKill); return false; }

            if (!Carry.TryGetValue(target, out float stored)) stored = 0f;
            // A lower bossHp means more damage. At bossHp 20 a hit of 7 gives 3.5, so 3 lands and
            // 0.5 carries, and the next 7 gives 4.0 and lands 4. At bossHp 5 a hit of 7 gives 14.
            float exact = damage * 10f / run.bossHp + stored;
            // an exactly-sized hit lands as itself despite float error
            dealt = Mathf.FloorToInt(exact + 0.0001f);
            // The max with 0 drops the small negative carry that the 0.0001 nudge can leave, as
            // when 2.99995 deals 3.
            Carry[target] = Mathf.Max(0f, exact - dealt);
            Track(target, damage, dealt);
            return true;
        }

        // Replaces the rounding of the stock damage sum in HealthManager.TakeDamage.
        public static int ScaleHit(float damage, HealthManager self)
        {
            // When the object sends its damage elsewhere, that receiver becomes the target, while
            // self stays the hit object for TryScale.
            var target = self && self.SendDamageTo ? self.SendDamageTo : self; // carry lives on the object damage is sent to
            // A hit that TryScale declines is rounded as the stock code did, so its result is
            // unchanged.
            return TryScale(damage, target, self, out int dealt) ? dealt : Mathf.RoundToInt(damage);
        }

        // What the scaling did against each target, by name, for tuning.
        internal class DamageLog
        {
            public float raw; public int dealt, scaled;            // scaled hits
            public float rawUnscaled; public int unscaled;          // hits left unscaled
            public int scripted;                                    // hits that ended the boss
            public int maxHp;
        }

        // Finds the one Mathf.RoundToInt(... * Multiplier) in TakeDamage and routes it through ScaleHit,
        // passing the HealthManager along.
        [HarmonyPatch(typeof(HealthManager), nameof(HealthManager.TakeDamage), typeof(HitInstance))]
        static class HitPatch
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var round = AccessTools.Method(typeof(Mathf), nameof(Mathf.RoundToInt), new[] { typeof(float) });
                var mult = AccessTools.Field(typeof(HitInstance), nameof(HitInstance.Multiplier));
                var list = instructions.ToList();
                int n = 0;
                // Starting at 2 keeps list[i - 2] in range. The match is a Multiplier load, then a
                // multiply, then the RoundToInt call.
                for (int i = 2; i < list.Count; i++)
                {
                    if (!list[i].Calls(round) || list[i - 1].opcode != OpCodes.Mul) continue;       // stock damage sum
                    if (!list[i - 2].LoadsField(mult, false)) continue;                             // multiplier only
                    list[i].operand = AccessTools.Method(typeof(Difficulty), nameof(ScaleHit), new[] { typeof(float), typeof(HealthManager) });
                    // Loading this just before the call puts the HealthManager after the float
                    // product on the stack, matching ScaleHit's parameter order. The i++ steps
                    // past the moved call so it is not matched again.
                    list.Insert(i, new CodeInstruction(OpCodes.Ldarg_0));
                    n++; i++;
                }
                HitHookInstalled = n == 1;
                if (n != 1) Plugin.Log.LogError($"Boss Rush: boss HP hook found {n} damage sums in HealthManager.TakeDamage (expected 1); hits are not scaled");
                return list;
            }
        }

        [HarmonyPatch(typeof(HealthManager), nameof(HealthManager.ApplyExtraDamage), typeof(int))]
        static class ExtraDamagePatch
        {
            static void Prefix(HealthManager __instance, ref int damageAmount)
            {
                // Here the HealthManager is both target and hit object.
                if (TryScale(damageAmount, __instance, __instance, out int dealt)) damageAmount = dealt;
            }
        }

        [HarmonyPatch(typeof(HealthManager), nameof(HealthManager.ApplyExtraDamage), typeof(HitInstance))]
        static class ExtraHitPatch
        {
            static void Prefix(HealthManager __instance, ref HitInstance hitInstance)
            {
                if (TryScale(hitInstance.DamageDealt, __instance, __instance, out int dealt)) hitInstance.DamageDealt = dealt;
            }
        }

        static void Track(HealthManager target, float raw, int dealt)
        {
            if (!Tracking || !target) return;
            // Logs by object name, so objects sharing a name pool into one entry, and maxHp keeps
            // the largest seen.
            if (!Seen.TryGetValue(target.name, out var log)) Seen[target.name] = log = new DamageLog();
            log.maxHp = System.Math.Max(log.maxHp, FightControl.MaxHp(target));
            if (dealt == Unscaled) { log.unscaled++; log.rawUnscaled += raw; return; }
            if (dealt == ScriptedKill) { log.scripted++; return; }
            log.scaled++; log.raw += raw; log.dealt += dealt;
        }

        // ---- ONE-HIT DEATH ---------------------------------------------------------------------------
        // While the hero is being hit, the health taken is raised by the extra hazard damage and, for a
        // lethal hit, to more than all of her health.
        static int _hitDepth, _extra;
        static bool _lethal;

        static void EnterHit(bool lethal, int extra)
        {
            if (_hitDepth++ > 0) return; // a nested hit keeps the outer hit's settings
            _lethal = lethal;
            _extra = extra;
        }
        static void LeaveHit()
        {
            if (--_hitDepth > 0) return;
            // Setting 0 also puts the count back to 0 after a LeaveHit with no matching EnterHit.
            _hitDepth = 0; _lethal = false; _extra = 0;
        }

        [HarmonyPatch(typeof(HeroController), nameof(HeroController.TakeDamage))]
        static class HeroHitPatch
        {
            static void Prefix(int damageAmount, GlobalEnums.HazardType hazardType)
            {
                var s = Run;
                bool lethal = s != null && damageAmount > 0;
                // Extra damage needs a run, positive damage and a hazard type of SPIKES or the
                // value 8. One-hit death also needs the oneHitDeath setting.
                bool hazard = lethal && (hazardType == GlobalEnums.HazardType.SPIKES || hazardType == (GlobalEnums.HazardType)8);
                EnterHit(lethal && s.oneHitDeath, hazard ? s.extraDamage : 0);
            }
            /// <summary>
            /// Harmony runs finalizers whether TakeDamage returns or throws, so the depth is
            /// unwound either way.
            /// </summary>
            static void Finalizer() => LeaveHit();
        }

        [HarmonyPatch(typeof(HeroController), nameof(HeroController.DoSpecialDamage))]
        static class HeroSpecialDamagePatch
        {
            static void Prefix(int damageAmount, bool canDie)
            {
                var s = Run;
                var pd = PlayerData.instance;
                // Hits the game marks as unable to kill, or taken while invincible, stay normal,
                // and this path never adds hazard damage.
                EnterHit(s != null && s.oneHitDeath && canDie && damageAmount > 0 && pd != null && !pd.isInvincible, 0);
            }
            static void Finalizer() => LeaveHit();
        }

        // Adds the extra damage and, for a lethal hit, takes all health including blue health.
        [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.TakeHealth))]
        [HarmonyPriority(Priority.First)]
        static class TakeHealthPatch
        {
            /// <summary>
            /// Priority.First puts this prefix ahead of lower-priority TakeHealth prefixes, which
            /// then see the raised amount.
            /// </summary>
            static void Prefix(PlayerData __instance, ref int amount)
            {
                if (_hitDepth == 0 || amount <= 0) return;
                // Clearing extra after use keeps a second TakeHealth in the same hit from adding
                // it again.
                if (_extra > 0) { amount += _extra; _extra = 0; }
                // With 5 health and 2 blue health, any lethal amount becomes at least 8.
                if (_lethal) amount = System.Math.Max(amount, __instance.health + __instance.healthBlue + 1);
            }
        }

        // During a lethal hit the tools that could save the hero count as not equipped.
        [HarmonyPatch(typeof(ToolItem), nameof(ToolItem.IsEquipped), MethodType.Getter)]
        static class SavingToolsPatch
        {
            static void Postfix(ToolItem __instance, ref bool __result)
            {
                // Applies only while a lethal hit is open, and only to tools reported as equipped.
                if (!_lethal || !__result) return;
                if (__instance == GlobalSettings.Gameplay.LuckyDiceTool || __instance == GlobalSettings.Gameplay.FracturedMaskTool)
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(HeroController), nameof(HeroController.WillDoBellBindHit), typeof(bool))]
        static class BellBlockPatch
        {
            static bool Prefix(ref bool __result)
            {
                if (!_lethal) return true;
                __result = false;
                return false;
            }
        }
    }
}
