/*
 * Holds a run in progress as public fields that Newtonsoft.Json writes to and reads from run.json.
 * A field absent from the file keeps its initializer, such as permadeath true or an empty stats
 * list.
 */
using System;
using System.Collections.Generic;

namespace BossRush.Run
{
    // The run in progress, as stored in run.json.
    [Serializable]
    internal class RunSave
    {
        public int bossIndex;
        public int deaths;
        public string startedUtc;
        public RushMode mode;
        public LoadoutChanges loadoutChanges;
        public bool refillSilk;
        public Loadout loadout;
        public bool pendingLoadout;
        public bool isTest;
        public float totalTime;
        public float fightTime;
        public int resumes;
        public bool healMasks = true;
        public bool showTimer = true;
        public int entryHealth = -1;
        public int entrySilk = -1;
        public bool permadeath = true;
        public DifficultySettings difficulty = new DifficultySettings();
        /// <summary>
        /// Lists start empty, not null, so a fresh save can be appended to directly.
        /// </summary>
        public List<BossStats> stats = new List<BossStats>();
        public List<string> stages = new List<string>();
        public List<int> stageActs = new List<int>();
    }
}
