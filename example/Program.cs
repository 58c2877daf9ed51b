/*
 * The example: boots the stand-in game with the plug-in, then reads commands from standard input
 * and prints what the plug-in shows. Commands: a number presses that button (or steps that option
 * right), "<n" steps it left, "back", "hit [damage]", "hurt [masks]", "f8", "key <KeyCode name>"
 * (presses that key, e.g. UpArrow or F9), "wait [seconds]", "quit". The config folder is
 * ./BepInEx/config unless BEPINEX_CONFIG_PATH says otherwise.
 */
using System;
using System.Globalization;
using System.Linq;
using BossRush.Run;
using UnityEngine;
using UnityEngine.UI;

namespace BossRush.Example
{
    public static class Program
    {
        public static void Main()
        {
            var host = new Host();
            host.Boot();
            Show(host);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) { Show(host); continue; }
                int Arg(int fallback) => parts.Length > 1 && int.TryParse(parts[1], out var v) ? v : fallback;
                var buttons = host.Buttons();
                switch (parts[0].ToLowerInvariant())
                {
                    case "quit": return;
                    case "back": host.Back(); break;
                    case "hit": host.Hit(Arg(100)); break;
                    case "hurt": host.Hurt(Arg(1)); break;
                    case "f8": Input.Press(KeyCode.F8); host.Frames(2); break;
                    case "key" when parts.Length > 1 && Enum.TryParse(parts[1], true, out KeyCode key): Input.Press(key); host.Frames(2); break;
                    case "wait": host.Frames(Arg(1) * 10, 0.1f); break;
                    default:
                        bool left = parts[0].StartsWith("<");
                        if (int.TryParse(parts[0].TrimStart('<'), out int n) && n >= 1 && n <= buttons.Count) host.Press(buttons[n - 1], left);
                        else Console.WriteLine("? commands: <n>, <<n>, back, hit [damage], hurt [masks], f8, key <KeyCode>, wait [s], quit");
                        break;
                }
                host.Frames(20);
                Show(host);
            }
        }

        private static void Show(Host host)
        {
            if (BossRushRun.Active)
            {
                Console.WriteLine($"== Run: {host.Game.GetSceneNameString()}  hero {host.Game.playerData.health}/{host.Game.playerData.CurrentMaxHealth} masks"
                    + string.Concat(host.Bosses().Select(h => $"  {h.name} {Math.Max(0, h.hp)} hp")));
                Overlays();
                return;
            }
            Console.WriteLine($"== {host.Title_}");
            foreach (var label in BossRush.Menu.MenuKit.CurrentPage?.Free.GetComponentsInChildren<Text>().Where(t => t.text.Length > 0 && !t.GetComponentInParent<Selectable>()) ?? Enumerable.Empty<Text>())
                Console.WriteLine("   " + label.text.Replace('\n', ' '));
            var buttons = host.Buttons();
            for (int i = 0; i < buttons.Count; i++) Console.WriteLine($"  {i + 1}. {Host.Label(buttons[i])}");
            Overlays();
        }

        /// <summary>The banner and timer texts that are showing, over a run or a menu.</summary>
        private static void Overlays()
        {
            foreach (var root in new[] { "BossRushBanner", "BossRushTimer" })
            {
                var go = GameObject.Find(root);
                if (!go) continue;
                foreach (var t in go.GetComponentsInChildren<Text>().Where(t => t.text.Length > 0 && t.color.a > 0))
                    Console.WriteLine($"   [{t.name}] {t.text.Replace('\n', ' ')}");
            }
        }
    }
}
