// One booted game for all tests (the plug-in and the stand-in keep static state), and a fresh
// title screen with an empty config folder before each test.
using System;
using System.IO;
using System.Linq;
using BossRush.Example;
using BossRush.Run;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BossRush.Tests
{
    internal static class Game
    {
        private static Host _host;

        public static Host Fresh()
        {
            if (_host == null)
            {
                Environment.SetEnvironmentVariable("BEPINEX_CONFIG_PATH", Path.Combine(Path.GetTempPath(), "bossrush-tests-" + Environment.ProcessId));
                _host = new Host();
                _host.Boot();
            }
            _host.Title();
            HarmonyLib.AccessTools.Field(typeof(BossRush.Menu.MenuKit), "_opening").SetValue(null, false);
            _host.Frames(40, 0.1f);
            foreach (var f in Directory.Exists(BossRushStorage.Folder) ? Directory.GetFiles(BossRushStorage.Folder, "*", SearchOption.AllDirectories) : Array.Empty<string>())
                if (Path.GetFileName(f) != "catalog.json") File.Delete(f);
            foreach (var name in new[] { "_settings", "_loadout" })
                HarmonyLib.AccessTools.Field(typeof(BossRush.Menu.BossRushMenu), name).SetValue(null, null);
            _host.Game.playerData = PlayerData.CreateNewSingleton(false);
            _host.Hero.cState.dead = false;
            _host.Hero.RegainControl();
            return _host;
        }

        public static string Config(string file) => Path.Combine(BossRushStorage.Folder, file);

        public static void Settings(RunSettings s) => BossRushStorage.SaveSettings(s);

        public static T Read<T>(string file) => JsonConvert.DeserializeObject<T>(File.ReadAllText(Config(file)));

        /// <summary>Title → BOSS RUSH → a style page.</summary>
        public static void Open(Host h, string style)
        {
            h.Press(h.Find("BOSS RUSH"));
            h.Press(h.Find(style));
        }

        /// <summary>Starts a rush from the Boss Rush page and waits for the first room.</summary>
        public static void StartRush(Host h)
        {
            Open(h, "Boss Rush");
            h.Press(h.Find("Start Run"));
            Assert.True(h.Until(() => BossRushRun.Active && h.Bosses().Count > 0), h.Title_ + string.Join("\n", BepInEx.Logging.ManualLogSource.Lines.TakeLast(15)));
            h.Frames(30, 0.1f);
        }

        /// <summary>Kills the boss and waits for the run to move on.</summary>
        public static void Defeat(Host h)
        {
            int index = BossRushRun.Save.bossIndex;
            h.Hit(100000);
            Assert.True(h.Until(() => !BossRushRun.Active || BossRushRun.Save.bossIndex > index));
        }

        public static RunSettings Custom(params string[] ids) => new RunSettings { mode = RushMode.Custom, customOrder = ids.ToList(), permadeath = false };
    }
}
