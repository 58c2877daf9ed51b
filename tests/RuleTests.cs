// The rules the jobs rest on: storage, catalog upgrade, run plans, clamping, times and texts.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BossRush.Run;
using Xunit;
using static BossRush.Tests.Game;

namespace BossRush.Tests
{
    /// <summary>
    /// Checks, mostly without menus, the rules the jobs depend on. BossRushStorage must fall back
    /// to defaults on bad files, keep only valid runs and back up and restore a run around tests.
    /// An old catalog must be rebuilt while user entries and edits survive. RunPlan must choose
    /// bosses by mode and the optional flag, Clamp must pull out-of-range settings back, and
    /// RunStats and Loc must format times and texts.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void StorageRoundTripsAndFallsBack()
        {
            Fresh();
            // With no settings file the defaults apply, and they have permadeath on.
            Assert.True(BossRushStorage.LoadSettings().permadeath);
            File.WriteAllText(Config("settings.json"), "{not json");
            // Unreadable JSON gives default settings rather than an exception.
            Assert.Equal(RushMode.Full, BossRushStorage.LoadSettings().mode);
            BossRushStorage.SaveSettings(new RunSettings { mode = RushMode.Act2, keepPreamble = new List<string> { "x" } });
            BossRushStorage.SaveSettings(new RunSettings { mode = RushMode.Act3 });
            Assert.Equal(RushMode.Act3, BossRushStorage.LoadSettings().mode);
            // A later save replaces the earlier one, and no settings.json.tmp is left beside it.
            Assert.False(File.Exists(Config("settings.json.tmp")));

            BossRushStorage.SaveLoadout(new Loadout { masks = 8 }, 2);
            // Saved with 2, the loadout reads back as 8 masks with 3, while 1 still gives the
            // default 5.
            Assert.Equal(8, BossRushStorage.LoadLoadout(3).masks);
            Assert.Equal(5, BossRushStorage.LoadLoadout(1).masks);

            // Mode 99 is outside the enum, the first boss is null and difficulty is null, so
            // loading must repair all three.
            File.WriteAllText(Config("last_run.json"), "{\"mode\": 99, \"bosses\": [null, {\"id\": \"a\"}], \"difficulty\": null}");
            var s = BossRushStorage.LoadSummary();
            Assert.Equal(RushMode.Custom, s.mode);
            Assert.Single(s.bosses);
            // The unknown mode becomes Custom, the null boss is dropped, leaving one, and
            // difficulty is filled in.
            Assert.NotNull(s.difficulty);

            BossRushStorage.SaveRun(new RunSave { mode = RushMode.Single, stages = { "defeatedBellBeast" } });
            // A saved run in Single mode is not offered back: LoadRun gives null.
            Assert.Null(BossRushStorage.LoadRun());
        }

        [Fact]
        public void AbilitySwitchedOffStaysOffAfterReload()
        {
            Fresh();
            var l = new Loadout();
            l.abilities.Remove("hasDash");
            BossRushStorage.SaveLoadout(l);
            // Loading and saving again must neither restore the removed ability nor duplicate the
            // others.
            BossRushStorage.SaveLoadout(BossRushStorage.LoadLoadout());
            var loaded = BossRushStorage.LoadLoadout().abilities;
            Assert.DoesNotContain("hasDash", loaded);
            Assert.Equal(loaded.Distinct(), loaded);
        }

        [Fact]
        public void TestRunsBackUpAndRestoreThePlayersRun()
        {
            Fresh();
            BossRushStorage.SaveRun(new RunSave { bossIndex = 4, stages = { "defeatedBellBeast" } });
            BossRushStorage.BackupForTest();
            BossRushStorage.SaveRun(new RunSave { bossIndex = 1, stages = { "defeatedBellBeast" } });
            // A second backup does not replace the first, so the restore brings back index 4, not
            // 1.
            BossRushStorage.BackupForTest();
            BossRushStorage.RestoreAfterTest();
            Assert.Equal(4, BossRushStorage.LoadRun().bossIndex);
            // Restoring also deletes the backup file.
            Assert.False(File.Exists(Config("run.json.beforetest")));
        }

