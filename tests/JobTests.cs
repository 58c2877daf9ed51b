// One short test per job, driven through the menus and the run as a player would.
using System.IO;
using System.Linq;
using BossRush.Menu;
using BossRush.Run;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static BossRush.Tests.Game;

namespace BossRush.Tests
{
    /// <summary>
    /// Drives the plug-in end to end through the one shared host. Each test calls Fresh for a title
    /// screen with an empty config folder and reset menu state, and writes settings where it needs
    /// a short, fixed boss order. It then presses labelled buttons and keys, deals hits and polls
    /// with Until before asserting on the run's save, the files and the page title. Open, StartRush
    /// and Defeat carry the common menu paths. Tests share static run and patch state, which is why
    /// parallel runs are switched off and each test begins with Fresh.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void TitleButtonOpensHubAndBothStylePages()
        {
            var h = Fresh();
            // Fresh returns to the title before every test, so exactly one entry here shows the
            // title button is not added again each time the title is rebuilt.
            Assert.Equal(1, h.Buttons().Count(b => Example.Host.Label(b) == "BOSS RUSH"));
            h.Press(h.Find("BOSS RUSH"));
            Assert.Equal("Boss Rush", h.Title_);
            h.Press(h.Find("Single Boss"));
            Assert.Equal("Single Boss", h.Title_);
            // Back leaves the Single Boss page for the hub, where the Boss Rush page is opened
            // next.
            h.Back();
            h.Press(h.Find("Boss Rush"));
            Assert.NotNull(h.Find("Start Run"));
        }

        [Fact]
        public void DefeatMovesOnAndSavedRunContinues()
        {
            var h = Fresh();
            // Three bosses, so that after one defeat the run is mid-way and can be saved and
            // continued.
            Settings(Custom("defeatedBellBeast", "defeatedLace1", "defeatedMossMother"));
            StartRush(h);
            Defeat(h);
            // Index 0 was the first boss; a defeat advances it to 1 in memory.
            Assert.Equal(1, BossRushRun.Save.bossIndex);
            Assert.True(h.Until(() => h.Game.GetSceneNameString() == "Bone_East_12"));
            // The file on disk holds the same index, which is what the Continue button reads after
            // the title is reloaded.
            Assert.Equal(1, BossRushStorage.LoadRun().bossIndex);

            h.Title();
            Open(h, "Boss Rush");
            // The label counts from one: saved index 1 of 3 bosses reads as boss 2/3.
            h.Press(h.Find("Continue: boss 2/3"));
            Assert.True(h.Until(() => BossRushRun.Active && h.Bosses().Count > 0));
            Assert.Equal("defeatedLace1", BossRushRun.Current.id);
            // Continuing counts one resume and starts at the second id in the order, not the
            // first.
            Assert.Equal(1, BossRushRun.Save.resumes);
        }

        [Fact]
        public void F8SkipsAFightingBossButNotWhileTheHeroIsBusy()
        {
            var h = Fresh();
            Settings(Custom("defeatedBellBeast", "defeatedLace1"));
            StartRush(h);
            // With control taken from the hero, F8 must be ignored: the index stays 0.
            h.Hero.RelinquishControl();
            Input.Press(KeyCode.F8);
            h.Frames(2);
            Assert.Equal(0, BossRushRun.Save.bossIndex);

            h.Hero.RegainControl();
            Input.Press(KeyCode.F8);
            h.Frames(2);
            // Once control is back, the same key skips to index 1, and the first boss's stats
            // record that it was skipped.
            Assert.Equal(1, BossRushRun.Save.bossIndex);
            Assert.True(BossRushRun.Save.stats[0].failsafeSkip);
        }

        [Fact]
        public void DeathRetriesTheBossOrEndsAPermadeathRun()
        {
            var h = Fresh();
            Settings(Custom("defeatedBellBeast", "defeatedLace1"));
            StartRush(h);
            // Hurt(5) with the 5 starting masks kills the hero.
            h.Hurt(5);
            // Without permadeath the run counts one death, revives the hero at full health and
            // stays on the same boss.
            Assert.True(h.Until(() => BossRushRun.Save.deaths == 1 && !h.Hero.cState.dead && h.Game.playerData.health == 5));
            Assert.Equal(0, BossRushRun.Save.bossIndex);

            var s = Custom("defeatedBellBeast", "defeatedLace1");
            s.permadeath = true;
            // Fresh returns the same host as h, so its result is not needed; it only resets the
            // title, files and menu state for the permadeath half.
            Fresh();
            Settings(s);
            StartRush(h);
            h.Hurt(5);
            Assert.True(h.Until(() => h.Title_ == "Run Over"));
            // A permadeath death ends the run: no saved run remains and the history holds one
            // entry with outcome Died.
            Assert.Null(BossRushStorage.LoadRun());
            Assert.Equal("Died", BossRushStorage.LoadHistory().Single().outcome);
        }

