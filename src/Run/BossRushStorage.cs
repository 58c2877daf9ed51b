/*
 * Keeps the mod's state as indented JSON in a BossRush folder under the BepInEx config directory,
 * with one timestamped file per run in a history subfolder. Every load goes through Read, which
 * gives null for a missing or unparsable file, and the loaders then fill gaps with Tidy, Clamp or
 * defaults. Every save goes through Write's temporary-file swap. BackupForTest copies run.json and
 * last_run.json aside, and RestoreAfterTest copies them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace BossRush.Run
{
    // Reads and writes the mod's JSON files: the run in progress, settings, loadouts, the last run and the history.
    internal static class BossRushStorage
    {
        public static readonly string Folder = Path.Combine(BepInEx.Paths.ConfigPath, "BossRush");

        /// <summary>
        /// A file with this suffix is a backup not yet restored, and its presence is what both test
        /// methods check.
        /// </summary>
        const string TestBackup = ".beforetest";

        static string RunPath => Path.Combine(Folder, "run.json");
        static string SettingsPath => Path.Combine(Folder, "settings.json");
        static string SummaryPath => Path.Combine(Folder, "last_run.json");
        static string HistoryFolder => Path.Combine(Folder, "history");

        public static RunSummary LoadSummary() => Tidy(Read<RunSummary>(SummaryPath));

        // Repairs what an older or hand-edited file may lack.
        static RunSummary Tidy(RunSummary s)
        {
            if (s == null) return null;
            if (s.bosses == null) s.bosses = new List<BossStats>();
            // A JSON array holding null gives null entries, and removing them lets callers use
            // every entry without checks.
            s.bosses.RemoveAll(b => b == null);
            // A mode number that no RushMode member has becomes Custom instead of staying an
            // undefined value.
            if (!Enum.IsDefined(typeof(RushMode), s.mode)) s.mode = RushMode.Custom;
            if (s.difficulty == null) s.difficulty = new DifficultySettings();
            return s;
        }

        public static void SaveSummary(RunSummary summary) => Write(SummaryPath, summary);

        public static void AddToHistory(RunSummary summary)
        {
            try
            {
                Directory.CreateDirectory(HistoryFolder);
                // This pattern sorts as text in time order, which LoadHistory relies on. Two runs
                // saved in the same second get _2, _3 and so on.
                string name = $"run_{DateTime.Now:yyyyMMdd_HHmmss}";
                string path = Path.Combine(HistoryFolder, name + ".json");
                int n = 2;
                while (File.Exists(path))
                {
                    path = Path.Combine(HistoryFolder, $"{name}_{n}.json");
                    n++;
                }
                Write(path, summary);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Boss Rush: couldn't add the run to the history: " + e.Message);
            }
        }

        // Newest first.
        public static List<RunSummary> LoadHistory()
        {
            if (!Directory.Exists(HistoryFolder)) return new List<RunSummary>();
            var list = new List<RunSummary>();
            var files = Directory.GetFiles(HistoryFolder, "run_*.json");
            // Ordinal order on these names is oldest first, so reversing gives newest first. A _2
            // duplicate sorts after its base name, so it lands ahead of it once reversed.
            Array.Sort(files, StringComparer.Ordinal);
            Array.Reverse(files);
            foreach (var file in files)
            {
                var s = Tidy(Read<RunSummary>(file));
                if (s != null) list.Add(s);
            }
            return list;
        }

        static string LoadoutPath(int act) =>
            Path.Combine(Folder, act <= 1 ? "loadout.json" : $"loadout_act{act}.json");

        // An act without its own loadout falls back to the one before it.
        public static Loadout LoadLoadout(int act = 1)
        {
            // Act is clamped to 1..3, so act 5 reads loadout_act3.json. A missing act 3 falls back
            // to act 2, then act 1, then the default.
            act = Math.Max(1, Math.Min(3, act));
            var loadout = Read<Loadout>(LoadoutPath(act)) ?? (act > 1 ? LoadLoadout(act - 1) : Loadout.CreateDefault());
            loadout.Clamp();
            return loadout;
        }

        public static void SaveLoadout(Loadout loadout, int act = 1) =>
            Write(LoadoutPath(Math.Max(1, Math.Min(3, act))), loadout);

        public static RunSettings LoadSettings()
        {
            var s = Read<RunSettings>(SettingsPath) ?? new RunSettings();
            s.Clamp();
            return s;
        }

        public static void SaveSettings(RunSettings s) => Write(SettingsPath, s);

        public static RunSave LoadRun() => Read<RunSave>(RunPath);

        // A single-boss fight is never resumed, so it is not saved.
        public static void SaveRun(RunSave run)
        {
            // A null run still reaches Write, which stores the JSON literal null, so a later
            // LoadRun also gives null.
            if (run != null && run.mode == RushMode.Single) return;
            Write(RunPath, run);
        }

        public static void BackupForTest()
        {
            foreach (var path in new[] { RunPath, SummaryPath })
            {
                try
                {
                    // An existing backup is kept, so a second backup before a restore still holds
                    // the files from before the first test.
                    if (File.Exists(path) && !File.Exists(path + TestBackup))
                        File.Copy(path, path + TestBackup);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Boss Rush: couldn't back up " + path + " before a test: " + e.Message);
                }
            }
        }

        public static void RestoreAfterTest()
        {
            foreach (var path in new[] { RunPath, SummaryPath })
            {
                try
                {
                    if (!File.Exists(path + TestBackup)) continue;
                    // The backup overwrites what the test wrote and is then deleted, so the next
                    // BackupForTest takes a fresh copy.
                    File.Copy(path + TestBackup, path, true);
                    File.Delete(path + TestBackup);
                    Plugin.Log.LogInfo("Boss Rush: restored " + Path.GetFileName(path) + " after a test");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Boss Rush: couldn't restore " + path + " after a test: " + e.Message);
                }
            }
        }

        public static void DeleteRun()
        {
            try
            {
                if (File.Exists(RunPath)) File.Delete(RunPath);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to delete {RunPath}: {e}");
            }
        }

        static T Read<T>(string path) where T : class
        {
            try
            {
                // A missing file and a read or parse error both give null, so callers cannot tell
                // them apart.
                if (!File.Exists(path)) return null;
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to read {path}: {e}");
                return null;
            }
        }

        // Written to a temporary file first so a crash mid-write leaves the old file intact.
        static void Write<T>(string path, T data)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(data, Formatting.Indented));
                // File.Replace needs an existing destination, so a first save moves the temporary
                // file into place instead.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to write {path}: {e}");
            }
        }
    }
}
