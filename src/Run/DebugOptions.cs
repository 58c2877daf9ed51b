/*
 * Holds the debug switches and runs their features. Load copies the switches from settings and
 * forces each one off unless debug is unlocked. CheatCodeEntered reads key-down states that last
 * one frame, so it sees presses only if called every frame. Tick toggles flight on F9 and sets
 * invincibility, LateTick moves the flying hero after her own update, and the Harmony postfix
 * finishes any enemy a hit leaves alive.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BossRush.Run
{
    // Debug options unlocked by a directional cheat code: one-shot kills, invincibility and free flight.
    internal static class DebugOptions
    {
        public static bool Unlocked;
        public static bool OneShot;
        public static bool Invincible;
        public static bool Flight;

        private static readonly int[] Code = { 0, 1, 0, 1, 2, 3, 2, 3 }; // up down up down left right left right
        /// <summary>
        /// Number of Code steps matched so far.
        /// </summary>
        private static int _codeAt;
        private static int _lastDir = -1;
        private static float _lastAt;

        public static void Load()
        {
            var s = BossRushStorage.LoadSettings();
            Unlocked = s.debugUnlocked;
            OneShot = Unlocked && s.debugOneShot;
            Invincible = Unlocked && s.debugInvincible;
            Flight = Unlocked && s.debugFlight;
            KeepPreamble = new HashSet<string>(s.keepPreamble ?? new List<string>());
            SetFlying(Flight);
        }

        public static bool CheatCodeEntered()
        {
            var input = ManagerSingleton<InputHandler>.Instance;
            var actions = input ? input.inputActions : null;
            // With several directions pressed in one frame, up wins over down, down over left, and
            // left over right.
            int dir =
                (actions != null && actions.Up.WasPressed) || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W) ? 0 :
                (actions != null && actions.Down.WasPressed) || Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.S) ? 1 :
                (actions != null && actions.Left.WasPressed) || Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A) ? 2 :
                (actions != null && actions.Right.WasPressed) || Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D) ? 3 :
                -1;
            if (dir < 0) return false;

            // ignore key repeat
            if (dir == _lastDir && Time.unscaledTime - _lastAt < 0.15f) return false;
            // A repeat of the same direction within 0.15 s was dropped above, but a different
            // direction always counts, so fast up, down taps are kept.
            _lastDir = dir;
            _lastAt = Time.unscaledTime;

            // A wrong direction restarts the count at 1 if it is itself the first step, up, and at
            // 0 otherwise. After up, down, up, up the count is 1.
            _codeAt = dir == Code[_codeAt] ? _codeAt + 1 : dir == Code[0] ? 1 : 0;
            Plugin.Log.LogInfo($"Boss Rush: cheat code {_codeAt}/{Code.Length}");
            if (_codeAt < Code.Length) return false;
            _codeAt = 0; // so an abandoned attempt cannot combine with part of a later one
            return true;
        }

        /// <summary>
        /// Handle on the hero's col2d field; SetHeroPhysics skips the collider when this is null.
        /// </summary>
        static readonly FieldInfo HeroCollider = HarmonyLib.AccessTools.Field(typeof(HeroController), "col2d");

        public static bool Flying { get; private set; }
        /// <summary>
        /// _flyPos is where flight holds the hero, and _lastSet is where LateTick last put her,
        /// used to spot moves made by anything else.
        /// </summary>
        static Vector3 _flyPos, _lastSet;
        static string _flyScene;

        public static void SetFlying(bool on)
        {
            if (Flying == on) return;
            Flying = on;
            _flyScene = null;
            var hero = HeroController.instance;
            if (!on && hero) SetHeroPhysics(hero, true); // hand the character back with it on
            Plugin.Log.LogInfo("Boss Rush: flight " + (on ? "on" : "off"));
        }

        // Turns the hero's collider and gravity on or off together.
        static void SetHeroPhysics(HeroController hero, bool on)
        {
            if (HeroCollider?.GetValue(hero) is Collider2D col && col.enabled != on) col.enabled = on;
            if (hero.IsGravityApplied != on) hero.AffectedByGravity(on);
        }

        // Runs after the hero has finished her frame, so it is the last thing to move her.
        public static void LateTick()
        {
            if (!Flying) return;
            var gm = GameManager.SilentInstance;
            var hero = HeroController.instance;
            if (!BossRushRun.Active || !gm || !hero) { SetFlying(false); return; }
            if (gm.GameState != GlobalEnums.GameState.PLAYING || gm.IsInSceneTransition || hero.cState.dead || gm.isPaused)
            {
                _flyScene = null; // re-take the position when she comes back
                return;
            }

            var pos = hero.transform.position;
            // Something else may already have moved her, and that is where flight continues from.
            if (_flyScene != gm.GetSceneNameString() || Vector2.Distance(pos, _lastSet) > 2f)
            {
                // A new scene, or the hero more than 2 units from where flight last set her,
                // restarts flight from where she now is.
                _flyScene = gm.GetSceneNameString();
                _flyPos = pos;
            }

            var actions = gm.inputHandler ? gm.inputHandler.inputActions : null;
            var dir = actions == null ? Vector2.zero : new Vector2(
                (actions.Right.IsPressed ? 1 : 0) - (actions.Left.IsPressed ? 1 : 0),
                (actions.Up.IsPressed ? 1 : 0) - (actions.Down.IsPressed ? 1 : 0));
            // Holding dash raises the speed from 18 to 45 units a second. The normalized direction
            // keeps diagonals at that speed, about 12.7 per axis at 18.
            float speed = actions != null && actions.Dash.IsPressed ? 45 : 18;
            _flyPos += (Vector3)(dir.normalized * speed * Time.deltaTime);

            hero.transform.position = _flyPos;
            // Zeroed velocity and physics switched off keep the body from adding its own motion to
            // the set position.
            if (hero.Body) hero.Body.linearVelocity = Vector2.zero;
            SetHeroPhysics(hero, false);
            _lastSet = _flyPos;
        }

        public static HashSet<string> KeepPreamble = new HashSet<string>();

        public static void Tick()
        {
            if (Unlocked && BossRushRun.Active && Input.GetKeyDown(KeyCode.F9)) SetFlying(!Flying);
            // Keeps the hero invincible during a run while the option is on, and once the boss is down.
            if (!BossRushRun.Active || (!Invincible && !FightControl.PostDefeat)) return;
            var gm = GameManager.instance;
            // Set every frame, so it stays on if something else clears it; nothing here sets it
            // back to false.
            if (gm && gm.playerData != null) gm.playerData.isInvincible = true;
        }

        [HarmonyLib.HarmonyPatch(typeof(HealthManager), nameof(HealthManager.TakeDamage), typeof(HitInstance))]
        static class OneShotPatch
        {
            static void Postfix(HealthManager __instance)
            {
                // After the game applies a hit, any enemy still alive loses all its remaining hp
                // through ApplyUnscaled, which skips the boss HP scaling so the full amount lands.
                if (!OneShot || !BossRushRun.Active || !__instance || __instance.isDead || __instance.hp <= 0) return;
                Difficulty.ApplyUnscaled(__instance, __instance.hp);
            }
        }
    }
}
