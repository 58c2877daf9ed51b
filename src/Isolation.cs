/*
 * Keeps the mod's patches in two Harmony instances: a menu half and a run half, built from this
 * assembly's patch classes and sorted once by namespace. Scene events drive the switch. The title
 * scene ends any run, takes the run half off and makes sure the menu half is on. Any other scene
 * with no run active and no SaveGuard.ForceBlock turns everything off, the plugin component
 * included. A null _menu or _run means that half is off, and Init needs Plugin.Instance and
 * Plugin.Log already set.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using BossRush.Menu;
using BossRush.Run;

namespace BossRush
{
    /// <summary>
    /// The mod's main switch.
    ///
    /// It is on whenever the title screen is showing, and switched off on any other
    /// scene while no run is going.
    ///
    /// On, it comes in two halves. The menu half is installed here and kept up. The
    /// run half is installed when the run starts and taken off when it ends.
    ///
    /// Each half is one Harmony instance, installed one patch class at a time.
    /// </summary>
    internal static class Isolation
    {
        public const string TitleScene = "Menu_Title";

        /// <summary>
        /// Null while the menu half is off; it is set only after Install returns, and MenuOn,
        /// EnableMenu and InjectNextFrame read it.
        /// </summary>
        private static Harmony _menu;
        private static Harmony _run;

        public static bool MenuOn { get { return _menu != null; } }
        public static bool RunOn { get { return _run != null; } }

        // The patch classes, split by namespace: those that IsMenu accepts belong
        // to the menu half, all others to the run half
        private static readonly System.Type[] MenuPatches;
        private static readonly System.Type[] RunPatches;

        static Isolation()
        {
            // Patch classes are the types that carry a HarmonyAttribute directly; inherited
            // attributes are not looked at.
            var classes = typeof(Isolation).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyAttribute), false).Length != 0)
                .ToArray();
            // The two filters are complements, so every patch class goes into exactly one half.
            MenuPatches = classes.Where(IsMenu).ToArray();
            RunPatches = classes.Where(t => !IsMenu(t)).ToArray();
        }

        /// <summary>Called once, from the plugin's Awake.</summary>
        public static void Init()
        {
            // Both listeners can fire for one single-mode load, so OnScene may run twice;
            // EnableMenu and DisableRun return early when already done, and the check before
            // DisableAll skips it once everything is off.
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged +=
                (_, scene) => OnScene(scene);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (mode == UnityEngine.SceneManagement.LoadSceneMode.Single) OnScene(scene);
            };
            EnableMenu();
        }

        private static void OnScene(UnityEngine.SceneManagement.Scene scene)
        {
            try
            {
                if (scene.name == TitleScene)
                {
                    // the front of the game: Boss Rush is over (whether it ended or was stopped)
                    BossRushRun.OnTitleScreen();
                    DisableRun();
                    EnableMenu();
                }
                else if (!BossRushRun.Active && !SaveGuard.ForceBlock)
                {
                    // any other scene and no run going: the game is plain, in full.
                    // (While a run is going the listener stays: its transitions are
                    // the run's business.)
                    if (MenuOn || RunOn || (Plugin.Instance && Plugin.Instance.enabled))
                        DisableAll(scene.name);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Boss Rush isolation: " + e);
            }
        }

        public static void EnableMenu()
        {
            // the mod's own switch, not the game's patches
            if (Plugin.Instance) Plugin.Instance.enabled = true;

            // A second call only turns the component back on; the patches are not reinstalled.
            if (_menu != null) return;
            _menu = Install("menu", MenuPatches);
            Plugin.Log.LogInfo("Boss Rush: title screen, menu patches installed (" + Patched(_menu) + " methods)");

            // if the game already has its UI manager, inject on the next frame
            var ui = Object.FindAnyObjectByType<UIManager>();
            // The coroutine runs on the plugin, so with no Plugin.Instance, or no UIManager in the
            // scene yet, nothing is injected here.
            if (ui && Plugin.Instance) Plugin.Instance.StartCoroutine(InjectNextFrame(ui));
        }

        private static IEnumerator InjectNextFrame(UIManager ui)
        {
            yield return null; // one frame later
            // Checked again after the wait, because the UIManager may be gone or the menu half off
            // by then; DisableAll also cancels this coroutine.
            if (ui && _menu != null) BossRushMenu.Inject(ui);
        }

        public static bool EnableRun()
        {
            // A run half that is already installed counts as success and is not installed again.
            if (_run != null) return true;
            try
            {
                float t0 = Time.realtimeSinceStartup;
                _run = Install("run", RunPatches);
                // This sits inside the try, so an exception from SaveGuard.PatchPlatform, with
                // _run already set, leads to DisableRun taking the run half off.
                SaveGuard.PatchPlatform(_run);
                Plugin.Log.LogInfo("Boss Rush: run patches installed (" + Patched(_run) + " methods, "
                    + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms)");
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Boss Rush: couldn't install the run patches, run not started: " + e);
                DisableRun(); // a half installed is not a run: put back what did go on
                return false;
            }
        }

        /// <summary>Take the run's half off (its own instance only: the menu stays).</summary>
        public static void DisableRun()
        {
            if (_run == null) return;
            // UnpatchSelf removes only the patches owned by this instance's id, so the menu half
            // is untouched.
            _run.UnpatchSelf();
            _run = null;
            SaveGuard.PlatformUnpatched();
            Plugin.Log.LogInfo("Boss Rush: run patches removed");
        }

        /// <summary>
        /// Turns things off in order: the run half, the menu half, then the component itself and
        /// the mod's on-screen objects.
        /// </summary>
        private static void DisableAll(string scene)
        {
            DisableRun();
            if (_menu != null)
            {
                _menu.UnpatchSelf();
                _menu = null;
            }
            // the mod's own switch, not merely its patches: its coroutines are
            // stopped with it, and the mod's own on-screen things (the banner, the
            // timer, faded menu bars) are put away
            if (Plugin.Instance)
            {
                Plugin.Instance.StopAllCoroutines();
                // With enabled false, Unity stops calling the plugin's Update and LateUpdate, so
                // the run and menu ticks stop too.
                Plugin.Instance.enabled = false;
            }
            BossBanner.Destroy();
            TimerHud.Destroy();
            MenuKit.RestoreFades();

            // count the game methods that are still patched by any of the mod's
            // Harmony instances
            int left = HarmonyLib.Harmony.GetAllPatchedMethods()
                .Count(m =>
                {
                    var info = HarmonyLib.Harmony.GetPatchInfo(m);
                    // The Install ids are the plugin GUID plus ".menu" or ".run", so the prefix
                    // matches both halves; the count is only logged.
                    return info != null && info.Owners.Any(o => o.StartsWith(Plugin.PluginGuid));
                });
            Plugin.Log.LogInfo("Boss Rush: '" + scene + "' is not Boss Rush: mod switched off ("
                + left + " game methods still patched by it)");
        }

        private static Harmony Install(string set, System.Type[] classes)
        {
            // For set "run" the id is the plugin's GUID followed by ".run", which the owner check
            // in DisableAll relies on.
            var harmony = new Harmony(Plugin.PluginGuid + "." + set);
            // Each class is patched separately; an exception from one stops the loop, takes off
            // what the classes before it patched, and goes to the caller.
            try { foreach (var type in classes) harmony.CreateClassProcessor(type).Patch(); }
            catch { harmony.UnpatchSelf(); throw; }
            return harmony;
        }

        private static int Patched(Harmony harmony)
        {
            return harmony.GetPatchedMethods().Count();
        }

        // ------------------------------------------------------------------ dev tools

        /// <summary>Developer test: full off-then-on.</summary>
        internal static void DevSwitchOffAndBack()
        {
            EnableRun();
            DisableAll("isolation test");
            EnableMenu();
        }

        /// <summary>Called on plugin destroy: nothing of ours survives.</summary>
        public static void Shutdown()
        {
            // Unlike DisableAll, this leaves the component's enabled flag and the on-screen
            // objects alone.
            DisableRun();
            _menu?.UnpatchSelf();
            _menu = null;
        }

        // Patch classes in BossRush.Menu and BossRush.Patches belong to the menu
        // half; all other patch classes belong to the run half.
        private static bool IsMenu(System.Type t)
        {
            // The namespace must match exactly, so a type in a deeper namespace such as
            // BossRush.Menu.X goes to the run half.
            return t.Namespace == "BossRush.Menu" || t.Namespace == "BossRush.Patches";
        }
    }
}