        [Fact]
        public void OldCatalogIsRebuiltKeepingCustomEntries()
        {
            Fresh();
            // A file that can't be read gives the defaults and is left as it is, to be mended
            var broken = "{\"version\": 30, \"bosses\": [{\"id\": \"myBoss\"},";
            File.WriteAllText(Config("catalog.json"), broken);
            // Load is private, so it is called by reflection to read the catalog file directly.
            var load = HarmonyLib.AccessTools.Method(typeof(BossCatalog), "Load");
            Assert.DoesNotContain((List<BossDef>)load.Invoke(null, null), b => b.id == "myBoss");
            Assert.Equal(broken, File.ReadAllText(Config("catalog.json")));

            // A version 1 file holding an edited built-in entry and a user boss.
            File.WriteAllText(Config("catalog.json"), "{\"version\": 1, \"bosses\": [{\"id\": \"defeatedBellBeast\", \"name\": \"Edited\", \"gate\": \"door1\"}, {\"id\": \"myBoss\", \"name\": \"Mine\", \"scene\": \"X\"}]}");
            var list = (List<BossDef>)load.Invoke(null, null);
            var bell = list.Single(b => b.id == "defeatedBellBeast");
            // The built-in name replaces the edited one, the user's gate is kept and the missing
            // scene is filled from the built-in data.
            Assert.Equal("Bell Beast", bell.name);
            Assert.Equal("door1", bell.gate);
            Assert.Equal("Bone_05", bell.scene);
            Assert.Equal("myBoss", list.Last().id);
            // The user's boss stays at the end, and the file is rewritten at version 30.
            Assert.Equal(30, Read<BossCatalogFile>("catalog.json").version);
        }

        [Fact]
        public void PlansFollowModeAndMandatoryChoice()
        {
            Fresh();
            var act1 = RunPlan.Build(new RunSettings { mode = RushMode.Act1 });
            var act1All = RunPlan.Build(new RunSettings { mode = RushMode.Act1, includeOptional = true });
            // Act 1 without optional bosses keeps only mandatory act 1 bosses; with
            // includeOptional the list grows.
            Assert.All(act1, b => Assert.True(b.act == 1 && b.mandatory));
            Assert.True(act1All.Count > act1.Count);
            // Default settings plan every mandatory boss in the catalog.
            Assert.Equal(BossCatalog.All.Count(b => b.mandatory), RunPlan.Build(new RunSettings()).Count);
            var custom = RunPlan.Build(new RunSettings { mode = RushMode.Custom, customOrder = { "defeatedLace1", "nope", "defeatedLace1" } });
            // The unknown id is dropped, while repeating the same id keeps both entries.
            Assert.Equal(new[] { "defeatedLace1", "defeatedLace1" }, custom.Select(b => b.id));
            // Acts gives one value here for each of the two bosses, both act 1.
            Assert.Equal(new List<int> { 1, 1 }, RunPlan.Acts(custom));
        }

        [Fact]
        public void ClampPullsValuesIntoRange()
        {
            var s = new RunSettings { mode = RushMode.Test, loadoutChanges = (LoadoutChanges)7, difficulty = null, keepPreamble = null };
            s.Clamp();
            // Test mode is not kept in settings and falls back to Full; the out-of-range 7 becomes
            // Never and the null difficulty becomes the normal one.
            Assert.Equal(RushMode.Full, s.mode);
            Assert.Equal(LoadoutChanges.Never, s.loadoutChanges);
            Assert.True(s.difficulty.Normal());
            var d = new DifficultySettings { bossHp = 99, extraDamage = -3 };
            d.Clamp();
            // 99 is pulled down to 50 and -3 up to 0.
            Assert.Equal((50, 0), (d.bossHp, d.extraDamage));
            var l = new Loadout { masks = 2, silk = 40, crest = "" };
            l.Clamp();
            // 2 masks rise to 5, 40 silk fall to 18 and an empty crest becomes Hunter.
            Assert.Equal((5, 18, "Hunter"), (l.masks, l.silk, l.crest));
        }

        [Fact]
        public void TimesAndSummaries()
        {
            // 75.5 s is 1 minute and 15.5 s; at 3600 s an hour field appears in front.
            Assert.Equal("1:15.50", RunStats.FormatTime(75.5f));
            Assert.Equal("1:00:00.00", RunStats.FormatTime(3600f));
            var save = new RunSave { fightTime = 12, stages = { "a", "b" }, stats = { new BossStats { id = "a", cleared = true } } };
            var sum = RunStats.Summarise(save, "Cleared");
            Assert.True(sum.completed);
            // Two stages with one cleared stat still count as completed when the outcome is
            // Cleared; the total comes from the two stages.
            Assert.Equal(2, sum.bossesTotal);
            Assert.False(RunStats.Summarise(save, "Died").completed);
        }

        [Fact]
        public void UnknownTextFallsBackToTheKey()
        {
            Fresh();
            Assert.Equal("no.such.key", Loc.T("no.such.key"));
            Assert.Equal("fallback", Loc.TOr("no.such.key", "fallback"));
            // Named placeholders are filled from the pairs, so n=2, total=3 and boss=Lace give the
            // line above.
            Assert.Equal("Continue: boss 2/3, Lace", Loc.T("rush.continue", ("n", 2), ("total", 3), ("boss", "Lace")));
        }
    }
}