        [Fact]
        public void LastBossShowsResultsAndHistoryListsTheRun()
        {
            var h = Fresh();
            // A one-boss order makes the first defeat the last, so the results page follows
            // directly.
            Settings(Custom("defeatedBellBeast"));
            StartRush(h);
            Defeat(h);
            Assert.True(h.Until(() => h.Title_ == "Run Complete"));
            var summary = BossRushStorage.LoadSummary();
            Assert.True(summary.completed && summary.seen);
            Assert.True(summary.bosses.Single().cleared);

            h.Back();
            h.Press(h.Find("History"));
            // The history row's label carries the outcome and cleared count with the spacing the
            // list uses; pressing it reopens the same results page.
            Assert.Contains("Cleared    1/1", Example.Host.Label(h.Buttons()[0]));
            h.Press(h.Buttons()[0]);
            Assert.Equal("Run Complete", h.Title_);
            h.Press(h.Find("Per Boss"));
            // The Per Boss view lists each boss numbered from one in plain Text children of the
            // page.
            Assert.Contains(MenuKit.CurrentPage.Free.GetComponentsInChildren<UnityEngine.UI.Text>(), t => t.text == "1. Bell Beast");
        }

        [Fact]
        public void DifficultyPageScalesBossHealth()
        {
            var h = Fresh();
            Settings(Custom("defeatedBellBeast"));
            Open(h, "Boss Rush");
            h.Press(h.Find("Difficulty"));
            h.Press(h.Find("Boss Health"));
            // One press gives 11, and nine more give 20, so each press adds one step and the
            // setting is saved at once.
            Assert.Equal(11, BossRushStorage.LoadSettings().difficulty.bossHp);
            for (int i = 0; i < 9; i++) h.Press(h.Find("Boss Health"));
            Assert.Equal(20, BossRushStorage.LoadSettings().difficulty.bossHp);
            h.Back();
            h.Press(h.Find("Start Run"));
            Assert.True(h.Until(() => BossRushRun.Active && h.Bosses().Count > 0));
            h.Frames(30, 0.1f);
            h.Hit(100);
            // This checks the boss's remaining health after a 100-point hit at the raised setting,
            // read after the 30 frames that let the fight begin.
            Assert.Equal(250, h.Bosses().Single().hp);
        }

        [Fact]
        public void OptionsToggleTimerAndDebugAids()
        {
            var h = Fresh();
            Open(h, "Boss Rush");
            h.Press(h.Find("Options"));
            h.Press(h.Find("Show Timer"));
            // Show Timer starts on, so one press turns it off in the saved settings.
            Assert.False(BossRushStorage.LoadSettings().showTimer);
            Assert.Null(h.Find("Debug: Invincible"));

            // The debug rows stay hidden until this eight-key arrow sequence is entered; two
            // frames after each press let the update read the key.
            foreach (var key in new[] { KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.LeftArrow, KeyCode.RightArrow })
            {
                Input.Press(key);
                h.Frames(2);
            }
            h.Press(h.Find("Debug: Invincible"));
            h.Press(h.Find("Debug: One-Hit Kills"));
            h.Press(h.Find("Debug: Flight"));
            var s = BossRushStorage.LoadSettings();
            // Each debug toggle is saved to settings and applied at once to the static
            // DebugOptions flags.
            Assert.True(s.debugInvincible && s.debugOneShot && s.debugFlight);
            Assert.True(DebugOptions.Invincible && DebugOptions.OneShot && DebugOptions.Flight);
        }

