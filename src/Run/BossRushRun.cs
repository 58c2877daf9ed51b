/*
 * Runs one boss-rush session as static state: the run's save, its loadout and the Active flag,
 * which most entry points check before doing anything. StartNew, StartWith or Continue hand a
 * RunSave to Begin, which resets player data, clears the current boss's flag, applies the stage
 * setup and lets the game load the respawn scene that GetRespawnInfoPatch points at the current
 * stage. Each frame Tick watches for the boss's defeat; MarkDefeated schedules the advance, and
 * CompleteCurrentBoss then moves the stage index on and either loads the next room, returns to the
 * menu for a loadout stop, or finishes. The Harmony patches count deaths, end permadeath runs,
 * place the hero and force the boss's sub-scene to load. End undoes the session and unhooks the
 * scene handler that Begin subscribed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BossRush.Run
{
    /// <summary>
    /// The run itself: built from settings, played stage by stage, with an optional stop
    /// for loadout changes between bosses, ended by death (permadeath), victory, or abandon.
    ///
    /// Arrival and respawn are steered by the run:
    /// - Where: the respawn scene and gate come from the current stage, and the hero is
    ///   placed at the boss's arena (or the room's gate) on the run's own spawn marker.
    /// - When: ReadyForRespawn counts the death and resets the stage before vanilla runs.
    /// </summary>
    internal static class BossRushRun
    {
        /// <summary>
        /// Set true only by Begin and false only by End.
        /// </summary>
        public static bool Active { get; private set; }
        public static RunSave Save { get; private set; }
        public static Loadout Loadout { get; private set; }
        /// <summary>
        /// The index is clamped into the stage list. Once CompleteCurrentBoss has pushed bossIndex
        /// past the end, Current still gives the last boss, so Finish can name it. For example,
        /// with 5 stages and bossIndex 5, stage 4 is used.
        /// </summary>
        public static BossDef Current => BossCatalog.Get(Save.stages[Mathf.Clamp(Save.bossIndex, 0, Save.stages.Count - 1)]);

        /// <summary>
        /// Pairs with the BackupForTest call in StartWith.
        /// </summary>
        public static void Init() => BossRushStorage.RestoreAfterTest();

        public static void OnTitleScreen()
        {
            // Ending here also unhooks the scene-entry handler and clears the run's per-stage
            // state.
            if (Active) End();
        }

        public static RunSave SavedRun()
        {
            var save = BossRushStorage.LoadRun();
            // A save is rejected if it has no stages or names a boss id the catalog can't resolve,
            // so a run that refers to an unknown boss is not resumed.
            if (save == null || save.stages == null || save.stages.Count <= 0
                || !save.stages.All(id => BossCatalog.Get(id) != null)) return null;
            return save;
        }

        /// <summary>Fresh run with the player's remembered settings. False if there is
        /// nothing playable to run (empty catalog, or every stage got filtered out).</summary>
        public static bool StartNew(UIManager ui, bool single = false)
        {
            var s = BossRushStorage.LoadSettings();
            // In single mode the list holds the boss chosen in the settings, but only when it
            // exists and is playable. Otherwise it is empty and StartNew returns false.
            var stages = single
                ? (RunPlan.SingleBoss(s) is BossDef one && BossCatalog.IsPlayable(one) ? new() { one } : new List<BossDef>())
                : RunPlan.Build(s);
            if (stages.Count == 0)
            {
                Plugin.Log.LogWarning("Boss Rush: no playable bosses for this mode");
                return false;
            }

            // New run: the old one is discarded (none in single mode).
            if (!single)
            {
                var old = SavedRun();
                // The replaced run goes into history as abandoned only if it wasn't a test and
                // recorded at least one stats entry. It is then deleted either way. Single mode
                // skips all of this, so a saved run survives a single-boss game.
                if (old != null && !old.isTest && old.stats.Count > 0)
                    BossRushStorage.AddToHistory(RunStats.Summarise(old, "Abandoned"));
                BossRushStorage.DeleteRun();
            }

            // Only persisted settings are copied; the loadout is left unset here, so Begin fills
            // it from the stored loadout.
            Begin(ui, new RunSave {
                startedUtc = DateTime.UtcNow.ToString("o"),
                permadeath = s.permadeath,
                // A single boss plays under the same rules as the run it came from.
                mode = single ? RushMode.Single : s.mode,
                loadoutChanges = single ? LoadoutChanges.Never : s.loadoutChanges,
                healMasks = s.healMasks,
                refillSilk = s.refillSilk,
                showTimer = s.showTimer,
                difficulty = s.difficulty.Copy(),
                stages = stages.Select(b => b.id).ToList(),
                stageActs = RunPlan.Acts(stages),
            });
            return true;
        }

        /// <summary>
        /// True only for RushMode.Single; TestSingle doesn't count, which matters for whether Fail
        /// and Finish delete the saved run.
        /// </summary>
        public static bool IsSingle => Save != null && Save.mode == RushMode.Single;
        /// <summary>
        /// Set by Begin and never cleared by End, so it still describes the last run after the
        /// session is over.
        /// </summary>
        public static bool LastRunSingle { get; private set; }

        /// <summary>Test entry point: play exactly these bosses, in order. Backs up the
        /// player's real run first.</summary>
        public static void StartWith(UIManager ui, List<BossDef> stages, bool single = false)
        {
            // Backup comes first, before anything else touches the saved run. Test saves have
            // permadeath off and isTest set, so their results stay out of history.
            BossRushStorage.BackupForTest();
            if (!single) BossRushStorage.DeleteRun();
            Begin(ui, new RunSave {
                startedUtc = DateTime.UtcNow.ToString("o"),
                permadeath = false,
                isTest = true,
                mode = single ? RushMode.TestSingle : RushMode.Test,
                stages = stages.Select(b => b.id).ToList(),
                stageActs = RunPlan.Acts(stages),
            });
        }

        /// <summary>Resume the saved run (falls back to a fresh one).</summary>
        public static bool Continue(UIManager ui, bool resumed = false)
        {
            var save = SavedRun();
            // With no valid save this starts a fresh run, and the resumed flag is dropped.
            if (save == null) return StartNew(ui);
            Begin(ui, save, resumed);
            return true;
        }

        private static void Begin(UIManager ui, RunSave save, bool resumed = false)
        {
            // If isolation can't be enabled, nothing changes, and any previous state (Active,
            // Save) stays as it was.
            if (!Isolation.EnableRun()) return;
            Save = save;
            // A stored index beyond the stages is pulled back; for example, 7 with 5 stages
            // becomes 4.
            Save.bossIndex = Mathf.Clamp(Save.bossIndex, 0, Save.stages.Count - 1);
            // A loadout stop set by CompleteCurrentBoss ends when the run is started again here.
            Save.pendingLoadout = false;
            Save.loadoutChanges = RunSettings.Normalise(Save.loadoutChanges);
            Save.loadout ??= BossRushStorage.LoadLoadout();
            Save.loadout.Clamp();
            // Test saves from StartWith carry no difficulty, so they get defaults.
            Save.difficulty ??= new DifficultySettings();
            Save.difficulty.Clamp();
            LastRunSingle = Save.mode == RushMode.Single;
            Loadout = Save.loadout;
            Active = true;
            // Per-stage transient state: no pending advance, no skip in progress, and no room
            // arrived in yet, so the first arrival always counts.
            _advanceAt = -1f;
            _skipping = false;
            _arrivedRoom = 0;
            if (resumed)
            {
                // Only resumes through Continue(…, true) are counted, both in the save and in the
                // current boss's stats.
                Save.resumes++;
                if (RunStats.Current != null) RunStats.Current.resumed = true;
            }
            // Written before any scene loads, so quitting during the load resumes at this stage.
            BossRushStorage.SaveRun(Save);
            DebugOptions.Load();

            BossBanner.BlackNow();
            BossBanner.Show(BossCatalog.DisplayName(Current), Save.bossIndex + 1, Save.stages.Count, BossCatalog.Icon(Current));
            // The banner stays black until arrival or the watchdog calls LiftBlack, which fades it
            // once; its clock starts with this room change.
            _fadeInOnArrival = true;
            _transitionStartedAt = Time.unscaledTime;

            var gm = GameManager.instance;
            // Once per run: starting a new run must not stack a second handler on the first.
            gm.OnFinishedEnteringScene -= OnFinishedEnteringScene;
            gm.OnFinishedEnteringScene += OnFinishedEnteringScene;

            // Fresh save data; the run sets its own mode flags.
            gm.playerData = PlayerData.CreateNewSingleton(false);
            // Scene data is replaced along with the player data so no room state from an earlier
            // session survives. The game's own permadeath stays off; the run's permadeath is
            // enforced in ReadyForRespawnPatch instead.
            gm.sceneData = SceneData.instance = new SceneData();
            gm.playerData.bossRushMode = true;
            gm.playerData.permadeathMode = GlobalEnums.PermadeathModes.Off;
            gm.playerData.respawnType = 0;

            // Order matters: reset the player data, then clear the boss's defeat flag and scene
            // data, then apply the loadout and entry health/silk. ContinueGame afterwards loads
            // the scene returned by GetRespawnInfoPatch.
            StageSetup.Reset(gm.playerData);
            PrepareStage(gm);
            ApplyStage(gm.playerData);

            Plugin.Log.LogInfo(
                $"Boss Rush run starting at stage {Save.bossIndex + 1}/{Save.stages.Count}: {Current.name} ({Current.scene}), "
                + $"{RunPlan.ModeNames[(int)Save.mode]}, difficulty: {Save.difficulty.Describe()}");
            ui.ContinueGame();
            gm.ContinueGame();
        }

        /// <summary>The run's loadout plus this stage's own setup and entry health/silk.</summary>
        private static void ApplyStage(PlayerData pd)
            => StageSetup.Apply(pd, Current, Loadout, Save.entryHealth, Save.entrySilk);

        /// <summary>Sequence knobs that must go the same place whichever path enters a room.</summary>
        private static void PrepareStage(GameManager gm)
        {
            // Runs both when a run begins and between stages.
            FightControl.ResetStage();
            // Fresh scene data: nothing carries over from the previous room.
            gm.sceneData = SceneData.instance = new SceneData();

            // The boss's defeat flag is cleared so the fight happens again.
            var flag = BossCatalog.FlagOf(Current);
            // A boss with no flag has nothing to clear. A flag name that isn't a bool field on
            // PlayerData is ignored.
            if (flag.Length == 0) return;
            var field = FlagField(flag);
            if (field != null && field.FieldType == typeof(bool)) field.SetValue(gm.playerData, false);
        }

        /// <summary>
        /// Caches reflection lookups by flag name. Misses are stored too (as null), so an unknown
        /// name is not searched for again.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> FlagFields = new();

        private static FieldInfo FlagField(string flag)
            => FlagFields.TryGetValue(flag, out var f) ? f : FlagFields[flag] = AccessTools.Field(typeof(PlayerData), flag);

        /// <summary>
        /// Passed to FightControl.IsDefeated as its flag check. It is false when there is no game
        /// manager, no field, or the field isn't a bool.
        /// </summary>
        private static bool FlagSet(string flag)
        {
            var pd = GameManager.instance ? GameManager.instance.playerData : null;
            var field = FlagField(flag);
            return pd != null && field != null && field.FieldType == typeof(bool) && (bool)field.GetValue(pd);
        }

        /// <summary>F8 = skip this boss, when the hero is free and the boss is really being
        /// fought or the stage is stuck.</summary>
        public static void RequestSkip()
        {
            var gm = GameManager.SilentInstance;
            // F8 does nothing while paused, after the run has finished, once the boss is down,
            // while an advance is pending, or during a loadout stop.
            if (!Active || Save == null || !gm || gm.isPaused || _finished || FightControl.PostDefeat
                || _advanceAt >= 0f || Save.pendingLoadout) return;
            // After a skip, further presses are ignored for 20 seconds of unscaled time. After
            // that a press may skip again, for example if the room change never took. Arriving in
            // the next boss room clears _skipping.
            if (_skipping && Time.unscaledTime - _skipAt < 20f) return;

            if (SkipBlocked() is string why)
            {
                Plugin.Log.LogInfo($"Boss Rush: F8 ignored ({why})");
                TimerHud.ShowNote(Loc.T("hud.skip_blocked"), 3f);
                return;
            }
            _skipping = true;
            _skipAt = Time.unscaledTime;
            // The stats record whether the skip came with debug options unlocked or as the
            // failsafe.
            if (RunStats.Current is BossStats st)
            {
                if (DebugOptions.Unlocked) st.debugSkip = true;
                else st.failsafeSkip = true;
            }
            Plugin.Log.LogInfo($"Boss Rush: {Current.name} skipped (F8)");
            // A skip goes straight to the next stage, without MarkDefeated, the defeat banner
            // delay or the breathing room.
            CompleteCurrentBoss();
        }

        /// <summary>True when the hero is standing, has control and isn't busy.</summary>
        private static bool HeroCanMove(GameManager gm) => HeroBusy(gm) == null;

        /// <summary>Why the hero can't move, or null when they can.</summary>
        private static string HeroBusy(GameManager gm)
        {
            var hero = HeroController.instance;
            // Checks run in order: game state, then input and control, then the actor state, then
            // the busy flags. The first reason found is returned and ends up in the log.
            if (!gm || !hero || gm.IsInSceneTransition || gm.GameState != GlobalEnums.GameState.PLAYING)
                return "not in play";
            if (!hero.acceptingInput || hero.controlReqlinquished) return "Hornet has no control";
            var s = hero.hero_state;
            // Only these movement states count as free. Any other state, such as a hurt or
            // cutscene state, blocks.
            if (s is not (GlobalEnums.ActorStates.idle or GlobalEnums.ActorStates.running
                or GlobalEnums.ActorStates.airborne or GlobalEnums.ActorStates.grounded
                or GlobalEnums.ActorStates.wall_sliding)) return "Hornet is " + s;
            // Any busy flag that is set blocks, checked in BusyStates order.
            foreach (var f in BusyFields)
                if ((bool)f.GetValue(hero.cState)) return "Hornet is " + f.Name;
            return null;
        }

        /// <summary>Why F8 may not skip the current stage, or null when it may: the hero
        /// must be free, and the boss either in a fight (HP warning or hittable) or
        /// unhittable for <see cref="StuckSeconds"/>.</summary>
        private static string SkipBlocked()
        {
            if (HeroBusy(GameManager.SilentInstance) is string heroBusy) return heroBusy;
            // A nonempty HP warning or a hittable boss means a fight is on, so the skip is allowed
            // at once.
            if (HpWatch.Warning.Length > 0 || FightControl.BossHittableNow(Current)) return null;
            // A boss that stayed unhittable too long: skipping is how the stage unsticks.
            if (_unhittableSince >= 0f && Time.unscaledTime - _unhittableSince >= StuckSeconds)
                return null;
            // Otherwise the boss must have stayed unhittable long enough; for example, unhittable
            // since 100 s, at 146 s the 46 s elapsed are at least StuckSeconds and the skip is
            // allowed.
            return "the boss isn't fighting";
        }

        /// <summary>Start or clear the stuck-stage timer. Runs only while the hero can act;
        /// a pause holds it.</summary>
        private static void TrackUnhittable()
        {
            var gm = GameManager.SilentInstance;
            // Any of these conditions means the stage isn't stuck right now: an advance pending,
            // the boss down, the hero busy, or the boss hittable.
            if (_advanceAt >= 0f || FightControl.PostDefeat || !gm || gm.isPaused || !HeroCanMove(gm)
                || FightControl.BossHittableNow(Current))
            {
                // While paused, the start time is kept rather than cleared; every other reason
                // clears it.
                if (!gm || !gm.isPaused) _unhittableSince = -1f;
                return;
            }
            // Set only at the start of an unhittable stretch, so the elapsed time keeps growing
            // until something clears it.
            if (_unhittableSince < 0f) _unhittableSince = Time.unscaledTime;
        }

        /// <summary>
        /// Unscaled time when the boss last became unhittable with the hero free, or -1 when it
        /// isn't.
        /// </summary>
        private static float _unhittableSince = -1f;

        /// <summary>Gear was edited in the run's editor: write it into the run save.</summary>
        public static void SaveRunLoadout(RunSave save) => BossRushStorage.SaveRun(save);

        /// <summary>Per-frame work: timer, HP watch, watchdog, stage advance, defeat.</summary>
        public static void Tick()
        {
            // The timer HUD ticks even with no run active.
            TimerHud.Tick();
            if (!Active || Save == null) return;
            // Between scenes the game manager can be briefly missing: idle this frame.
            if (!GameManager.SilentInstance) return;
            // Stats, fight control, HP watch and stuck tracking update before the watchdog and the
            // advance/defeat checks read their state.
            RunStats.Tick();
            FightControl.Tick();
            HpWatch.Tick();
            TrackUnhittable();
            DebugOptions.Tick();
            Watchdog();
            if (_advanceAt >= 0f)
            {
                // Wait out the advance delay, then give a free hero BreathingRoom to settle;
                // MaxAfterDefeat caps the wait since the kill.
                if (Time.unscaledTime < _advanceAt) return;
                // For example, with a defeat at 10 s, _advanceAt is 13 s. If the hero is free from
                // 13 s on, the stage moves on at 15.5 s. If the hero is never free, it moves on at
                // 18 s (10 + MaxAfterDefeat).
                var hero = HeroController.instance;
                var arrived = hero != null && hero.acceptingInput && !hero.controlReqlinquished
                    && GameManager.instance.GameState == GlobalEnums.GameState.PLAYING;
                // Any frame without control restarts the breathing timer, so the BreathingRoom
                // seconds must be continuous.
                if (!arrived) _breathFrom = -1f;
                else if (_breathFrom < 0f) _breathFrom = Time.unscaledTime;
                if ((_breathFrom >= 0f && Time.unscaledTime - _breathFrom >= BreathingRoom)
                    || Time.unscaledTime - _defeatedAt >= MaxAfterDefeat)
                {
                    _advanceAt = -1f;
                    _breathFrom = -1f;
                    CompleteCurrentBoss();
                }
                return;
            }
            // Checked only while no defeat has been registered, so MarkDefeated fires once per
            // stage.
            if (!FightControl.PostDefeat && IsDefeated(Current)) MarkDefeated("killed");
        }

        /// <summary>Boss actually dead, per FightControl's detection with the boss's flag.</summary>
        public static bool IsDefeated(BossDef boss) => FightControl.IsDefeated(boss, FlagSet);

        /// <summary>
        /// Names of bool fields on the hero's state object that mean the hero is mid-action, hurt,
        /// dead or in a transition.
        /// </summary>
        private static readonly string[] BusyStates = {
            "attacking", "altAttack", "upAttacking", "downAttacking",
            "downSpikeAntic", "downSpiking", "downSpikeBouncing", "downSpikeBouncingShort", "downSpikeRecovery", "isScrewDownAttacking",
            "whipLashing", "nailCharging", "dashing", "airDashing", "backDashing", "shadowDashing",
            "superDashing", "superDashOnWall", "evading", "isToolThrowing",
            "casting", "castRecoiling", "spellQuake", "freezeCharge", "focusing", "isBinding",
            "needolinPlayingMemory", "isInCancelableFSMMove", "parrying", "parryAttack", "mantling", "mantleRecovery",
            "recoiling", "recoilFrozen", "recoilingLeft", "recoilingRight", "recoilingDrill",
            "invulnerable", "fakeHurt", "dead", "isFrostDeath", "hazardDeath", "hazardRespawning",
            "transitioning", "isInCutsceneMovement",
        };

        /// <summary>
        /// Names that don't resolve to a bool field are dropped, so the list tolerates fields the
        /// game doesn't have.
        /// </summary>
        private static readonly FieldInfo[] BusyFields = BusyStates
            .Select(n => AccessTools.Field(typeof(HeroControllerStates), n))
            .Where(f => f != null && f.FieldType == typeof(bool)).ToArray();

        /// <summary>Force-load the current boss's sub-scene when its loader hasn't loaded it.</summary>
        private static void EnsureSubScene()
        {
            var sub = Current.subScene;
            // Nothing to do without a sub-scene or when it is already loaded.
            if (string.IsNullOrEmpty(sub) || SceneManager.GetSceneByName(sub).isLoaded) return;
            // Inactive loaders are included. The match is on the loader's private target scene
            // name.
            var loader = UnityEngine.Object.FindObjectsByType<SceneAdditiveLoadConditional>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .FirstOrDefault(l => l && LoaderSceneField.GetValue(l) as string == sub);
            // Without a matching loader or the reflected load routine, the sub-scene is left
            // unloaded.
            if (!loader || LoaderRoutine == null) return;
            Plugin.Log.LogInfo($"Boss Rush: force-loading {sub}");
            LoaderAltField?.SetValue(loader, false);
            // Register the loader in the game's list, so its scene is unloaded with the room.
            var list = LoaderList?.GetValue(null) as List<SceneAdditiveLoadConditional>;
            // Added only once, so repeated force-loads don't register the same loader twice.
            if (list != null && !list.Contains(loader)) list.Add(loader);
            GameManager.instance.StartCoroutine((IEnumerator)LoaderRoutine.Invoke(loader, new object[] { true, loader }));
        }

        /// <summary>A transform by path ("Root/Child/...") in the loaded scenes of the boss's room.</summary>
        public static Transform FindInRoom(BossDef boss, string path)
        {
            // The first segment names a scene root and the rest is a child path for
            // Transform.Find. For example, "Arena/Boss/Body" looks for the root "Arena", then
            // Find("Boss/Body").
            var parts = path.Split('/');
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var scene = SceneManager.GetSceneAt(i);
                // Only loaded scenes that ArenaSpawn treats as the boss's room are searched, and
                // the first match in scene order wins.
                if (!scene.isLoaded || !ArenaSpawn.InRoom(scene, boss)) continue;
                foreach (var root in scene.GetRootGameObjects())
                {
                    if (root.name != parts[0]) continue;
                    var found = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (found) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Reflection into the loader's private members. Most uses null-check these, but
        /// LoaderSceneField is read directly.
        /// </summary>
        private static readonly FieldInfo LoaderSceneField = AccessTools.Field(typeof(SceneAdditiveLoadConditional), "sceneNameToLoad");
        private static readonly FieldInfo LoaderList = AccessTools.Field(typeof(SceneAdditiveLoadConditional), "_additiveSceneLoads");
        private static readonly FieldInfo LoaderAltField = AccessTools.Field(typeof(SceneAdditiveLoadConditional), "loadAlt");
        private static readonly MethodInfo LoaderRoutine = AccessTools.Method(typeof(SceneAdditiveLoadConditional), "LoadRoutine");

        [HarmonyPatch(typeof(ScenePreloader), nameof(ScenePreloader.SpawnPreloader))]
        private static class NoRespawnPreloadPatch
        {
            /// <summary>
            /// Returning false skips the game's respawn preloader, but only while a permadeath run
            /// is active.
            /// </summary>
            private static bool Prefix() => !Active || Save == null || !Save.permadeath;
        }

        /// <summary>Drop destroyed loaders from the game's list before it unloads scenes.</summary>
        [HarmonyPatch(typeof(SceneAdditiveLoadConditional), "Unload", typeof(Scene),
            typeof(List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<UnityEngine.ResourceManagement.ResourceProviders.SceneInstance>>))]
        private static class PurgeDeadLoadersPatch
        {
            private static void Prefix()
            {
                // Unity's destroyed-object check drops loaders whose objects are gone, including
                // ones EnsureSubScene registered.
                if (LoaderList?.GetValue(null) is List<SceneAdditiveLoadConditional> list)
                    list.RemoveAll(l => !l);
            }
        }

        [HarmonyPatch(typeof(SceneAdditiveLoadConditional), nameof(SceneAdditiveLoadConditional.TryTestLoad))]
        private static class ForceSubScenePatch
        {
            private static void Postfix(SceneAdditiveLoadConditional __instance, ref bool __result)
            {
                // Acts only while the current boss has a sub-scene.
                if (!Active || Save == null || string.IsNullOrEmpty(Current.subScene)) return;
                var target = LoaderSceneField.GetValue(__instance) as string;
                // The boss's own sub-scene loader is always told to load, with loadAlt cleared.
                if (target == Current.subScene) { __result = true; LoaderAltField?.SetValue(__instance, false); return; }
                // Other boss loaders of the same room are refused. For example, in room "X", a
                // loader for "X_boss2" that isn't the current sub-scene returns false.
                if (target != null && target.StartsWith(Current.scene + "_") && target.IndexOf("_boss", StringComparison.Ordinal) > 0)
                    __result = false;
            }
        }

        /// <summary>Respawn target = the stage being played.</summary>
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.GetRespawnInfo))]
        private static class GetRespawnInfoPatch
        {
            /// <summary>
            /// Replaces both out values whenever a run is active: the current stage's scene and its
            /// resolved gate name.
            /// </summary>
            private static void Postfix(ref string scene, ref string marker)
            {
                if (!Active) return;
                scene = Current.scene;
                marker = ResolveGate(Current);
            }
        }

        /// <summary>Counts the death (ending a permadeath run) and resets the stage before
        /// vanilla's respawn goes on.</summary>
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.ReadyForRespawn))]
        private static class ReadyForRespawnPatch
        {
            private static bool Prefix(GameManager __instance, bool isFirstLevelForPlayer)
            {
                // If the redirect throws, the error is logged and vanilla respawn proceeds
                // unchanged.
                if (!Active) return true;
                try { return Redirect(__instance, isFirstLevelForPlayer); }
                catch (Exception e) { Plugin.Log.LogError("Boss Rush: respawn setup failed: " + e); return true; }
            }

            private static bool Redirect(GameManager __instance, bool isFirstLevelForPlayer)
            {
                // After Fail or Finish, respawn is suppressed entirely.
                if (_finished) return false;
                // The first-level call comes from the initial load Begin starts, not from a death,
                // so it isn't counted.
                if (!isFirstLevelForPlayer)
                {
                    Save.deaths++;
                    if (RunStats.Current is BossStats st) st.deaths++;
                    // On permadeath the death ends the run, and the game's respawn is skipped.
                    if (Save.permadeath) { Fail(); return false; }
                    BossRushStorage.SaveRun(Save);
                }
                var pd = __instance.playerData;
                // The stage is reset and re-applied before vanilla continues, so the hero comes
                // back with the stage's loadout and entry state.
                pd.ResetTempRespawn();
                pd.respawnType = 0;
                FightControl.ResetStage();
                ApplyStage(pd);
                return true;
            }
        }

        /// <summary>Spawn onto the boss on arrival. Doesn't change which scene vanilla loads,
        /// only where the hero lands once it has.</summary>
        [HarmonyPatch(typeof(HeroController), nameof(HeroController.LocateSpawnPoint))]
        private static class LocateSpawnPointPatch
        {
            /// <summary>
            /// On failure the room's own spawn point stays as the result.
            /// </summary>
            private static void Postfix(ref Transform __result)
            {
                if (!Active || Save == null) return;
                try { Redirect(ref __result); }
                catch (Exception e) { Plugin.Log.LogError("Boss Rush: spawn point search failed (the room's own spawn is used): " + e); }
            }

            private static void Redirect(ref Transform __result)
            {
                var boss = Current;
                Vector2? pos = null;
                // The boss's arena first, the room's entry gate otherwise.
                if (ArenaSpawn.Find(boss) is ArenaSpawn.Result found)
                {
                    // The planned spawn and its source are handed to FightControl.
                    pos = found.Point;
                    FightControl.PlannedSpawn = pos;
                    FightControl.PlannedFrom = found.From;
                }
                // Fallback: the boss scene's transition point named like the resolved gate, or
                // else any transition point in that scene.
                if (!pos.HasValue)
                {
                    var gate = ResolveGate(boss);
                    var tp = TransitionPoint.TransitionPoints
                        .Where(tp => tp && tp.gameObject.scene.name == boss.scene)
                        .OrderBy(tp => tp.name == gate ? 0 : 1).FirstOrDefault();
                    // The point's respawn marker wins; otherwise its position plus the entry
                    // offset is used.
                    if (tp) pos = tp.respawnMarker ? (Vector2)tp.respawnMarker.transform.position : (Vector2)tp.transform.position + tp.entryOffset;
                }
                // With neither an arena point nor a gate, the vanilla spawn point stays.
                if (!pos.HasValue) return;

                // The run's own spawn marker, moved to the chosen point.
                if (!_spawnPoint)
                {
                    // Created once and reused for later spawns; End destroys it.
                    _spawnPoint = new GameObject("BossRushSpawn");
                    _spawnPoint.AddComponent<RespawnMarker>().customWakeUp = true;
                }
                _spawnPoint.transform.position = pos.Value;
                // Hands the chosen point to FightControl.HoldUntilGround.
                FightControl.HoldUntilGround(pos.Value);
                // Face the room's main boss on respawn.
                var marker = _spawnPoint.GetComponent<RespawnMarker>();
                var mainBoss = ArenaSpawn.MainBoss(boss);
                // Faces right when no main boss is found or it stands at or right of the spawn.
                // For example, spawn x 10 with boss x 25 faces right; boss x 4 faces left.
                if (marker) marker.respawnFacingRight = !mainBoss || mainBoss.transform.position.x >= pos.Value.x;
                __result = _spawnPoint.transform;
            }
        }

        public static void CompleteCurrentBoss()
        {
            // The cleared mark is set even if the run is no longer active.
            if (RunStats.Current != null) RunStats.Current.cleared = true;
            if (!Active) return;
            var gm = GameManager.instance;
            var pd = gm.playerData;
            // For example, with 5 stages, index 4 becomes 5 and the run finishes. Current then
            // still clamps to the last boss.
            Save.bossIndex++;
            if (Save.bossIndex >= Save.stages.Count) { Finish(); return; }

            // Heal/refill settings take effect from the next boss (-1 = full).
            Save.entryHealth = Save.healMasks ? -1 : pd.health;
            Save.entrySilk = Save.refillSilk ? -1 : pd.silk;
            var gear = Save.loadoutChanges == LoadoutChanges.EachBoss;
            // With EachBoss, the run goes back to the menu after the banner. Continue later
            // resumes it at the next stage, and Begin clears the pending flag.
            Save.pendingLoadout = gear;
            // Saved before the transition starts, so quitting mid-change resumes at the new stage.
            BossRushStorage.SaveRun(Save);

            Plugin.Log.LogInfo(
                $"Boss Rush: next is stage {Save.bossIndex + 1}/{Save.stages.Count}: {Current.name} ({Current.scene})"
                + (gear ? ", stopping for loadout changes" : ""));

            // Either way, the index and save have already moved on.
            gm.StartCoroutine(gear ? ReturnAfterBanner(gm) : TransitionToNext(gm, pd));
        }

        private static IEnumerator TransitionToNext(GameManager gm, PlayerData pd)
        {
            yield return BossBanner.FadeToBlack();
            // Current already names the next boss here, because bossIndex was advanced.
            BossBanner.Show(BossCatalog.DisplayName(Current), Save.bossIndex + 1, Save.stages.Count, BossCatalog.Icon(Current));
            _fadeInOnArrival = true;
            // Starts the watchdog clock for lifting the black overlay.
            _transitionStartedAt = Time.unscaledTime;

            // Let the current room properly finish unloading before asking for the next one.
            float t0 = Time.realtimeSinceStartup;
            // Waits at most 8 s of real time. After that the change is requested even if a
            // transition still reports running.
            while (gm.IsInSceneTransition && Time.realtimeSinceStartup - t0 < 8f)
                yield return null;

            // Whatever dialog or hero lock the previous boss left behind must not carry over.
            Unstick(gm);
            PrepareStage(gm);
            ApplyStage(pd);

            // At most two tries. A try counts as started if the game is in a scene transition two
            // frames later.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                gm.RespawningHero = true;
                // OwnTransition is set only around this call, marking it for FightControl as the
                // run's own room change.
                FightControl.OwnTransition = true;
                gm.BeginSceneTransition(new GameManager.SceneLoadInfo {
                    SceneName = Current.scene,
                    EntryGateName = ResolveGate(Current),
                    PreventCameraFadeOut = true,
                    WaitForSceneTransitionCameraFade = false,
                    Visualization = GameManager.SceneLoadVisualizations.Default,
                    AlwaysUnloadUnusedAssets = true,
                });
                FightControl.OwnTransition = false;
                yield return null;
                yield return null;
                if (gm.IsInSceneTransition) yield break;
                Plugin.Log.LogWarning($"Boss Rush: room change to {Current.scene} didn't start (attempt {attempt})");
                // A failed try clears the respawn flag and waits a real-time second. After the
                // second failure the coroutine ends without a room change.
                gm.RespawningHero = false;
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        private static void Unstick(GameManager gm)
        {
            // Any exception is logged as a warning and the stage change still goes on.
            try
            {
                DialogueBox.EndConversation(true);
                var hero = HeroController.instance;
                if (hero)
                {
                    hero.SetLockStates(GlobalEnums.HeroLockStates.None);
                    GameManager.SuppressRegainControl = false;
                    hero.RegainControl();
                    hero.StartAnimationControl();
                }
                gm.playerData.ResetCutsceneBools();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Boss Rush: unstick: " + e.Message); }
        }

        private static IEnumerator ReturnAfterBanner(GameManager gm)
        {
            yield return BossBanner.FadeToBlack();
            ReturnToMenu(gm);
        }

        private static void ReturnToMenu(GameManager gm)
        {
            // ReturnedFromRun is set here and not cleared in this class.
            ReturnedFromRun = true;
            _fadeInOnArrival = true;
            _transitionStartedAt = Time.unscaledTime;
            // The menu return is also flagged as the run's own transition for FightControl.
            FightControl.OwnTransition = true;
            gm.ReturnToMainMenuNoSave();
            FightControl.OwnTransition = false;
        }

        public static bool ReturnedFromRun;

        /// <summary>Handle of the boss room last arrived in, so arrival work runs once per load.</summary>
        private static int _arrivedRoom;

        /// <summary>
        /// Called after every scene entry while a run is active; does nothing while an advance is
        /// pending.
        /// </summary>
        private static void OnFinishedEnteringScene()
        {
            if (!Active || Save == null || _advanceAt >= 0f) return;
            // Only the boss room counts, once per load.
            var gm = GameManager.instance;
            // Rooms other than the current boss's scene are ignored.
            if (gm.GetSceneNameString() != Current.scene) return;
            var scene = SceneManager.GetSceneByName(Current.scene);
            if (scene.IsValid())
            {
                // Each load of the scene has its own handle, so arrival work runs again after a
                // respawn reloads the room, but not twice for one load.
                if (scene.handle == _arrivedRoom) return;
                _arrivedRoom = scene.handle;
            }
            // Arriving in the boss room re-enables F8.
            _skipping = false;
            EnsureSubScene();
            gm.StartCoroutine(FightControl.OnArrival(Current));
            // Give the hero control back unless the boss is already down.
            var hero = HeroController.instance;
            // Control is returned only before the boss is down.
            if (hero && hero.controlReqlinquished && !FightControl.PostDefeat)
            {
                hero.RegainControl();
                hero.StartAnimationControl();
            }

            // Entry health and silk per the run's settings.
            var pd = gm.playerData;
            if (pd == null || !hero) return;
            // A negative entry value means full. Otherwise health is clamped to 1 to max; for
            // example, 7 with a max of 5 gives 5, and 0 gives 1. This also runs after a respawn
            // into the same stage.
            var hp = Save.entryHealth < 0 ? pd.CurrentMaxHealth : Mathf.Clamp(Save.entryHealth, 1, pd.CurrentMaxHealth);
            if (pd.health != hp)
            {
                pd.health = hp;
                EventRegister.SendEvent(EventRegisterEvents.HealthUpdate);
            }
            // Silk is clamped to 0 to max. Refresh events are sent only when a value actually
            // changes.
            var silk = Save.entrySilk < 0 ? pd.CurrentSilkMax : Mathf.Clamp(Save.entrySilk, 0, pd.CurrentSilkMax);
            if (pd.silk != silk)
            {
                pd.silk = silk;
                hero.RefreshSilk();
            }
        }

        /// <summary>Lifts a black screen that arrival never lifted, and fades the game's
        /// screen fader back in when it stays opaque during play for a few seconds.</summary>
        private static void Watchdog()
        {
            float t = Time.unscaledTime;
            // If the overlay is still up OverlayWatchdog seconds after a room change or menu
            // return started, it is lifted.
            if (_fadeInOnArrival && _transitionStartedAt >= 0f && t - _transitionStartedAt > OverlayWatchdog)
            {
                Plugin.Log.LogWarning($"Boss Rush: watchdog lifted the black screen ({GameManager.instance.GetSceneNameString()})");
                LiftBlack();
            }
            var gm = GameManager.instance;
            // The game's own fader must stay above 0.95 alpha for over 4 s, during play, outside
            // transitions and with no advance pending, before it is faded in. Any other frame
            // resets the count.
            bool faderOpaque = FightControl.FaderAlpha() > 0.95f;
            if (faderOpaque && gm.GameState == GlobalEnums.GameState.PLAYING && !gm.IsInSceneTransition && _advanceAt < 0f)
            {
                if (_faderBlackSince < 0f) _faderBlackSince = t;
                else if (t - _faderBlackSince > 4f)
                {
                    Plugin.Log.LogWarning("Boss Rush: watchdog faded the game's screen back in");
                    gm.screenFader_fsm.SendEvent("SCENE FADE IN");
                    _faderBlackSince = -1f;
                }
            }
            else _faderBlackSince = -1f;
        }

        /// <summary>
        /// Unscaled-time stamps, where -1 means unset. _advanceAt &gt;= 0 means a defeat is being
        /// played out, and several entry points check it.
        /// </summary>
        private static float _defeatedAt = -1f;
        private static float _breathFrom = -1f;
        private static float _transitionStartedAt = -1f;
        private static float _faderBlackSince = -1f;
        private static float _advanceAt = -1f;

        public static bool Finished => _finished;
        private static void Fail()
        {
            // The summary is saved and, for non-test runs, added to history. The run file is
            // deleted unless this is a single-boss game.
            var boss = Current;
            Plugin.Log.LogInfo($"Boss Rush: died to {boss?.name} (permadeath), run over");
            var summary = RunStats.Summarise(Save, "Died");
            summary.diedTo = boss?.name;
            BossRushStorage.SaveSummary(summary);
            if (!Save.isTest) BossRushStorage.AddToHistory(summary);
            if (!IsSingle) BossRushStorage.DeleteRun();
            // Setting _finished makes further respawns and skips do nothing until End clears it.
            _finished = true;
            var gm = GameManager.instance;
            gm.StartCoroutine(FailRoutine(gm, BossCatalog.DisplayName(boss)));
        }

        private static IEnumerator FailRoutine(GameManager gm, string bossName)
        {
            // Faster fade and banner, then about 0.83 s of real time before the menu.
            yield return BossBanner.FadeToBlack(RunOverSpeed);
            BossBanner.Show(Loc.T("banner.run_over", ("boss", bossName)), Save.bossIndex + 1, Save.stages.Count, null, RunOverSpeed);
            yield return new WaitForSecondsRealtime(0.8333333f);
            ReturnToMenu(gm);
        }

        /// <summary>Count the current boss as defeated right now.</summary>
        public static void ForceDefeat()
        {
            // Ignored while a defeat is already being played out.
            if (!Active || Save == null || _advanceAt >= 0f) return;
            MarkDefeated("forced");
        }

        /// <summary>The boss counts as defeated right now: FightControl takes over and the
        /// stage advance is scheduled. Shared by IsDefeated detection and
        /// <see cref="ForceDefeat"/>.</summary>
        private static void MarkDefeated(string how)
        {
            Plugin.Log.LogInfo($"Boss Rush: {Current.name} defeated ({how}; flag {BossCatalog.FlagOf(Current)}, died [{string.Join(", ", FightControl.Died)}])");
            // For example, at a defeat at 50 s, the advance waits until 53 s and is forced by 58 s
            // at the latest.
            FightControl.OnDefeat(Current);
            _defeatedAt = Time.unscaledTime;
            _breathFrom = -1f;
            _advanceAt = Time.unscaledTime + AdvanceDelay;
        }

        /// <summary>Fade the banner's black overlay out, once per arrival.</summary>
        public static void LiftBlack()
        {
            // One-shot per arrival, shared by the arrival path, the watchdog and End.
            if (!_fadeInOnArrival) return;
            _fadeInOnArrival = false;
            BossBanner.FadeFromBlack();
        }

        private static void Finish()
        {
            // Current is the last boss here because the index clamps, so the single-boss banner
            // names the boss just beaten.
            Plugin.Log.LogInfo($"Boss Rush complete! Deaths: {Save.deaths}, speedrun {RunStats.FormatTime(Save.fightTime)}, total {RunStats.FormatTime(Save.totalTime)}");
            var summary = RunStats.Summarise(Save, "Cleared");
            BossRushStorage.SaveSummary(summary);
            // Tests don't pollute the player's history.
            if (!Save.isTest) BossRushStorage.AddToHistory(summary);
            // A single-boss game leaves the saved run in place.
            if (!IsSingle) BossRushStorage.DeleteRun();
            _finished = true;
            var gm = GameManager.instance;
            gm.StartCoroutine(FinishRoutine(gm, IsSingle ? Loc.T("banner.single_victory", ("boss", BossCatalog.DisplayName(Current))) : null));
        }

        /// <summary>Victory banner, then back to the menu.</summary>
        private static IEnumerator FinishRoutine(GameManager gm, string singleTitle)
        {
            // A single boss gets its own titled victory; a full run gets the default one.
            yield return singleTitle != null ? BossBanner.Victory(singleTitle, false) : BossBanner.Victory();
            ReturnToMenu(gm);
        }

        /// <summary>End this session completely (back at the main menu, or the game fell
        /// back to the title screen on its own): nothing of it may influence anything
        /// that isn't a run anymore.</summary>
        private static void End()
        {
            // Keep the saved run up to date, unless the run finished or its file is gone.
            if (Save != null && !_finished && BossRushStorage.LoadRun() != null)
                BossRushStorage.SaveRun(Save);
            // _finished is cleared here so the next run starts open. The overlay, spawn hold,
            // hazard hook and stage state are all released before Save is dropped.
            _finished = false;
            BossBanner.HideTitle();
            LiftBlack();
            FightControl.StopHold();
            FightControl.UnhookHazardRespawn();
            Active = false;
            Save = null;
            _advanceAt = -1f;
            FightControl.ResetStage();
            // The spawn marker is recreated on the next run's first spawn.
            if (_spawnPoint) UnityEngine.Object.Destroy(_spawnPoint);
            if (LoaderList?.GetValue(null) is List<SceneAdditiveLoadConditional> list)
                list.RemoveAll(l => !l);
            var gm = GameManager.SilentInstance;
            // Matches the subscription in Begin, so a later run hooks the handler exactly once.
            if (gm) gm.OnFinishedEnteringScene -= OnFinishedEnteringScene;
            Plugin.Log.LogInfo("Boss Rush session ended");
        }

        /// <summary>The boss's entry gate: its own, else the scene's first transition gate,
        /// else empty.</summary>
        public static string ResolveGate(BossDef boss)
        {
            // For example, a boss with no gate in a room whose teleport-map gates are "a" and "b"
            // gets "a". A room missing from the map gets an empty name.
            if (!string.IsNullOrEmpty(boss.gate)) return boss.gate;
            List<string> gates = SceneTeleportMap.GetTeleportMap()
                .TryGetValue(boss.scene, out var info) ? info.TransitionGates : new List<string>();
            return gates.Count > 0 ? gates[0] : "";
        }

        /// <summary>
        /// The run's spawn marker, lazily created by LocateSpawnPointPatch.
        /// </summary>
        private static GameObject _spawnPoint;
        /// <summary>
        /// _fadeInOnArrival: the black overlay still awaits LiftBlack. _finished: the run has ended
        /// by Fail or Finish. _skipping: an F8 skip is in progress.
        /// </summary>
        private static bool _fadeInOnArrival, _finished, _skipping;
        /// <summary>
        /// Unscaled time of the last F8 skip, for its 20-second window.
        /// </summary>
        private static float _skipAt;
        /// <summary>How long the boss may stay unhittable, with the hero free, before F8
        /// may skip the stage.</summary>
        private const float StuckSeconds = 45f;
        /// <summary>Banner up, brief pause, then on to the next room / the menu.</summary>
        private const float AdvanceDelay = 3f;
        /// <summary>How long the hero must be free after the advance delay before the stage
        /// moves on, and the hard cap on the whole wait since the kill.</summary>
        private const float BreathingRoom = 2.5f;
        private const float MaxAfterDefeat = 8f;
        /// <summary>
        /// Seconds after a room change or menu return starts before the watchdog lifts a black
        /// overlay that is still up.
        /// </summary>
        private const float OverlayWatchdog = 15f;
        /// <summary>Speed of the fade and banner when a run is lost.</summary>
        private const float RunOverSpeed = 3f;
    }
}
