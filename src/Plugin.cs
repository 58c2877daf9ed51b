/*
 * BepInEx entry component. Awake sets the static Log and Instance before the run and Isolation
 * Init calls that read them, Update drives the run and menu ticks each frame, and OnDestroy takes
 * all patches off through Isolation.Shutdown.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using BossRush.Run;
using BossRush.Menu;

namespace BossRush
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.bossrushmod.silksong.bossrush";
        public const string PluginName = "Boss Rush";
        public const string PluginVersion = "1.1.1";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            BossRushRun.Init();
            // the mod goes on and off with the title screen: this installs that switch
            Isolation.Init();
            Log.LogInfo("Boss Rush " + PluginVersion + " loaded");
        }

        private void Update()
        {
            BossRushRun.Tick();
            BossRushMenu.Tick();
            // GetKeyDown is true only on the frame of the press, so holding F8 requests one skip.
            if (BossRushRun.Active && Input.GetKeyDown(KeyCode.F8))
                BossRushRun.RequestSkip();
        }

        // runs after every Update of the frame
        private void LateUpdate()
        {
            DebugOptions.LateTick();
        }

        private void OnDestroy()
        {
            Isolation.Shutdown();
        }
    }
}