        [Fact]
        public void StarterAndIntermissionLoadoutsApply()
        {
            var h = Fresh();
            var s = Custom("defeatedBellBeast", "defeatedLace1");
            // EachBoss brings up a loadout page between bosses, which the second half of this test
            // uses.
            s.loadoutChanges = LoadoutChanges.EachBoss;
            Settings(s);
            Open(h, "Boss Rush");
            h.Press(h.Find("Starter Loadout"));
            h.Press(h.Find("Masks"));
            // One press on Masks raises the starter loadout from 5 to 6.
            Assert.Equal(6, BossRushStorage.LoadLoadout().masks);
            // The row's health bar, cloned from the save slot's, shows the 6 masks and none of the slot's
            var bar = Object.FindObjectsByType<SaveProfileHealthBar>(FindObjectsSortMode.None).Single(b => b.name == "HealthBar");
            Assert.Equal(6, bar.transform.Cast<Transform>().Count(c => c.gameObject.activeSelf));
            h.Back();
            h.Press(h.Find("Start Run"));
            Assert.True(h.Until(() => BossRushRun.Active && h.Bosses().Count > 0));
            Assert.Equal(6, h.Game.playerData.CurrentMaxHealth);

            h.Frames(30, 0.1f);
            Defeat(h);
            // After the first defeat the intermission page names the next boss and its place in
            // the order.
            Assert.True(h.Until(() => h.Title_ == "Next: Lace (2/2)"));
            h.Press(h.Find("Masks"));
            // This press changes the loadout stored in the run's save, not the starter loadout,
            // taking it from 6 to 7.
            Assert.Equal(7, BossRushStorage.LoadRun().loadout.masks);
            h.Press(h.Find("Continue Run"));
            Assert.True(h.Until(() => BossRushRun.Active && h.Bosses().Count > 0));
            Assert.Equal("defeatedLace1", BossRushRun.Current.id);
            // The second fight starts with the intermission's 7 masks.
            Assert.Equal(7, h.Game.playerData.CurrentMaxHealth);
        }

        [Fact]
        public void CustomOrderEditorAddsBosses()
        {
            var h = Fresh();
            Settings(new RunSettings { mode = RushMode.Custom });
            Open(h, "Boss Rush");
            h.Press(h.Find("Edit Custom Order"));
            Assert.Equal("Custom Order", h.Title_);
            var before = BossRushStorage.LoadSettings().customOrder.Count;
            h.Press(h.Buttons().First(b => Example.Host.Label(b).Contains("Moss Mother")));
            // Pressing a boss row appends its id to the saved custom order, adding one entry.
            Assert.Equal(before + 1, BossRushStorage.LoadSettings().customOrder.Count);
            Assert.Contains("defeatedMossMother", BossRushStorage.LoadSettings().customOrder);
        }

        [Fact]
        public void IsolationPatchesMenuOnTitleAndRemovesAllElsewhere()
        {
            var h = Fresh();
            // On the title only the menu half of the patches is installed; the run half stays off.
            Assert.True(Isolation.MenuOn);
            Assert.False(Isolation.RunOn);
            UnityEngine.SceneManagement.SceneManager.LoadScene("Tut_01");
            Assert.False(Isolation.MenuOn);
            Assert.False(Plugin.Instance.enabled);
            // Outside the title the plug-in disables itself and leaves no patch owned by any of
            // its Harmony ids.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Any(o => o.StartsWith(Plugin.PluginGuid)));
            h.Title();
            Assert.True(Isolation.MenuOn && Plugin.Instance.enabled);

            // A patch class that throws takes off what its half had patched so far, run or menu
            bool Patched(string half) => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid + half));
            // Swaps the last class of the named static patch list for BrokenPatch while install
            // runs, and restores it in finally so later tests get the real list even when an
            // assert fails.
            void Broken(string half, System.Action install)
            {
                var classes = (System.Type[])AccessTools.Field(typeof(Isolation), half).GetValue(null);
                var last = classes[^1];
                classes[^1] = typeof(BrokenPatch);
                try { install(); } finally { classes[^1] = last; }
            }
            // EnableRun reports the failure by returning false, and no patch owned by the run id
            // is left behind.
            Broken("RunPatches", () => Assert.False(Isolation.EnableRun()));
            Assert.False(Patched(".run"));
            UnityEngine.SceneManagement.SceneManager.LoadScene("Tut_01");
            // The scene load takes the menu patches off first, so EnableMenu installs from
            // nothing; it lets the exception out, yet leaves no menu-owned patch.
            Broken("MenuPatches", () => Assert.ThrowsAny<System.Exception>(Isolation.EnableMenu));
            Assert.False(Patched(".menu"));
            h.Title();
            // With the real list restored, returning to the title installs the menu half again.
            Assert.True(Isolation.MenuOn);
        }
    }

    /// <summary>Its target doesn't exist, so patching it throws.</summary>
    [HarmonyPatch(typeof(UIManager), "NoSuchMethod")]
    internal static class BrokenPatch { private static void Prefix() { } }
}
