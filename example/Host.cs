/*
 * Does the host's part and no more: makes the game's managers and the hero, creates the plug-in
 * the way BepInEx does, loads the title scene, builds each boss room as it loads (the boss's
 * bodies with their health, and an entry gate), and plays frames. Boss deaths set the boss's flag,
 * as the game does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BossRush.Run;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BossRush.Example
{
    public sealed class Host
    {
        public GameManager Game { get; private set; }
        public HeroController Hero { get; private set; }
        public Plugin Plugin { get; private set; }
        public UIManager Ui => UIManager.instance;

        /// <summary>Boots the game up to the title menu.</summary>
        public void Boot()
        {
            Game = new GameObject("GameManager").AddComponent<GameManager>();
            Hero = new GameObject("Hero").AddComponent<HeroController>();
            UnityEngine.Object.DontDestroyOnLoad(Hero);
            Hero.gameObject.AddComponent<Rigidbody2D>();
            var pluginHost = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(pluginHost);
            Plugin = pluginHost.AddComponent<Plugin>();
            SceneManager.sceneLoaded += (scene, _) => BuildRoom(scene);
            AddGear();
            Title();
        }

        /// <summary>The game's crests and tools, which the loadout pages offer.</summary>
        private static void AddGear()
        {
            foreach (var (name, slots) in new[] { ("Hunter", new[] { ToolItemType.Red, ToolItemType.Blue, ToolItemType.Yellow }), ("Reaper", new[] { ToolItemType.Red, ToolItemType.Red, ToolItemType.Blue }) })
                ToolItemManager.Crests.Add(new ToolCrest
                {
                    name = name, DisplayName = new TeamCherry.Localization.LocalisedString(name),
                    Slots = slots.Select((t, i) => new ToolCrest.SlotInfo { Type = t, Position = new Vector2(i - 1, 0) }).ToArray(),
                });
            foreach (var (name, type) in new[] { ("Straight Pin", ToolItemType.Red), ("Druid's Eye", ToolItemType.Blue), ("Compass", ToolItemType.Yellow) })
                ToolItemManager.Tools.Add(new ToolItem { name = name, Type = type, DisplayName = new TeamCherry.Localization.LocalisedString(name), Description = new TeamCherry.Localization.LocalisedString(name) });
        }

        /// <summary>Loads the title scene and starts its UI manager, as the game does at the front.</summary>
        public void Title()
        {
            SceneManager.LoadScene(Isolation.TitleScene);
            new GameObject("UIManager").AddComponent<UIManager>().Start();
            Frames(20);
        }

        public void Frames(int n, float dt = 1f / 60f)
        {
            for (int i = 0; i < n; i++)
            {
                Engine.Frame(dt);
                // The title scene is where the game goes back to after a run.
                if (SceneManager.GetActiveScene().name == Isolation.TitleScene && !UIManager.instance)
                    new GameObject("UIManager").AddComponent<UIManager>().Start();
                MarkDefeats();
            }
        }

        /// <summary>Plays up to a number of seconds of frames, stopping early once the condition holds.</summary>
        public bool Until(Func<bool> done, float seconds = 30f)
        {
            for (float t = 0; t < seconds; t += 0.1f)
            {
                if (done()) return true;
                Frames(1, 0.1f);
            }
            return done();
        }

        /// <summary>Every selectable that can be pressed now: on the mod's page, else the title menu.</summary>
        public List<Selectable> Buttons()
        {
            var page = BossRush.Menu.MenuKit.CurrentPage;
            if (page != null) return page.AllSelectables.Where(s => s && s.gameObject.activeInHierarchy).ToList();
            return Ui && Ui.mainMenuButtons && Ui.mainMenuButtons.gameObject.activeInHierarchy
                ? Ui.mainMenuButtons.GetComponentsInChildren<MenuButton>().Cast<Selectable>().ToList() : new List<Selectable>();
        }

        public static string Label(Selectable s)
        {
            var texts = s.GetComponentsInChildren<Text>(true).Where(t => t.gameObject.activeSelf && t != (s as MenuOptionHorizontal)?.optionText).Select(t => t.text);
            var label = string.Join(" ", texts).Trim();
            return s is MenuOptionHorizontal o && o.optionList.Length > 0 ? $"{label} < {o.optionList[o.selectedOptionIndex]} >" : label;
        }

        /// <summary>Submits a button, or steps an option right (or left).</summary>
        public void Press(Selectable s, bool left = false)
        {
            if (s is MenuButton b) b.OnSubmit(new BaseEventData());
            else if (s is MenuOptionHorizontal o) o.OnMove(new AxisEventData { moveDir = left ? MoveDirection.Left : MoveDirection.Right });
            Frames(20);
        }

        public Selectable Find(string label) => Buttons().FirstOrDefault(s => Label(s).StartsWith(label, StringComparison.OrdinalIgnoreCase));

        public void Back()
        {
            var page = BossRush.Menu.MenuKit.CurrentPage;
            if (page != null && page.Back && page.Back.gameObject.activeInHierarchy) Press(page.Back);
            else Frames(20);
        }

        public string Title_ => BossRush.Menu.MenuKit.CurrentPage?.Title ?? "Title menu";

        /// <summary>The boss bodies in the current room.</summary>
        public List<HealthManager> Bosses() => BossRushRun.Active
            ? UnityEngine.Object.FindObjectsByType<HealthManager>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(h => h.gameObject.scene == SceneManager.GetActiveScene()).ToList()
            : new List<HealthManager>();

        /// <summary>The hero's needle: one hit on every living boss body.</summary>
        public void Hit(int damage)
        {
            foreach (var h in Bosses().Where(h => !h.isDead && h.gameObject.activeInHierarchy))
                h.TakeDamage(new HitInstance { DamageDealt = damage, Multiplier = 1f, AttackType = AttackTypes.Nail });
            Frames(2);
        }

        /// <summary>A boss hits the hero.</summary>
        public void Hurt(int masks)
        {
            Hero.TakeDamage(null, GlobalEnums.CollisionSide.left, masks, GlobalEnums.HazardType.ENEMY);
            Frames(2);
        }

        private readonly HashSet<HealthManager> _flagged = new();

        private void MarkDefeats()
        {
            if (!BossRushRun.Active || BossRushRun.Save == null) return;
            var boss = BossRushRun.Current;
            var bodies = Bosses();
            if (bodies.Count == 0 || !bodies.All(h => h.isDead) || !_flagged.Add(bodies[0])) return;
            var flag = HarmonyLib.AccessTools.Field(typeof(PlayerData), BossCatalog.FlagOf(boss));
            if (flag != null && flag.FieldType == typeof(bool)) flag.SetValue(Game.playerData, true);
        }

        /// <summary>Builds a boss room: its entry gate and the boss's bodies.</summary>
        private void BuildRoom(Scene scene)
        {
            var boss = BossCatalog.All.FirstOrDefault(b => b.scene == scene.name);
            if (boss == null || !BossRushRun.Active) return;
            var gate = new GameObject(BossRushRun.ResolveGate(boss) is { Length: > 0 } g ? g : "left1").AddComponent<TransitionPoint>();
            gate.transform.position = new Vector3(10, 5, 0);
            var names = FightControl.EndObjects(boss);
            foreach (var name in names.Count > 0 ? names : new List<string> { boss.name })
            {
                var body = new GameObject(name);
                body.SetActive(false);
                body.transform.position = new Vector3(40, 5, 0);
                var hm = body.AddComponent<HealthManager>();
                hm.hp = 300;
                body.SetActive(true);
            }
        }
    }
}
