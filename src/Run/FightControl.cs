/*
 * Runs each boss stage of the run as static shared state plus Harmony patches that act only while
 * BossRushRun.Active. The OnArrival coroutine places the hero, waits on sub scenes, cancels door
 * wake-ups, restores the HUD, starts the room's BattleScene and runs the boss's scripted actions.
 * Tick then tracks safe ground and holds timed platforms each frame. TimerRunning drives
 * BossEngaged, which closes gates and seals exits once the boss can be hit. DiePatch fills Died
 * and FatalDied, which IsDefeated reads before OnDefeat unseals. ResetStage and ResetFightTimer
 * clear the state between stages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UObject = UnityEngine.Object;
using USceneManager = UnityEngine.SceneManagement.SceneManager;

namespace BossRush.Run;

// What happens between doors: getting a boss ready, telling when the fight starts, and
// telling when it's won.
internal static class FightControl
{
    // Set when the boss is beaten.
    public static bool PostDefeat;

    // Lets the mod's own room changes through.
    public static bool OwnTransition;
    /// <summary>
    /// Names of bodies in the current boss room whose Die began with hp at or below zero, filled by
    /// DiePatch's prefix. It is keyed by GameObject name, so two bodies sharing a name count as one
    /// entry, and the "objects" end rule needs every EndObjects name to be present.
    /// </summary>
    public static readonly HashSet<string> Died = new();

    // Bosses whose Die left them flagged isDead.
    public static readonly HashSet<string> FatalDied = new();

    /// <summary>
    /// Comma-joined log of the last arrive-action run from RunActions; defeat actions never write
    /// here.
    /// </summary>
    public static string ArriveLog = "";
    /// <summary>
    /// Semicolon-joined summary of what OnArrival did, written once at the end of arrival and
    /// logged with it.
    /// </summary>
    public static string StageLog = "";

    // Where the hero was planned to spawn, and where that plan came from.
    public static Vector2? PlannedSpawn;
    /// <summary>
    /// OnArrival keeps the hero where she is, and logs this text with the point, when she stands
    /// within 8 units of PlannedSpawn; otherwise it searches for a new arena spot.
    /// </summary>
    public static string PlannedFrom = "";

    /// <summary>
    /// Reads HealthManager's private initHp by reflection; when the field is missing or not an int
    /// it counts as 0. Taking the larger of that and current hp means a body never reads as damaged
    /// just because hp rose above its start value. Example: initHp 800 and hp 650 give 800, so
    /// BossEngaged sees hp &lt; MaxHp and treats the boss as engaged.
    /// </summary>
    public static int MaxHp(HealthManager h)
    {
        var init = InitHpField?.GetValue(h) is int v ? v : 0;
        return Math.Max(init, h.hp);
    }

    // All of the boss's death endpoints. Solo bosses name one; a pair names two.
    public static List<string> EndObjects(BossDef boss)
    {
        // A non-empty endObjects list wins; otherwise bossObject alone is used. With neither, the
        // list is empty, and the "objects" and "fatal" end rules can then never report a defeat
        // because they require at least one name.
        if (boss.endObjects is { Count: > 0 }) return boss.endObjects;
        return string.IsNullOrEmpty(boss.bossObject) ? new List<string>() : new List<string> { boss.bossObject };
    }

    /// <summary>
    /// Clears every per-stage record: death sets, logs, battle and wave bookkeeping, end-FSM cache,
    /// spawn and safe-ground points, the remembered boss music and the grace platform. The fight
    /// timer fields are not touched here; ResetFightTimer, which OnArrival calls first, handles
    /// those.
    /// </summary>
    public static void ResetStage()
    {
        Died.Clear();
        FatalDied.Clear();
        ArriveLog = "";
        // Walls and switched-off doors left from the previous stage are removed before PostDefeat
        // is cleared.
        Unseal();
        PostDefeat = false;
        _battle = null;
        _skipBattle = null;
        _bossWaveStarted = false;
        _bossWave = -1;
        _endFsm = null;
        _endFsmHit = false;
        _disabledOnDefeat = false;
        StageLog = "";
        PlannedSpawn = null;
        ArenaPoint = null;
        LastSafeGround = null;
        _bossCue = null;
        _gracePlat = null;
        _graceHolding = false;
        HpWatch.Reset();
        Difficulty.ResetStage();
    }

    /// <summary>
    /// Read by the music-region patch; latched true by BossEngaged and cleared only by
    /// ResetFightTimer.
    /// </summary>
    public static bool FightOn => _fightOn;

    /// <summary>
    /// Setting _nextTimerSearch to 0 makes the first BossEngaged call after arrival search for boss
    /// bodies at once instead of waiting out the half-second throttle.
    /// </summary>
    public static void ResetFightTimer()
    {
        _fightOn = false;
        _timerBosses.Clear();
        _nextTimerSearch = 0;
        _controlGained = false;
    }

    /// <summary>
    /// Reports whether the run timer should count this frame. It returns false after defeat, when
    /// the run is finished, while paused or in a scene transition, or when the loaded scene is not
    /// the boss's. Only the PLAYING and CUTSCENE game states can count.
    /// </summary>
    public static bool TimerRunning(BossDef boss)
    {
        var gm = GameManager.SilentInstance;
        if (PostDefeat || gm == null || gm.isPaused || BossRushRun.Finished || gm.IsInSceneTransition ||
            gm.GetSceneNameString() != boss.scene) return false;
        switch (gm.GameState)
        {
            case GlobalEnums.GameState.PLAYING:
            case GlobalEnums.GameState.CUTSCENE:
                var hero = HeroController.instance;
                if (hero == null) return false;
                // The result is not used here; the call lets BossEngaged latch _fightOn and close
                // the gates even during a cutscene.
                BossEngaged(boss);
                // The timer first starts only on a PLAYING frame where the hero accepts input, has
                // not given up control and is alive. Once _controlGained is set, CUTSCENE frames
                // count as well. Example: arrival cutscene returns false, the first controllable
                // frame returns true, and a later boss cutscene keeps returning true.
                if (!_controlGained)
                {
                    if (gm.GameState != GlobalEnums.GameState.PLAYING || !hero.acceptingInput ||
                        hero.controlReqlinquished || hero.cState.dead) return false;
                    _controlGained = true;
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Latched flag meaning the fight has begun; see BossEngaged.
    /// </summary>
    static bool _fightOn;
    /// <summary>
    /// Unscaled time before which BossEngaged will not search the room for boss bodies again.
    /// </summary>
    static float _nextTimerSearch;
    /// <summary>
    /// Boss bodies BossEngaged and BossHittableNow watch; destroyed entries are pruned on each
    /// call.
    /// </summary>
    static List<HealthManager> _timerBosses = new();
    static bool _controlGained;
    /// <summary>
    /// Unscaled time when OnArrival began; both the engagement fallback window and the wake-range
    /// window are measured from it.
    /// </summary>
    static float _arrivedAt;

    // The fight starts when one of the boss's own bodies can be hit or has taken damage.
    // If nothing can be found within a few seconds of arrival, it starts anyway.
    public static bool BossEngaged(BossDef boss)
    {
        // Once latched, the fight stays on until ResetFightTimer, so gates are closed by this
        // method at most once per arrival.
        if (_fightOn) return true;
        _timerBosses.RemoveAll(h => h == null);
        // The search runs at most twice a second and only while no body is being watched. A body
        // destroyed mid-fight empties the list and triggers a new search.
        if (_timerBosses.Count == 0 && Time.unscaledTime >= _nextTimerSearch)
        {
            _nextTimerSearch = Time.unscaledTime + 0.5f;
            var names = EndObjects(boss);
            // Room enemies are matched by name against the end objects, then the main boss is
            // added if it is not already listed.
            _timerBosses.AddRange(ArenaSpawn.RoomEnemies(boss).Where(h => names.Contains(h.name)));
            var mainBoss = ArenaSpawn.MainBoss(boss);
            if (mainBoss != null && !_timerBosses.Contains(mainBoss)) _timerBosses.Add(mainBoss);
            // If nothing is found more than WaitWindow (3 s) after arrival, the fight is declared
            // on without closing gates. Example: arrival at t=10, a search at t=13.2 that finds no
            // body sets _fightOn.
            if (_timerBosses.Count == 0 && Time.unscaledTime - _arrivedAt > WaitWindow)
            {
                _fightOn = true;
                return true;
            }
        }
        // A watched body counts once it passes Hittable or has lost health against MaxHp. This
        // path also closes the gates and seals the exits.
        if (_timerBosses.Any(h => h != null && (Hittable(h) || h.hp < MaxHp(h))))
        {
            _fightOn = true;
            CloseGates(boss);
        }
        return _fightOn;
    }

    /// <summary>
    /// True when the fight is engaged and either no body is being watched, as happens after the
    /// no-body fallback, or at least one watched body is hittable right now.
    /// </summary>
    public static bool BossHittableNow(BossDef boss)
    {
        if (boss == null || !BossEngaged(boss)) return false;
        _timerBosses.RemoveAll(h => h == null);
        return _timerBosses.Count == 0 || _timerBosses.Any(Hittable);
    }

    /// <summary>
    /// A body is not hittable when it is inactive, has no health left, is invincible with
    /// InvincibleFromDirection 0, or sits on layer 2. A present but disabled Renderer also rules it
    /// out, while a missing Renderer does not. The body's position must also lie inside the room
    /// according to ArenaSpawn.
    /// </summary>
    internal static bool Hittable(HealthManager h)
    {
        if (!h.gameObject.activeInHierarchy || h.hp <= 0 || (h.IsInvincible && h.InvincibleFromDirection == 0) ||
            h.gameObject.layer == 2) return false;
        var r = h.GetComponent<Renderer>();
        if (r && !r.enabled) return false;
        return ArenaSpawn.InsideRoom(h.transform.position);
    }

    /// <summary>
    /// All three signals are computed on every call: the save flag through the caller's flagIsSet
    /// callback, which is skipped when the flag is empty; the end objects against Died; and FsmHit.
    /// endRule chooses one of them, and any other value, including null, accepts whichever comes
    /// first. Example: endObjects A and B with only A in Died gives objDone false until B dies.
    /// </summary>
    public static bool IsDefeated(BossDef boss, Func<string, bool> flagIsSet)
    {
        var flag = BossCatalog.FlagOf(boss);
        var flagDone = flag.Length > 0 && flagIsSet(flag);
        var objs = EndObjects(boss);
        var objDone = objs.Count > 0 && objs.All(Died.Contains);
        var fsmDone = FsmHit(boss);
        switch (boss.endRule)
        {
            case "flag":
                return flagDone;
            case "objects":
                return objDone;
            case "fsm":
                return fsmDone;
            case "fatal":
                // The "fatal" rule needs every end object to have left isDead set after Die
                // (FatalDied), not merely to have entered Die at zero hp.
                return objs.Count > 0 && objs.All(FatalDied.Contains);
            default:
                return flagDone || objDone || fsmDone;
        }
    }

    /// <summary>
    /// Latched result of FsmHit for this stage; cleared by ResetStage.
    /// </summary>
    static bool _endFsmHit;
    /// <summary>
    /// End FSM found in the room, cached after the first successful search.
    /// </summary>
    static PlayMakerFSM _endFsm;
    /// <summary>
    /// boss.endFsm reads "Object/Fsm:State|State". The last colon splits off the state list and the
    /// last slash before it splits the object name from the FSM name. Example: "Arena/Boss
    /// Control:Dead|Gone" gives object "Arena", FSM "Boss Control" and states Dead and Gone. A
    /// string without both separators never reports a hit.
    /// </summary>
    static bool FsmHit(BossDef boss)
    {
        if (string.IsNullOrEmpty(boss.endFsm)) return false;
        // Latched, so the boss stays beaten even after the FSM leaves the end state.
        if (_endFsmHit) return true;
        var colon = boss.endFsm.LastIndexOf(':');
        var slash = colon < 0 ? -1 : boss.endFsm.LastIndexOf('/', colon);
        if (colon < 0 || slash < 0) return false;
        // While nothing matches, the search runs again on every call; the first FSM in the boss's
        // room with that object name and FSM name is kept.
        if (_endFsm == null)
        {
            var obj = boss.endFsm[..slash];
            var fsm = boss.endFsm.Substring(slash + 1, colon - slash - 1);
            _endFsm = UObject.FindObjectsByType<PlayMakerFSM>(FindObjectsSortMode.None)
                .FirstOrDefault(f => f && f.name == obj && f.FsmName == fsm
                    && ArenaSpawn.InRoom(f.gameObject.scene, boss));
            if (_endFsm == null) return false;
        }
        return _endFsmHit = boss.endFsm.Substring(colon + 1)
            .Split('|').Contains(_endFsm.ActiveStateName);
    }

    static bool _disabledOnDefeat;
    /// <summary>
    /// PostDefeat is set and exits are unsealed on every call. Disabling the listed objects and
    /// starting the onDefeat actions happen only on the first call per stage, because
    /// _disabledOnDefeat is cleared only by ResetStage.
    /// </summary>
    public static void OnDefeat(BossDef boss)
    {
        PostDefeat = true;
        Unseal();
        if (_disabledOnDefeat) return; // the round completing again later changes nothing
        _disabledOnDefeat = true;
        foreach (var name in boss.disableOnDefeat ?? new List<string>())
        {
            var go = BossRushRun.FindInRoom(boss, name);
            if (go)
            {
                go.gameObject.SetActive(false);
                Plugin.Log.LogInfo($"Boss Rush: disabled {name} after the kill");
            }
        }
        // afterKill true lets these actions run even though PostDefeat is now set, and a failed
        // FSM wait does not abandon the rest of the list.
        if (boss.onDefeat is { Count: > 0 })
            Plugin.Instance.StartCoroutine(RunActions(boss, boss.onDefeat, afterKill: true));
    }

    // ---- Per frame -----------------------------------------------------------------------

    // Any dialogue still running is ended.
    static readonly FieldInfo DialogueInstance = AccessTools.Field(typeof(DialogueBox), "_instance");
    /// <summary>
    /// Reflection handles on DialogueBox's private static instance and its running flag. If either
    /// lookup fails, Tick leaves dialogue alone.
    /// </summary>
    static readonly FieldInfo DialogueRunning = AccessTools.Field(typeof(DialogueBox), "isDialogueRunning");

    /// <summary>
    /// Ends any running conversation, then samples safe ground, then keeps a timed platform up
    /// under a helpless hero.
    /// </summary>
    public static void Tick()
    {
        var box = DialogueInstance?.GetValue(null) as DialogueBox;
        if (box && DialogueRunning?.GetValue(box) is true) DialogueBox.EndConversation(true, null);
        TrackSafeGround();
        HoldGracePlatform();
    }

    // A platform that drops away on a timer is kept up while Hornet stands on it unable to act.
    public static bool HoldGracePlatforms = true;
    /// <summary>
    /// Platform FSM found in the boss room that has a global "KNIGHT SPIKE HIT" transition; the
    /// first match is kept until it is destroyed.
    /// </summary>
    static PlayMakerFSM _gracePlat;
    /// <summary>
    /// Unscaled time before which no new platform search is made; searches run every 2 s while none
    /// is held.
    /// </summary>
    static float _nextGraceSearch;
    /// <summary>
    /// Last logged hold state, so the log line is written only when holding starts or stops.
    /// </summary>
    static bool _graceHolding;
    /// <summary>
    /// Harmony field refs to PlayMaker Wait's private timer and start time, so the wait can be
    /// restarted in place.
    /// </summary>
    static readonly AccessTools.FieldRef<Wait, float> WaitTimer = AccessTools.FieldRefAccess<Wait, float>("timer");
    static readonly AccessTools.FieldRef<Wait, float> WaitStart = AccessTools.FieldRefAccess<Wait, float>("startTime");

    /// <summary>
    /// While the hero stands over the platform's collider and HeroCanAct is false, every enabled
    /// Wait action in the platform FSM's active state has its timer zeroed and its start time reset
    /// to now each frame, so it never finishes. When the condition ends, the resets stop and the
    /// wait runs its full length from the last reset.
    /// </summary>
    static void HoldGracePlatform()
    {
        if (!HoldGracePlatforms || PostDefeat || !BossRushRun.Active || BossRushRun.Save == null) return;
        var boss = BossRushRun.Current;
        if (!_gracePlat && Time.unscaledTime >= _nextGraceSearch)
        {
            _nextGraceSearch = Time.unscaledTime + 2f;
            _gracePlat = UObject.FindObjectsByType<PlayMakerFSM>(FindObjectsSortMode.None)
                .FirstOrDefault(f => f && ArenaSpawn.InRoom(f.gameObject.scene, boss)
                    && f.Fsm?.GlobalTransitions is { } gts
                    && gts.Any(t => t != null && t.EventName == "KNIGHT SPIKE HIT"));
        }
        var holding = false;
        // The collider must be on the FSM's own GameObject; without an enabled one the platform is
        // never held.
        var col = _gracePlat ? _gracePlat.GetComponent<Collider2D>() : null;
        var hero = HeroController.instance;
        if (_gracePlat && _gracePlat.isActiveAndEnabled && col && col.enabled && hero && OnPlatform(hero, col) && !HeroCanAct(hero))
        {
            var state = _gracePlat.Fsm?.ActiveState;
            if (state?.Actions != null)
                foreach (var act in state.Actions)
                {
                    if (act is Wait wait && act.Enabled)
                    {
                        WaitTimer(wait) = 0f;
                        WaitStart(wait) = FsmTime.RealtimeSinceStartup;
                        holding = true;
                    }
                }
        }
        if (holding != _graceHolding)
        {
            _graceHolding = holding;
            Plugin.Log.LogInfo($"Boss Rush: grace platform {(holding ? "held: Hornet is on it and can't act" : "released")} ({_gracePlat?.ActiveStateName})");
        }
    }

    /// <summary>
    /// Uses a box around the collider's top surface: 0.6 units past each side, from 0.6 below the
    /// top to 3.5 above it. Example: bounds x 10..14 with top y 5 accept the hero at (14.5, 7) but
    /// not at (15, 7) or (12, 9).
    /// </summary>
    internal static bool OnPlatform(HeroController hero, Collider2D col)
    {
        var b = col.bounds;
        var p = (Vector2)hero.transform.position;
        return p.x >= b.min.x - 0.6f && p.x <= b.max.x + 0.6f && p.y >= b.max.y - 0.6f && p.y <= b.max.y + 3.5f;
    }

    /// <summary>
    /// False when there is no GameManager, or the state is not PLAYING, or the hero is not
    /// accepting input or has given up control. It is also false in the no_input state, during
    /// hazard death or respawn, or while dead, recoiling or transitioning.
    /// </summary>
    internal static bool HeroCanAct(HeroController hero)
    {
        var gm = GameManager.SilentInstance;
        var cs = hero.cState;
        return gm && gm.GameState == GlobalEnums.GameState.PLAYING && hero.acceptingInput && !hero.controlReqlinquished
            && hero.hero_state != GlobalEnums.ActorStates.no_input && !cs.hazardDeath && !cs.hazardRespawning
            && !cs.dead && !cs.recoiling && !cs.transitioning;
    }

    // ---- Patches ---------------------------------------------------------------------------

    static readonly AccessTools.FieldRef<CheckAlertRangeByName, AlertRange> AlertSource = AccessTools.FieldRefAccess<CheckAlertRangeByName, AlertRange>("source");
    /// <summary>
    /// Harmony field refs to CheckAlertRangeByName's private AlertRange and its GameObject, filled
    /// in before the original OnEnter would run.
    /// </summary>
    static readonly AccessTools.FieldRef<CheckAlertRangeByName, GameObject> AlertSourceGo = AccessTools.FieldRefAccess<CheckAlertRangeByName, GameObject>("alertRange_go");
    /// <summary>
    /// Seconds after _arrivedAt during which the patch below replaces OnEnter.
    /// </summary>
    const float WakeRangeWindow = 10f;

    // Shortly after arrival, alert range checks look the range up afresh and read it directly.
    [HarmonyPatch(typeof(CheckAlertRangeByName), "OnEnter")]
    static class WakeRangeOnArrivalPatch
    {
        /// <summary>
        /// Only everyFrame checks are handled, and only within WakeRangeWindow of arrival and
        /// before defeat. For those, the AlertRange is looked up again by name and both private
        /// fields are set. storeResult gets the current in-range answer, which is false when no
        /// active range is found. Returning false then skips the original OnEnter. Everything else
        /// runs the original unchanged.
        /// </summary>
        static bool Prefix(CheckAlertRangeByName __instance)
        {
            if (!BossRushRun.Active || !__instance.everyFrame || PostDefeat ||
                Time.unscaledTime - _arrivedAt > WakeRangeWindow) return true;
            var alert = AlertRange.Find(__instance.Owner, __instance.alertRangeName);
            AlertSource(__instance) = alert;
            AlertSourceGo(__instance) = alert ? alert.gameObject : null;
            if (__instance.storeResult is { IsNone: false })
                __instance.storeResult.Value = alert && alert.gameObject.activeSelf && alert.IsHeroInRange();
            return false;
        }
    }

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.SetWalkZone))]
    static class NoWalkZonePatch
    {
        /// <summary>
        /// Every SetWalkZone call made during the run is forced to leave the walk zone.
        /// </summary>
        static void Prefix(ref bool inWalkZone)
        {
            if (BossRushRun.Active) inWalkZone = false;
        }
    }

    [HarmonyPatch(typeof(MusicRegion), "OnInsideStateChanged")]
    static class NoMusicZonesMidFightPatch
    {
        /// <summary>
        /// Music region enter and leave events are dropped only while the run is active, the fight
        /// is on and the boss is not yet beaten.
        /// </summary>
        static bool Prefix() => !BossRushRun.Active || !FightOn || PostDefeat;
    }

    // The room's default music never replaces the boss's music once that has played.
    static MusicCue _bossCue;
    [HarmonyPatch(typeof(AudioManager), nameof(AudioManager.ApplyMusicCue))]
    static class KeepBossMusicPatch
    {
        /// <summary>
        /// The scene manager's own music cue is blocked only after some other cue has been applied
        /// this stage; every other cue is remembered as the boss cue and allowed. Example: the room
        /// cue on arrival passes because _bossCue is null, boss cue X is applied and remembered,
        /// and a later room cue is refused. ResetStage forgets X, and any exception lets the cue
        /// through.
        /// </summary>
        static bool Prefix(MusicCue musicCue)
        {
            if (!BossRushRun.Active || BossRushRun.Save == null || PostDefeat || !musicCue) return true;
            try
            {
                var gm = GameManager.instance;
                var own = gm && gm.sm ? SceneCue(gm.sm) : null;
                if (own && musicCue == own)
                {
                    if (_bossCue == null) return true; // room defaults only lose to the boss's music
                    Plugin.Log.LogInfo($"Boss Rush: kept {_bossCue.name} on (the room tried to switch back to {own.name})");
                    return false;
                }
                _bossCue = musicCue;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Boss Rush: music check: {e.Message}"); }
            return true;
        }
    }

    /// <summary>
    /// Field ref to CustomSceneManager's private music cue, compared against in KeepBossMusicPatch.
    /// </summary>
    static readonly AccessTools.FieldRef<CustomSceneManager, MusicCue> SceneCue = AccessTools.FieldRefAccess<CustomSceneManager, MusicCue>("musicCue");

    /// <summary>
    /// Reflection handles on Remasker's private hazard-death handler, enter handler and inside
    /// flag; a missing method makes the matching call a no-op.
    /// </summary>
    static readonly MethodInfo RemaskerHazardDeath = AccessTools.Method(typeof(Remasker), "OnHeroHazardDeath");
    static readonly MethodInfo RemaskerEntered = AccessTools.Method(typeof(Remasker), "Entered");
    static readonly FieldInfo RemaskerInside = AccessTools.Field(typeof(Remasker), "isInside");

    /// <summary>
    /// Calls the hazard-death handler on every active and enabled Remasker found in loaded scenes.
    /// </summary>
    static void RemaskersHazardDeath()
    {
        foreach (var m in UObject.FindObjectsByType<Remasker>(FindObjectsSortMode.None))
        {
            if (!m || !m.isActiveAndEnabled) continue;
            RemaskerHazardDeath?.Invoke(m, null);
        }
    }

    // Brings every room cover in line with whether Hornet now stands inside it.
    static void SyncRemaskers(Vector2 heroPos)
    {
        // Each active Remasker with an enabled collider is tested against the point and compared
        // with its stored inside flag. A mismatch calls Entered or Exited(false). An unreadable
        // flag counts as outside, so a point inside always gets Entered. Only changed covers are
        // counted for the log.
        var n = 0;
        foreach (var m in UObject.FindObjectsByType<Remasker>(FindObjectsSortMode.None))
        {
            if (!m || !m.isActiveAndEnabled) continue;
            var col = m.GetComponent<Collider2D>();
            if (!col || !col.enabled) continue;
            var inside = col.OverlapPoint(heroPos);
            var wasInside = RemaskerInside?.GetValue(m) is true;
            if (inside == wasInside) continue;
            if (inside) RemaskerEntered?.Invoke(m, null);
            else m.Exited(false);
            n++;
        }
        if (n > 0) Plugin.Log.LogInfo($"Boss Rush: {n} room cover(s) re-synced to Hornet after a hazard respawn");
    }

    [HarmonyPatch(typeof(GameManager), nameof(GameManager.HazardRespawn))]
    static class SafeHazardRespawnPatch
    {
        /// <summary>
        /// Runs before the game's HazardRespawn. When the hero is not flagged hazardDeath,
        /// Remaskers are first sent their hazard-death handler. FixHazardRespawn may then replace
        /// the stored respawn location before the game uses it. Exceptions are logged and swallowed
        /// so the respawn itself goes ahead.
        /// </summary>
        static void Prefix()
        {
            if (!BossRushRun.Active || BossRushRun.Save == null || PostDefeat) return;
            try
            {
                var hero = HeroController.instance;
                if (hero && !hero.cState.hazardDeath) RemaskersHazardDeath();
                FixHazardRespawn(BossRushRun.Current);
            }
            catch (Exception e) { Plugin.Log.LogError($"Boss Rush: hazard respawn check failed: {e}"); }
        }
    }

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.FindGroundPoint))]
    static class NoSnapIntoPitPatch
    {
        /// <summary>
        /// Only while HoldRoutine is pinning the hero: a ground search starting within 0.5 units of
        /// the held spawn returns the standing position at that spawn instead of running the game's
        /// own search. Other searches are unaffected.
        /// </summary>
        static bool Prefix(HeroController __instance, Vector2 startPoint, ref Vector3 __result)
        {
            // While the hero is held over a spawn, the game must not snap her onto some other floor.
            if (!BossRushRun.Active || !_holdSpawn.HasValue ||
                Vector2.Distance(startPoint, _holdSpawn.Value) > 0.5f) return true;
            __result = StandingAt(__instance, _holdSpawn.Value);
            return false;
        }
    }

    /// <summary>
    /// Bound to the Die overload with this exact parameter list; a different signature would leave
    /// these hooks unapplied.
    /// </summary>
    [HarmonyPatch(typeof(HealthManager), "Die", typeof(float?), typeof(AttackTypes), typeof(NailElements), typeof(GameObject), typeof(bool), typeof(float), typeof(bool), typeof(bool))]
    static class DiePatch
    {
        /// <summary>
        /// hp is read before Die runs, so a body entering Die at zero or less is recorded in Died
        /// whatever Die does next.
        /// </summary>
        static void Prefix(HealthManager __instance)
        {
            if (InStage(__instance) && __instance.hp <= 0) Died.Add(__instance.name);
        }

        /// <summary>
        /// Reads isDead after Die has run; the "fatal" end rule depends only on this set.
        /// </summary>
        static void Postfix(HealthManager __instance)
        {
            if (InStage(__instance) && __instance.isDead) FatalDied.Add(__instance.name);
        }

        /// <summary>
        /// Restricts both hooks to bodies in the current boss's room while the run has a save.
        /// </summary>
        static bool InStage(HealthManager h)
            => BossRushRun.Active && BossRushRun.Save != null && h
               && ArenaSpawn.InRoom(h.gameObject.scene, BossRushRun.Current);
    }

    // Starter battles are cleared away and the waves before the boss's own are skipped.
    [HarmonyPatch(typeof(BattleScene), "StartWave")]
    static class SkipWavesPatch
    {
        /// <summary>
        /// Empty coroutine handed back as StartWave's result whenever the original is skipped.
        /// </summary>
        static IEnumerator Nothing()
        {
            yield break;
        }

        /// <summary>
        /// __result is set first so every skip path returns an empty coroutine; when the original
        /// runs, it overwrites __result. For the starter battle, each wave's children are faded
        /// away if active or destroyed if not, the battle is marked completed and not started once,
        /// and BATTLE END goes to endScene. The original never runs for it.
        /// </summary>
        static bool Prefix(BattleScene __instance, ref int waveNumber, ref IEnumerator __result)
        {
            __result = Nothing();
            if (!BossRushRun.Active || BossRushRun.Save == null || !SkipPreamble(BossRushRun.Current)) return true;
            if (__instance == _skipBattle)
            {
                foreach (var wave in __instance.waves)
                {
                    if (!wave) continue;
                    foreach (var child in wave.transform.Cast<Transform>().ToList())
                    {
                        if (child.gameObject.activeInHierarchy)
                            Plugin.Instance.StartCoroutine(FadeAway(child.gameObject, 1f));
                        else
                            UObject.Destroy(child.gameObject);
                    }
                }
                if (BattleCompleted?.GetValue(__instance) is not true)
                {
                    BattleCompleted?.SetValue(__instance, true);
                    BattleStarted?.SetValue(__instance, false);
                    if (__instance.endScene) __instance.endScene.SendEvent("BATTLE END");
                    Plugin.Log.LogInfo($"Boss Rush: skipped starter battle {__instance.name}");
                }
                return false;
            }
            // Only the boss battle is redirected, and only when the boss is past the first wave.
            // _bossWave is 0 for a first-wave boss and -1 when unknown. Calls for waves after the
            // boss wave always pass through.
            if (__instance != _battle || _bossWave <= 0 || waveNumber > _bossWave) return true;
            // After the first redirect, any later call for the boss wave or an earlier one is
            // swallowed.
            if (_bossWaveStarted) return false;
            _bossWaveStarted = true;
            __instance.currentWave = _bossWave;
            // Example: with _bossWave 3, StartWave(0) destroys the children of waves 0-2, logs
            // "skipping waves 1-3" in one-based numbers and runs the original as StartWave(3). A
            // later StartWave(2) is skipped and StartWave(4) runs normally.
            if (waveNumber == _bossWave) return true;
            for (var i = 0; i < _bossWave; i++)
                foreach (var child in __instance.waves[i].transform.Cast<Transform>().ToList())
                    UObject.Destroy(child.gameObject);
            Plugin.Log.LogInfo($"Boss Rush: skipping waves {waveNumber + 1}-{_bossWave} of {__instance.name}");
            waveNumber = _bossWave;
            return true;
        }
    }

    [HarmonyPatch(typeof(GameManager), "BeginSceneTransition")]
    static class BlockPostFightTransitionsPatch
    {
        /// <summary>
        /// The mod's own transitions pass through via OwnTransition. After defeat every other room
        /// change is refused. Before defeat a change passes only when there is no GameManager or it
        /// is respawning the hero; this holds whether or not the fight has started.
        /// </summary>
        static bool Prefix(GameManager.SceneLoadInfo info)
        {
            if (!BossRushRun.Active || OwnTransition) return true;
            var gm = GameManager.instance;
            if (!PostDefeat && (!gm || gm.RespawningHero)) return true;
            Plugin.Log.LogInfo($"Boss Rush: blocked {(PostDefeat ? "post-fight" : "mid-fight")} room change to {info?.SceneName}");
            return false;
        }
    }

    [HarmonyPatch(typeof(QuestTest), "IsFulfilled", MethodType.Getter)]
    static class QuestTestPatch
    {
        /// <summary>
        /// With forceQuests on the current boss, every QuestTest reads as fulfilled.
        /// </summary>
        static void Postfix(ref bool __result)
        {
            if (BossRushRun.Active && BossRushRun.Save != null && BossRushRun.Current.forceQuests) __result = true;
        }
    }

    [HarmonyPatch(typeof(QuestPlaymakerActions.CheckQuestState), "DoQuestAction")]
    static class CheckQuestStatePatch
    {
        /// <summary>
        /// Fires the action's TrackedEvent directly instead of checking any quest.
        /// </summary>
        static bool Prefix(QuestPlaymakerActions.CheckQuestState __instance)
        {
            if (!BossRushRun.Active || BossRushRun.Save == null || !BossRushRun.Current.forceQuests) return true;
            __instance.Fsm.Event(__instance.TrackedEvent);
            return false;
        }
    }

    [HarmonyPatch(typeof(QuestPlaymakerActions.CheckQuestStateV2), "DoQuestAction")]
    static class CheckQuestStateV2Patch
    {
        static bool Prefix(QuestPlaymakerActions.CheckQuestStateV2 __instance)
        {
            if (!BossRushRun.Active || BossRushRun.Save == null || !BossRushRun.Current.forceQuests) return true;
            // Fires IncompleteEvent, or CompletedEvent when that is null, without checking the
            // quest.
            __instance.Fsm.Event(__instance.IncompleteEvent ?? __instance.CompletedEvent);
            return false;
        }
    }

    [HarmonyPatch(typeof(SkillGetMsg), "Spawn")]
    static class SkillMsgPatch
    {
        /// <summary>
        /// The message is never shown; afterMsg is invoked at once so whatever waits on it
        /// continues.
        /// </summary>
        static bool Prefix(Action afterMsg)
        {
            if (!BossRushRun.Active) return true;
            afterMsg?.Invoke();
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerUpGetMsg), "Spawn")]
    static class PowerUpMsgPatch
    {
        /// <summary>
        /// Same as SkillMsgPatch for power-up messages.
        /// </summary>
        static bool Prefix(Action afterMsg)
        {
            if (!BossRushRun.Active) return true;
            afterMsg?.Invoke();
            return false;
        }
    }

    // ---- Intro skip ----------------------------------------------------------------------

    public static bool SkipPreamble(BossDef boss) => boss != null && !DebugOptions.KeepPreamble.Contains(boss.id);

    /// <summary>
    /// True when a starter battle is set, or when the boss battle puts the boss after the first
    /// wave.
    /// </summary>
    public static bool HasStarterWaves => (_battle && _bossWave > 0) || _skipBattle;
    /// <summary>
    /// Current wave index of the boss battle, or -1 when there is none.
    /// </summary>
    public static int BattleWave => _battle ? _battle.currentWave : -1;
    /// <summary>
    /// True for a body under the starter battle's hierarchy, or under any wave before the boss
    /// wave. The loop also stops at the wave count, so a _bossWave beyond the list is safe to read.
    /// </summary>
    public static bool InStarterWave(HealthManager h)
    {
        if (h == null) return false;
        if (_skipBattle && h.transform.IsChildOf(_skipBattle.transform)) return true;
        if (!_battle || _bossWave <= 0) return false;
        for (var i = 0; i < _bossWave && i < _battle.waves.Count; i++)
            if (_battle.waves[i] && h.transform.IsChildOf(_battle.waves[i].transform)) return true;
        return false;
    }

    /// <summary>
    /// BattleScene that holds the main boss, found through its parents on arrival.
    /// </summary>
    static BattleScene _battle;
    static readonly FieldInfo BattleCompleted = AccessTools.Field(typeof(BattleScene), "completed");
    static BattleScene _skipBattle;
    /// <summary>
    /// Zero-based index of the wave containing the main boss, or -1 when the boss is in no wave.
    /// </summary>
    static int _bossWave = -1;
    /// <summary>
    /// Set by SkipWavesPatch on its first redirect so the boss wave is started only once.
    /// </summary>
    static bool _bossWaveStarted;
    /// <summary>
    /// Reflection handle on HealthManager's private initHp, read by MaxHp.
    /// </summary>
    static readonly FieldInfo InitHpField = AccessTools.Field(typeof(HealthManager), "initHp");
    static readonly FieldInfo BattleStarted = AccessTools.Field(typeof(BattleScene), "started");

    // Once the boss wave is up, bodies still waiting for BATTLE START get it sent again.
    static IEnumerator NudgeBossWave(BossDef boss, BattleScene battle, int bossWave)
    {
        // The nudge is dropped if the battle is destroyed, the run stops, the stage changes or the
        // boss is beaten. It waits until the battle has started, has reached the boss wave and
        // that wave is active, then 3 more seconds. Each enabled FSM on a HealthManager in that
        // wave whose active state has a BATTLE START transition receives the event once.
        bool Live() => battle && BossRushRun.Active && BossRushRun.Current == boss && !PostDefeat;
        while (Live() && (BattleStarted?.GetValue(battle) is not true ||
               battle.currentWave < bossWave || !battle.waves[bossWave].gameObject.activeInHierarchy))
            yield return null;
        var deadline = Time.realtimeSinceStartup + 3f;
        while (Live() && Time.realtimeSinceStartup < deadline) yield return null;
        if (!Live()) yield break;
        var resent = new List<string>();
        foreach (var hm in battle.waves[bossWave].GetComponentsInChildren<HealthManager>())
            foreach (var fsm in hm.GetComponents<PlayMakerFSM>())
                if (fsm && fsm.enabled && fsm.Fsm?.ActiveState?.Transitions is { } trs &&
                    trs.Any(tr => tr.EventName == "BATTLE START"))
                {
                    resent.Add($"{hm.name}:{fsm.FsmName} ({fsm.ActiveStateName})");
                    fsm.SendEvent("BATTLE START");
                }
        if (resent.Count > 0) Plugin.Log.LogInfo($"Boss Rush: resent BATTLE START to {string.Join(", ", resent)}");
    }

    /// <summary>
    /// Seconds after arrival that BossEngaged waits for a boss body before starting the fight
    /// anyway.
    /// </summary>
    const float WaitWindow = 3;

    // ---- Arrival -------------------------------------------------------------------------

    public static IEnumerator OnArrival(BossDef boss)
    {
        // The fight timer is reset and _arrivedAt stamped first, so the engagement fallback and
        // the wake-range window count from this moment.
        ResetFightTimer();
        _arrivedAt = Time.unscaledTime;
        var log = new List<string>();

        var gm = GameManager.instance;
        // Sampled before anything moves, so the screen is faded back in at the end only if it was
        // more than half dark on arrival and no wake-up was cancelled; CancelWakeUps fades on its
        // own.
        var wasFaded = FaderAlpha() > 0.5f;

        // Waits up to 8 real seconds for the sub scene, records whether it loaded, then yields one
        // more frame either way.
        if (!string.IsNullOrEmpty(boss.subScene))
        {
            // Give a slow sub scene eight seconds.
            var t0 = Time.realtimeSinceStartup;
            while (!USceneManager.GetSceneByName(boss.subScene).isLoaded &&
                   Time.realtimeSinceStartup - t0 < 8) yield return null;
            log.Add(USceneManager.GetSceneByName(boss.subScene).isLoaded
                ? $"sub {boss.subScene} loaded"
                : $"sub {boss.subScene} NOT loaded");
            yield return null;
        }
        var own = HeroController.instance;
        if (HeldFor > 0) log.Add($"held {HeldFor:0.0}s for the floor");
        ArenaSpawn.Result? found;
        // A planned spawn within 8 units of the hero is accepted as is; otherwise ArenaSpawn.Find
        // picks a spot and the hero is teleported, or she stays at the door when none is found.
        if (PlannedSpawn.HasValue && own && Vector2.Distance(own.transform.position, PlannedSpawn.Value) < 8)
        {
            log.Add($"spawn {PlannedSpawn.Value} ({PlannedFrom})");
        }
        else
        {
            found = ArenaSpawn.Find(boss);
            if (found is { } a && own)
            {
                var away = Vector2.Distance(own.transform.position, a.Point);
                ArenaSpawn.Teleport(a.Point);
                log.Add($"relocated {away:0}u to {a.Point} ({a.From})");
            }
            else
            {
                log.Add("no arena spawn found; at door");
            }
        }

        // 0.4 real seconds let the hero settle before her position is checked.
        if (own)
        {
            var stillAt = Time.realtimeSinceStartup + 0.4f;
            while (Time.realtimeSinceStartup < stillAt) yield return null;
        }

        // A spot off the room or off the camera is sought again among the arena's candidates.
        if (own
            && (!ArenaSpawn.InsideRoom(own.transform.position) || !ArenaSpawn.OnCamera(own.transform.position)))
        {
            var from = (Vector2)own.transform.position;
            var relocated = false;
            foreach (var cand in ArenaSpawn.Candidates(boss).ToList())
            {
                if (!ArenaSpawn.InsideRoom(cand.Point) || Vector2.Distance(cand.Point, from) < 1) continue;
                ArenaSpawn.Teleport(cand.Point);
                var landAt = Time.realtimeSinceStartup + 0.4f;
                while (Time.realtimeSinceStartup < landAt) yield return null;
                if (own && ArenaSpawn.OnCamera(own.transform.position)) { log.Add($"off-camera at {from}; moved to {cand.Point} ({cand.From})"); relocated = true; break; }
            }
            if (!relocated) log.Add($"OFF-CAMERA at {from}, no candidate on screen");
        }

        var uncovered = ArenaSpawn.UncoverRoom(boss);
        if (uncovered > 0) log.Add($"uncovered {uncovered}");

        var wakes = CancelWakeUps(boss);
        if (wakes > 0) log.Add($"cancelled {wakes} wake-up");

        // Arrive actions run as their own coroutine, alongside the rest of arrival.
        if (boss.onArrive is { Count: > 0 })
            Plugin.Instance.StartCoroutine(RunActions(boss, boss.onArrive));
        RestoreHud();
        Plugin.Instance.StartCoroutine(SkipHudAppear());
        BossRushRun.LiftBlack();
        if (wasFaded && wakes == 0)
            FadeScreenIn();

        // The main boss's BattleScene is searched through its parents, inactive ones included; no
        // boss means no battle handling.
        var bossHm = ArenaSpawn.MainBoss(boss);
        RecordJournal(boss, bossHm);
        _battle = bossHm ? bossHm.GetComponentInParent<BattleScene>(true) : null;
        // The starter battle is looked up by the boss's skipBattle name and needs a BattleScene on
        // that object.
        if (!string.IsNullOrEmpty(boss.skipBattle))
        {
            var skip = BossRushRun.FindInRoom(boss, boss.skipBattle);
            _skipBattle = skip ? skip.GetComponent<BattleScene>() : null;
        }
        else _skipBattle = null;
        if (_skipBattle) log.Add($"starter battle {boss.skipBattle} {(SkipPreamble(boss) ? "skipped" : "kept")}");
        if (_battle)
        {
            // FindIndex gives the boss's zero-based wave, or -1 when it sits under no wave; the
            // log shows it one-based.
            _bossWave = _battle.waves.FindIndex(w => w && bossHm.transform.IsChildOf(w.transform));
            log.Add($"battle {_battle.name} boss wave {_bossWave + 1}/{_battle.waves.Count}");
            // The room gets a while to start its own battle before the mod does.
            var wait = boss.ownBattleStart ? 0f : HasOwnStarter(boss) ? 8f : 1.5f;
            // CloseGates also seals the boss's listed exits.
            if (!boss.ownBattleStart && CloseGates(boss) > 0) log.Add("gates shut on arrival");
            var waitFrom = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - waitFrom < wait && _battle && BattleStarted?.GetValue(_battle) is not true)
                yield return null;
            if (boss.ownBattleStart)
                log.Add("battle left to the arrive actions");
            else
            {
                // If the room has not started the battle when the wait ends, the mod starts it.
                if (_battle && BattleStarted?.GetValue(_battle) is not true) { _battle.StartBattle(); log.Add($"battle started by mod"); }
                else log.Add($"battle started by the room");
            }
            // The nudge coroutine also runs for a boss in the first wave (index 0).
            if (_bossWave >= 0) Plugin.Instance.StartCoroutine(NudgeBossWave(boss, _battle, _bossWave));
        }

        // 1.5 real seconds later the named trigger is activated if needed and interacted with.
        if (!string.IsNullOrEmpty(boss.interact))
        {
            var interactAt = Time.realtimeSinceStartup + 1.5f;
            while (Time.realtimeSinceStartup < interactAt) yield return null;
            var trigger = BossRushRun.FindInRoom(boss, boss.interact)?.GetComponent<InteractableBase>();
            if (trigger)
            {
                if (!trigger.gameObject.activeInHierarchy) trigger.gameObject.SetActive(true);
                trigger.Interact();
                log.Add($"interacted {boss.interact}");
            }
            else log.Add($"interact NOT found {boss.interact}");
        }

        // Remember where she was put so the respawn fix has a spot inside the arena.
        if (HeroController.instance)
        {
            // The final position after all moves becomes ArenaPoint, the origin for every later
            // arena and respawn check; the hazard-respawn hook is attached to this hero.
            ArenaPoint = HeroController.instance.transform.position;
            HookHazardRespawn(HeroController.instance);
        }

        StageLog = string.Join("; ", log);
        Plugin.Log.LogInfo($"Boss Rush: arrived at {boss.name}: {StageLog}");
    }

    // Does any FSM in the room call StartBattle on its own?
    static bool HasOwnStarter(BossDef boss)
    {
        // Scans every enabled action of active room FSMs by type name. SendMessage is read through
        // functionCall.FunctionName, CallMethodProper and CallMethod through methodName, with
        // FsmString unwrapped. True on the first value equal to "StartBattle".
        foreach (var fsm in UObject.FindObjectsByType<PlayMakerFSM>(FindObjectsSortMode.None))
        {
            if (!fsm || !ArenaSpawn.InRoom(fsm.gameObject.scene, boss)) continue;
            foreach (var state in fsm.Fsm?.States ?? Array.Empty<FsmState>())
                foreach (var act in state.Actions ?? Array.Empty<FsmStateAction>())
                {
                    if (act == null || !act.Enabled) continue;
                    var type = act.GetType();
                    object ev = null;
                    if (type.Name == "SendMessage")
                    {
                        var call = type.GetField("functionCall")?.GetValue(act);
                        ev = call?.GetType().GetField("FunctionName")?.GetValue(call);
                    }
                    else if (type.Name is "CallMethodProper" or "CallMethod")
                        ev = type.GetField("methodName")?.GetValue(act);
                    if (ev is FsmString s) ev = s.Value;
                    if (ev as string == "StartBattle") return true;
                }
        }
        return false;
    }

    // Runs a boss's arrive or defeat actions in order: "~secs" waits, "?object:Fsm=State|State@secs"
    // waits for an FSM state, everything else goes to RunAction.
    public static IEnumerator RunActions(BossDef boss, List<string> actions, bool afterKill = false)
    {
        // The stage index is captured at start. StageOver turns true when the run stops or the
        // index changes, and for arrive actions also once the boss is beaten. It is checked before
        // each action and during FSM waits, but not during "~" waits.
        var log = new List<string>();
        var stage = BossRushRun.Save != null ? BossRushRun.Save.bossIndex : -1;
        bool StageOver() => !BossRushRun.Active || BossRushRun.Save == null || BossRushRun.Save.bossIndex != stage || (PostDefeat && !afterKill);
        foreach (var raw in actions)
        {
            var a = raw.Trim();
            if (a.Length == 0) continue;
            if (StageOver())
            {
                log.Add("(stage over)");
                break;
            }
            if (a[0] == '~')
            {
                // An unparseable wait length becomes 1 second; the number is parsed with the
                // invariant culture.
                var secs = float.TryParse(a.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 1f;
                var t0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - t0 < secs) yield return null;
                log.Add(a);
                continue;
            }
            if (a[0] == '?')
            {
                // Example: "?Boss:Control=Roar|Idle@5" waits up to 5 s for any Control FSM on
                // objects found as "Boss" to be in Roar or Idle. Without an "@" suffix the limit
                // is 15 s. A spec lacking "=" or a colon before it is logged BAD and skipped.
                var spec = a.Substring(1);
                var timeout = 15f;
                var at = spec.LastIndexOf('@');
                if (at > 0 && float.TryParse(spec.Substring(at + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
                {
                    timeout = t;
                    spec = spec.Substring(0, at);
                }
                var eq = spec.IndexOf('=');
                var colon = eq > 0 ? spec.LastIndexOf(':', eq) : -1;
                if (eq < 0 || colon < 0)
                {
                    log.Add(a + " BAD");
                    continue;
                }
                var path = spec.Substring(0, colon);
                var fsmName = spec.Substring(colon + 1, eq - colon - 1);
                var states = spec.Substring(eq + 1).Split('|');
                var start = Time.realtimeSinceStartup;
                var reached = false;
                while (Time.realtimeSinceStartup - start < timeout && !StageOver())
                {
                    reached = FindAll(boss, path).SelectMany(g => g.GetComponents<PlayMakerFSM>())
                        .Any(f => f && f.FsmName == fsmName && states.Contains(f.ActiveStateName));
                    if (reached) break;
                    yield return null;
                }
                log.Add(reached ? $"{a} after {Time.realtimeSinceStartup - start:0.0}s" : a + " TIMEOUT");
                // A timeout stops the remaining arrive actions, while defeat actions carry on with
                // the next entry.
                if (reached || afterKill) continue;
                break;
            }
            log.Add(RunAction(boss, a));
        }
        // Only arrive actions overwrite ArriveLog; both kinds go to the plugin log.
        if (!afterKill) ArriveLog = string.Join(", ", log);
        Plugin.Log.LogInfo($"Boss Rush: {(afterKill ? "defeat" : "arrive")} actions for {boss.name}: {string.Join(", ", log)}");
    }

    /// <summary>
    /// Prefixes: "^" runs the rest only when the preamble is skipped, "@" sends a global event, "*"
    /// sends a message, "%" disables FSM actions, "-" and "+" deactivate or activate. Anything else
    /// is an FSM event or state. Each form returns a log line with a match count, and any exception
    /// becomes " ERROR" plus its message.
    /// </summary>
    static string RunAction(BossDef boss, string a)
    {
        try
        {
            if (a[0] == '^') // only when the preamble is skipped
            {
                if (!SkipPreamble(boss)) return a + " (starter waves kept)";
                a = a.Substring(1);
            }

            if (a[0] == '@') // FSM event
            {
                EventRegister.SendEvent(a.Substring(1).Trim());
                return a;
            }

            if (a[0] == '*') // send a message to objects matching a name pattern
            {
                // Example: "*Spike*=Activate" sends Activate to every room object whose name
                // starts with "Spike", since FindAll treats the trailing "*" as a prefix.
                var eq = a.IndexOf('=');
                if (eq < 0) return a + " BAD";
                var targets = FindAll(boss, a.Substring(1, eq - 1));
                foreach (var go in targets) go.SendMessage(a.Substring(eq + 1), SendMessageOptions.DontRequireReceiver);
                return $"{a} x{targets.Count}";
            }

            // object:Fsm%State=ActionType disables those actions
            var pct = a.IndexOf('%');
            // Checked before "-" and "+", so any "%" after the first character selects this form.
            // Example: "Boss:Control%Idle=Wait" disables every Wait action in the Idle state of
            // Boss's Control FSM, matching the action's class name only.
            if (pct > 0)
            {
                var colon2 = a.LastIndexOf(':', pct);
                var eqPct = a.IndexOf('=', pct);
                if (colon2 < 0 || eqPct < 0) return a + " BAD";
                string offFsm = a.Substring(colon2 + 1, pct - colon2 - 1);
                string stateName = a.Substring(pct + 1, eqPct - pct - 1);
                string typeName = a.Substring(eqPct + 1);
                var n = 0;
                foreach (var go in FindAll(boss, a.Substring(0, colon2)))
                    foreach (var fsm in go.GetComponents<PlayMakerFSM>().Where(f => f && f.FsmName == offFsm))
                        foreach (var state in fsm.Fsm.States.Where(st => st.Name == stateName))
                            foreach (var act in state.Actions.Where(x => x != null && x.GetType().Name == typeName))
                            {
                                act.Enabled = false;
                                n++;
                            }
                return $"{a} x{n}";
            }

            // Every match is activated with "+" or deactivated with "-", inactive objects
            // included.
            if (a[0] == '-' || a[0] == '+')
            {
                var targets = FindAll(boss, a.Substring(1));
                var activate = a[0] == '+';
                foreach (var go in targets) go.SetActive(activate);
                return $"{a} x{targets.Count}";
            }

            // object:Fsm!Event sends an event, object:Fsm>State sets a state
            var colon = a.LastIndexOf(':');
            var bang = colon < 0 ? -1 : a.IndexOfAny(new[] { '!', '>' }, colon);
            if (colon < 0 || bang < 0) return a + " BAD";
            var owners = FindAll(boss, a.Substring(0, colon));
            var fsmName = a.Substring(colon + 1, bang - colon - 1);
            var name = a.Substring(bang + 1);
            var sent = 0;
            foreach (var go in owners)
                foreach (var fsm in go.GetComponents<PlayMakerFSM>().Where(f => f && f.FsmName == fsmName))
                {
                    if (a[bang] == '!') fsm.SendEvent(name); else fsm.SetState(name);
                    sent++;
                }
            return $"{a} x{sent}";
        }
        catch (Exception e) { return a + " ERROR " + e.Message; }
    }

    // Door wake-up sequences still in progress are sent straight to "Regain Control".
    static readonly string[] WakeStates = { "Wait For Scene Enter", "Take Control", "Fade Up", "Get Up", "Set Screen Blank", "Wait", "Blank Screen" };
    /// <summary>
    /// Only "Wake Up" FSMs sitting on TransitionPoints in the room, in one of WakeStates and owning
    /// a "Regain Control" state, are moved; if any were moved, the screen is faded in.
    /// </summary>
    static int CancelWakeUps(BossDef boss)
    {
        var n = 0;
        foreach (var fsm in UObject.FindObjectsByType<PlayMakerFSM>(FindObjectsSortMode.None)
            .Where(f => f && f.FsmName == "Wake Up" && ArenaSpawn.InRoom(f.gameObject.scene, boss)
                        && f.GetComponent<TransitionPoint>()
                        && WakeStates.Contains(f.ActiveStateName)
                        && f.Fsm.GetState("Regain Control") != null))
        {
            fsm.SetState("Regain Control");
            n++;
        }
        if (n > 0) FadeScreenIn();
        return n;
    }

    /// <summary>
    /// No-op when the fader is already at or below 0.05 alpha; otherwise it fades the current
    /// colour to fully transparent over 0.3 s.
    /// </summary>
    public static void FadeScreenIn()
    {
        var alpha = FaderAlpha();
        if (alpha <= 0.05f) return;
        var c = ScreenFaderUtils.GetColour();
        ScreenFaderUtils.Fade(c, new Color(c.r, c.g, c.b, 0), 0.3f);
    }

    /// <summary>
    /// Reads the sprite behind the fader FSM's "Screen Fader" variable and returns 0 whenever a
    /// link is missing, the renderer is disabled or the object is inactive.
    /// </summary>
    public static float FaderAlpha()
    {
        var gm = GameManager.SilentInstance;
        var fsm = gm ? gm.screenFader_fsm : null;
        var go = fsm ? fsm.FsmVariables.GetFsmGameObject("Screen Fader")?.Value : null;
        var sr = go ? go.GetComponent<SpriteRenderer>() : null;
        return sr && sr.enabled && go.activeInHierarchy ? sr.color.a : 0;
    }

    /// <summary>
    /// A slash pattern without a trailing "*" returns at most the one object from FindInRoom. Other
    /// patterns scan every loaded scene in the room, inactive objects included, matching the name
    /// exactly or by ordinal prefix. Example: "Spike*" matches "Spike" and "Spike (2)" but not
    /// "spike".
    /// </summary>
    public static List<GameObject> FindAll(BossDef boss, string pattern)
    {
        // A pattern with a hierarchy path is looked up in the room directly.
        if (pattern.Contains("/") && !pattern.EndsWith('*'))
        {
            var single = BossRushRun.FindInRoom(boss, pattern);
            return single ? new List<GameObject> { single.gameObject } : new List<GameObject>();
        }
        // A trailing '*' is a prefix match.
        var prefix = pattern.EndsWith('*') ? pattern[..^1] : null;
        var results = new List<GameObject>();
        for (var i = 0; i < USceneManager.sceneCount; i++)
        {
            var scene = USceneManager.GetSceneAt(i);
            if (!scene.isLoaded || !ArenaSpawn.InRoom(scene, boss)) continue;
            foreach (var root in scene.GetRootGameObjects())
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                    if (prefix != null ? t.name.StartsWith(prefix, StringComparison.Ordinal) : t.name == pattern)
                        results.Add(t.gameObject);
        }
        return results;
    }

    /// <summary>
    /// Sends BG CLOSE to each room "BG Control" FSM and once more as a global event, then seals
    /// exits. Only the room FSMs are counted in the return value.
    /// </summary>
    public static int CloseGates(BossDef boss)
    {
        var n = 0;
        foreach (var fsm in UObject.FindObjectsByType<PlayMakerFSM>(FindObjectsSortMode.None)
            .Where(f => f && f.FsmName == "BG Control" && ArenaSpawn.InRoom(f.gameObject.scene, boss)))
        {
            fsm.SendEvent("BG CLOSE");
            n++;
        }
        EventRegister.SendEvent("BG CLOSE");
        if (n > 0) Plugin.Log.LogInfo($"Boss Rush: closed {n} arena gate(s)");
        Seal(boss);
        return n;
    }

    // Exits the boss names are sealed: doors are switched off, other transitions get a solid
    // wall just inside them, unless that wall would land on the hero.
    static readonly List<GameObject> SealWalls = new();
    /// <summary>
    /// Doors switched off by Seal, switched back on by Unseal.
    /// </summary>
    static readonly List<TransitionPoint> SealedDoors = new();
    /// <summary>
    /// Does nothing without a seal list or while any wall or door from an earlier call is still
    /// live, so repeated calls within a stage seal once. A "*" entry seals every transition point
    /// in the room.
    /// </summary>
    static void Seal(BossDef boss)
    {
        SealWalls.RemoveAll(w => !w);
        SealedDoors.RemoveAll(d => !d);
        if (boss.seal == null || boss.seal.Count == 0 || SealWalls.Count > 0 || SealedDoors.Count > 0) return;
        var hero = HeroController.instance;
        var from = hero ? (Vector2)hero.transform.position : Vector2.zero;
        foreach (var tp in TransitionPoint.TransitionPoints.Where(tp => tp && ArenaSpawn.InRoom(tp.gameObject.scene, boss)
            && (boss.seal.Contains("*") || boss.seal.Contains(tp.name))).ToList())
        {
            if (tp.isADoor)
            {
                tp.SetIsInactive(true);
                SealedDoors.Add(tp);
                continue;
            }
            var col = tp.GetComponent<Collider2D>();
            if (!col) continue;
            var b = col.bounds;
            Vector2 wc;
            Vector2 ws;
            // The wall sits 0.75 units inside the trigger's room-side edge, 1 unit thick and 4
            // units longer than the trigger. Example: a right gate with bounds x 50..52 and y 0..6
            // gets a wall centred at (49.25, 3) sized 1 by 10.
            switch (tp.GetGatePosition())
            {
                case GlobalEnums.GatePosition.right: wc = new Vector2(b.min.x - 0.75f, b.center.y); ws = new Vector2(1, b.size.y + 4); break;
                case GlobalEnums.GatePosition.left: wc = new Vector2(b.max.x + 0.75f, b.center.y); ws = new Vector2(1, b.size.y + 4); break;
                case GlobalEnums.GatePosition.top: wc = new Vector2(b.center.x, b.min.y - 0.75f); ws = new Vector2(b.size.x + 4, 1); break;
                case GlobalEnums.GatePosition.bottom: wc = new Vector2(b.center.x, b.max.y + 0.75f); ws = new Vector2(b.size.x + 4, 1); break;
                default: continue;
            }
            // The wall's rectangle grown by 1 unit on every side must not contain the hero's
            // position, or that exit is left open.
            if (new Rect(wc - ws / 2 - Vector2.one, ws + Vector2.one * 2).Contains(from)) continue;
            var w = new GameObject("BossRushSeal " + tp.name) { layer = 8 };
            // The wall is moved into the gate's scene, so it is removed with that scene if Unseal
            // never runs.
            USceneManager.MoveGameObjectToScene(w, tp.gameObject.scene);
            w.transform.position = wc;
            w.AddComponent<BoxCollider2D>().size = ws;
            SealWalls.Add(w);
        }
        if (SealWalls.Count + SealedDoors.Count > 0)
            Plugin.Log.LogInfo($"Boss Rush: sealed {SealWalls.Count} exit(s), {SealedDoors.Count} door(s) in {boss.scene}");
    }

    /// <summary>
    /// Reactivates sealed doors and destroys seal walls, skipping any already destroyed; safe to
    /// call with nothing sealed.
    /// </summary>
    public static void Unseal()
    {
        foreach (var w in SealWalls) if (w) UObject.Destroy(w);
        foreach (var d in SealedDoors) if (d) d.SetIsInactive(false);
        SealWalls.Clear();
        SealedDoors.Clear();
    }

    /// <summary>
    /// One text line of room gate FSM states plus the live seal walls and doors, for logs.
    /// </summary>
    public static string GateStates(BossDef boss) => string.Join(" ",
        UObject.FindObjectsByType<PlayMakerFSM>(FindObjectsSortMode.None)
            .Where(f => f && ArenaSpawn.InRoom(f.gameObject.scene, boss) && (f.FsmName == "BG Control"
                || (f.FsmName == "Control" && f.name.IndexOf("Gate", StringComparison.OrdinalIgnoreCase) >= 0)))
            .Select(f => f.name + "=" + f.ActiveStateName)
            .Concat(SealWalls.Where(w => w).Select(w => w.name + "=Sealed"))
            .Concat(SealedDoors.Where(d => d).Select(d => "door " + d.name + "=Sealed")));

    // The boss's own journal entry is remembered in the catalog the first time it is seen.
    static readonly FieldInfo JournalField = AccessTools.Field(typeof(EnemyDeathEffects), "journalRecord");
    /// <summary>
    /// Runs only when the catalog entry has no journal name yet; it reads EnemyDeathEffects'
    /// private journal record, stores its name and saves the catalog.
    /// </summary>
    static void RecordJournal(BossDef boss, HealthManager bossHm)
    {
        if (!bossHm || !string.IsNullOrEmpty(boss.journal)) return;
        var record = bossHm.GetComponent<EnemyDeathEffects>() is { } eff
            ? JournalField?.GetValue(eff) as EnemyJournalRecord : null;
        if (!record) return;
        boss.journal = record.name;
        BossCatalog.Save(null);
    }

    // Puts the HUD's appear animations straight into their settled states.
    static IEnumerator SkipHudAppear()
    {
        // For 2.5 real seconds, each frame pushes the HUD through its appear states. Bind-orb
        // frames are marked appeared, the health display jumps from Appear Pause to Load Anim, and
        // the Bind Orb display to Idle. Spool's Animate FSM leaves "Wait for HP" only on a frame
        // where no health display is loading.
        var gcs = GameCameras.instance;
        if (!gcs) yield break;
        var fsms = gcs.GetComponentsInChildren<PlayMakerFSM>(true)
            .Where(f => f && (f.FsmName == "health_display"
                || (f.FsmName == "Animate" && f.name == "Spool")
                || (f.FsmName == "Display" && f.name == "Bind Orb")))
            .ToList();
        var frames = gcs.GetComponentsInChildren<BindOrbHudFrame>(true);
        var t0 = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - t0 < 2.5f)
        {
            foreach (var frame in frames)
                if (frame && frame.isActiveAndEnabled) frame.AlreadyAppeared();
            var healthLoading = false;
            foreach (var fsm in fsms)
            {
                if (!fsm || !fsm.isActiveAndEnabled) continue;
                var state = fsm.ActiveStateName;
                if (fsm.FsmName == "health_display")
                {
                    if (state == "Appear Pause")
                    {
                        fsm.SetState("Load Anim");
                        healthLoading = true;
                    }
                    else if (state == "Load Anim") healthLoading = true;
                }
                else if (fsm.FsmName == "Display" && state == "Appear Pause")
                    fsm.SetState("Idle");
            }
            foreach (var fsm in fsms)
                if (fsm && fsm.isActiveAndEnabled && fsm.FsmName == "Animate" && !healthLoading && fsm.ActiveStateName == "Wait for HP")
                    fsm.SetState("Appear Anim");
            yield return null;
        }
    }

    /// <summary>
    /// Resets and shows the HUD, broadcasts a health update and refreshes the hero's silk display.
    /// </summary>
    public static void RestoreHud()
    {
        var gcs = GameCameras.instance;
        EventRegister.SendEvent("HUD APPEAR RESET");
        if (gcs) gcs.HUDIn();
        EventRegister.SendEvent(EventRegisterEvents.HealthUpdate);
        if (HeroController.instance) HeroController.instance.RefreshSilk();
    }

    // Fades an object out without letting it hurt anyone, then destroys it.
    static IEnumerator FadeAway(GameObject go, float time)
    {
        // Colliders and DamageHero are switched off first so the fading object can no longer hit
        // anything. Alpha then falls linearly from each sprite's starting value over scaled time.
        // Example: time 1 and t 0.25 give k 0.75, so alpha 0.8 becomes 0.6. The object is
        // destroyed at the end if it still exists.
        foreach (var col in go.GetComponentsInChildren<Collider2D>(true)) col.enabled = false;
        foreach (var dmg in go.GetComponentsInChildren<DamageHero>(true)) dmg.enabled = false;
        var tk = go.GetComponentsInChildren<tk2dBaseSprite>(true);
        var srs = go.GetComponentsInChildren<SpriteRenderer>(true);
        var tkFrom = tk.Select(x => x.color.a).ToArray();
        var srFrom = srs.Select(x => x.color.a).ToArray();
        for (var t = 0f; t < time && go; t += Time.deltaTime)
        {
            var k = 1f - t / time;
            for (var i = 0; i < tk.Length; i++)
            {
                if (!tk[i]) continue;
                var c = tk[i].color;
                c.a = tkFrom[i] * k;
                tk[i].color = c;
            }
            for (var i = 0; i < srs.Length; i++)
            {
                if (!srs[i]) continue;
                var c = srs[i].color;
                c.a = srFrom[i] * k;
                srs[i].color = c;
            }
            yield return null;
        }
        if (go) UObject.Destroy(go);
    }

    // ---- Holding the hero over a spawn ---------------------------------------------------

    public static float HeldFor;
    /// <summary>
    /// Running HoldRoutine, so StopHold can cancel it.
    /// </summary>
    static Coroutine _hold;
    /// <summary>
    /// Spot being held over; NoSnapIntoPitPatch acts only while this is set.
    /// </summary>
    static Vector2? _holdSpawn;
    /// <summary>
    /// Hero whose gravity was switched off, so it can be restored on cancel.
    /// </summary>
    static HeroController _heldHero;
    static readonly FieldInfo HeroCol = AccessTools.Field(typeof(HeroController), "col2d");

    /// <summary>
    /// Places the collider's bottom 0.01 units above the ground point. Example: ground y 10,
    /// extents.y 1.2 and offset.y -0.3 give y 11.51; without a collider the hero is put 1.4 units
    /// above the ground.
    /// </summary>
    static Vector3 StandingAt(HeroController hero, Vector2 ground)
    {
        var col = hero ? HeroCol?.GetValue(hero) as Collider2D : null;
        var y = col ? ground.y + col.bounds.extents.y - col.offset.y + 0.01f : ground.y + 1.4f;
        return new Vector3(ground.x, y, hero ? hero.transform.position.z : 0f);
    }

    // Held until there is a floor under the spawn, or for six seconds at most.
    public static void HoldUntilGround(Vector2 spawn)
    {
        // Any earlier hold is cancelled first. No hold starts when a safe floor already exists
        // under the spawn or there is no plugin instance to run the coroutine.
        HeldFor = 0;
        StopHold();
        if (!Plugin.Instance || FloorBelow(spawn)) return;
        Plugin.Log.LogInfo($"Boss Rush: no floor under the spawn {spawn} yet; holding Hornet there until it exists");
        _holdSpawn = spawn;
        _hold = Plugin.Instance.StartCoroutine(HoldRoutine(spawn));
    }

    /// <summary>
    /// Each frame, for up to 6 real seconds and while no floor exists, gravity is switched off, the
    /// hero is pinned standing at the spawn with zero velocity, and HeldFor is updated; debug
    /// flying is left alone. Afterwards gravity returns and the hazard respawn is set to wherever
    /// she then stands.
    /// </summary>
    static IEnumerator HoldRoutine(Vector2 spawn)
    {
        var t0 = Time.realtimeSinceStartup;
        HeroController held = null;
        while (BossRushRun.Active && Time.realtimeSinceStartup - t0 < 6 && !FloorBelow(spawn))
        {
            var hero = HeroController.SilentInstance;
            if (hero && !DebugOptions.Flying)
            {
                held = _heldHero = hero;
                hero.AffectedByGravity(false);
                hero.transform.position = StandingAt(hero, spawn);
                if (hero.Body) hero.Body.linearVelocity = Vector2.zero;
                HeldFor = Time.realtimeSinceStartup - t0;
            }
            yield return null;
        }
        _holdSpawn = null;
        _heldHero = null;
        if (held && !DebugOptions.Flying)
        {
            held.AffectedByGravity(true);
            held.SetHazardRespawn(held.transform.position, held.cState.facingRight);
        }
        if (!FloorBelow(spawn))
            Plugin.Log.LogWarning($"Boss Rush: still no floor under {spawn} after 6 s; Hornet released");
        else if (HeldFor > 0)
            Plugin.Log.LogInfo($"Boss Rush: floor appeared, Hornet released after {HeldFor:0.00}s");
        _hold = null;
    }

    /// <summary>
    /// Cancelling the coroutine skips its hazard-respawn update; gravity is restored here unless
    /// debug flying is on, and the held spot is cleared.
    /// </summary>
    public static void StopHold()
    {
        if (_hold != null && Plugin.Instance) Plugin.Instance.StopCoroutine(_hold);
        _hold = null;
        _holdSpawn = null;
        if (_heldHero && !DebugOptions.Flying) _heldHero.AffectedByGravity(true);
        _heldHero = null;
    }

    // ---- Hazard respawns -----------------------------------------------------------------

    public static Vector2? ArenaPoint;
    /// <summary>
    /// Latest grounded position that passed SafeRespawn, sampled four times a second by
    /// TrackSafeGround.
    /// </summary>
    public static Vector2? LastSafeGround;
    static float _nextSafeCheck;
    /// <summary>
    /// Hero instance currently subscribed to HazardRespawned.
    /// </summary>
    static HeroController _hookedHero;

    // The respawn spot is replaced when it is unsafe, in order of preference: the last safe
    // ground she stood on, the arrival point, a safe respawn marker in the arena, and the
    // spot next to the boss.
    public static void FixHazardRespawn(BossDef boss)
    {
        // Does nothing before OnArrival has set ArenaPoint. The stored spot is kept when it is
        // safe or sits at a spike-hit platform marker. Otherwise the first safe choice wins: last
        // safe ground, arrival point, arena marker, then one unit above ArenaSpawn.Find's point.
        // The facing is kept.
        var gm = GameManager.instance;
        var hero = HeroController.instance;
        if (ArenaPoint == null || !gm || gm.playerData == null || !hero) return;
        var h = (Vector2)gm.playerData.hazardRespawnLocation;
        var trouble = WhyUnsafe(h);
        if (trouble == null || IsPlatformMarker(boss, h)) return;
        Vector2? use = null;
        string how = null;
        if (LastSafeGround != null && SafeRespawn(LastSafeGround.Value))
        {
            use = LastSafeGround;
            how = "where she last stood";
        }
        else if (SafeRespawn(ArenaPoint.Value))
        {
            use = ArenaPoint;
            how = "arrival point";
        }
        else if (ArenaMarkers(boss).Cast<Vector2?>().FirstOrDefault(p => SafeRespawn(p.Value)) is { } alt)
        {
            use = alt;
            how = "the arena's respawn marker";
        }
        else if (ArenaSpawn.Find(boss) is { } platform && SafeRespawn(platform.Point + Vector2.up))
        {
            use = platform.Point + Vector2.up;
            how = "next to the boss";
        }
        if (use == null)
        {
            Plugin.Log.LogWarning($"Boss Rush: hazard respawn spot {h} isn't safe ({trouble}) and no safe arena spot was found " +
                $"(last safe ground {(LastSafeGround?.ToString() ?? "none")}: {(LastSafeGround != null ? WhyUnsafe(LastSafeGround.Value) : "-")}; " +
                $"arrival point {ArenaPoint.Value}: {WhyUnsafe(ArenaPoint.Value)})");
            return;
        }
        gm.playerData.SetHazardRespawn(use.Value, hero.cState.facingRight);
        Plugin.Log.LogInfo($"Boss Rush: hazard respawn moved from {h} ({trouble}) to {use.Value} ({how})");
    }

    /// <summary>
    /// Subscribes once per hero instance; a new hero first unsubscribes the old one so the handler
    /// never fires twice.
    /// </summary>
    static void HookHazardRespawn(HeroController hero)
    {
        if (_hookedHero == hero) return;
        UnhookHazardRespawn();
        hero.OnHazardRespawn += HazardRespawned;
        _hookedHero = hero;
    }

    public static void UnhookHazardRespawn()
    {
        if (_hookedHero) _hookedHero.OnHazardRespawn -= HazardRespawned;
        _hookedHero = null;
    }

    // After a hazard respawn: a hero back on an unsafe spot is moved to a safe one, otherwise
    // the camera is relocked onto her.
    static void HazardRespawned()
    {
        // A spot counts as a falling-platform landing when it is within 2 units of a platform
        // marker horizontally, no more than 1 unit above it, inside the arena and not in terrain;
        // such a spot is kept even without a floor. Otherwise an unsafe spot is fixed and, if the
        // fixed location is safe, the hero is teleported there and covers are synced to it.
        if (!BossRushRun.Active || PostDefeat) return;
        var hero = HeroController.instance;
        if (!hero) return;
        var h = (Vector2)hero.transform.position;
        var gm = GameManager.instance;
        var marker = gm && gm.playerData != null ? (Vector2)gm.playerData.hazardRespawnLocation : h;
        var onFallingPlatform = IsPlatformMarker(BossRushRun.Current, marker)
            && Mathf.Abs(h.x - marker.x) < 2 && h.y <= marker.y + 1
            && InArena(h) && !Physics2D.OverlapPoint(h, ArenaSpawn.TerrainMask);
        if (!onFallingPlatform && !SafeRespawn(h))
        {
            FixHazardRespawn(BossRushRun.Current);
            // If FixHazardRespawn found nothing, this is still the old spot, it fails SafeRespawn,
            // and the code falls through to relock the camera where she is.
            var after = (Vector2)gm.playerData.hazardRespawnLocation;
            if (SafeRespawn(after))
            {
                Plugin.Log.LogInfo($"Boss Rush: Hornet came back from a hazard at {h} ({WhyUnsafe(h)}): teleported to {after}");
                ArenaSpawn.Teleport(after);
                SyncRemaskers(after);
                return;
            }
        }
        ArenaSpawn.RelockCamera(h);
        SyncRemaskers(h);
    }

    /// <summary>
    /// Safe means no reason at all from WhyUnsafe, floor check included.
    /// </summary>
    static bool SafeRespawn(Vector2 p) => WhyUnsafe(p) == null;

    // What makes a respawn spot unsafe, else null.
    static string WhyUnsafe(Vector2 p, bool needFloor = true)
    {
        // Checks run in order: arena membership, then a point inside terrain, then the floor
        // unless needFloor is false. The first reason found is returned as text for the logs.
        var arena = InArenaProblem(p);
        if (arena != null) return arena;
        if (Physics2D.OverlapPoint(p, ArenaSpawn.TerrainMask)) return "inside terrain";
        return needFloor ? FloorProblem(p) : null;
    }

    /// <summary>
    /// Arena membership only, with no terrain or floor test.
    /// </summary>
    static bool InArena(Vector2 p) => InArenaProblem(p) == null;

    // A spot belongs to the arena when it is near the arrival point, inside the camera lock
    // that holds the arrival point, and not behind terrain from it.
    static string InArenaProblem(Vector2 p)
    {
        // The point must be under 50 units from ArenaPoint; (30, 40) from an origin at (0, 0) is
        // exactly 50 and fails. If some enabled camera lock contains the origin, the point must
        // lie in at least one of those. A terrain linecast between points 0.5 units above each
        // must be clear.
        if (ArenaPoint == null) return "no arena point yet";
        var origin = ArenaPoint.Value;
        var away = Vector2.Distance(p, origin);
        if (away >= 50f) return $"{away:0}u from the arena";
        var locks = UObject.FindObjectsByType<CameraLockArea>(FindObjectsSortMode.None)
            .Select(z => z && z.isActiveAndEnabled ? z.GetComponent<Collider2D>() : null)
            .Where(c => c && c.enabled && c.OverlapPoint(origin))
            .ToList();
        if (locks.Count > 0 && !locks.Any(c => c.OverlapPoint(p))) return "outside the arena's camera zone";
        var blocked = Physics2D.Linecast(origin + Vector2.up * 0.5f, p + Vector2.up * 0.5f, ArenaSpawn.TerrainMask).collider;
        if (blocked) return "behind terrain (" + blocked.name + ")";
        return null;
    }

    // Remembers the last safe ground Hornet stood on, four times a second.
    static void TrackSafeGround()
    {
        // Sampled every 0.25 unscaled seconds, only while the hero is on the ground and not in
        // hazard death, respawn, death or a transition; an unsafe sample leaves the last value in
        // place.
        if (ArenaPoint == null || PostDefeat || !BossRushRun.Active || Time.unscaledTime < _nextSafeCheck) return;
        _nextSafeCheck = Time.unscaledTime + 0.25f;
        var hero = HeroController.instance;
        if (!hero || !hero.cState.onGround || hero.cState.hazardDeath || hero.cState.hazardRespawning ||
            hero.cState.dead || hero.cState.transitioning) return;
        var p = (Vector2)hero.transform.position;
        if (SafeRespawn(p)) LastSafeGround = p;
    }

    /// <summary>
    /// Positions of the arena's usable respawn markers, in the order FindObjectsByType returns
    /// them.
    /// </summary>
    static IEnumerable<Vector2> ArenaMarkers(BossDef boss)
        => MarkersInArena(boss).Select(m => (Vector2)m.transform.position);

    // A respawn marker that sits on a platform which reacts to spike hits.
    static bool IsPlatformMarker(BossDef boss, Vector2 p)
        => MarkersInArena(boss).Any(m => Vector2.Distance(m.transform.position, p) < 1
        && m.transform.parent && m.transform.parent.GetComponents<PlayMakerFSM>().Any(f =>
            f && f.enabled && f.Fsm?.GlobalTransitions is { } gts &&
            gts.Any(t => t != null && t.EventName == "KNIGHT SPIKE HIT")));

    /// <summary>
    /// Active markers in the boss room that are not under a TransitionPoint and lie in the arena
    /// outside terrain; a floor beneath them is not required.
    /// </summary>
    static IEnumerable<HazardRespawnMarker> MarkersInArena(BossDef boss)
        => UObject.FindObjectsByType<HazardRespawnMarker>(FindObjectsSortMode.None).Where(m =>
            m && m.isActiveAndEnabled && ArenaSpawn.InRoom(m.gameObject.scene, boss)
            && !m.GetComponentInParent<TransitionPoint>() && WhyUnsafe(m.transform.position, false) == null);

    /// <summary>
    /// Floor test alone, used by the spawn hold.
    /// </summary>
    static bool FloorBelow(Vector2 p) => FloorProblem(p) == null;

    // A floor within reach below the point, with no hazard standing on it.
    static string FloorProblem(Vector2 p)
    {
        // The ray starts 1 unit above the point and reaches 15, so a floor up to 14 units below
        // counts. A 0.6-wide box from just above the floor to 1 unit above the point is then
        // searched for enabled hero-damaging colliders of any hazard type other than NON_HAZARD or
        // ENEMY. Example: point (5, 10) over floor y 4 checks x 4.7..5.3, y 4.1..11.
        var hit = Physics2D.Raycast(p + Vector2.up, Vector2.down, 15f, ArenaSpawn.TerrainMask);
        if (!hit.collider) return "no floor under it";
        foreach (var col in Physics2D.OverlapAreaAll(new Vector2(p.x - 0.3f, hit.point.y + 0.1f), new Vector2(p.x + 0.3f, p.y + 1f)))
        {
            var dmg = col ? col.GetComponentInParent<DamageHero>() : null;
            if (dmg && dmg.enabled && dmg.hazardType != GlobalEnums.HazardType.NON_HAZARD && dmg.hazardType != GlobalEnums.HazardType.ENEMY)
                return $"{dmg.hazardType} ({dmg.name}) on the floor";
        }
        return null;
    }
}
