/*
 * The plain data the run, the catalog and the menus share: boss entries, the catalog file, the
 * player's settings, difficulty, run modes and the stats that a run records. All are public fields
 * that Newtonsoft.Json writes under their own names, so every file round-trips.
 */
using System;
using System.Collections.Generic;

namespace BossRush.Run
{
    /// <summary>One boss of the catalog, as catalog.json stores it.</summary>
    [Serializable]
    internal class BossDef
    {
        public string id;
        public string name;
        public int act;
        public bool mandatory;
        public string flag = "";
        public string scene = "";
        public string subScene = "";
        public string bossObject = "";
        public string interact = "";
        public List<string> requires = new List<string>();
        public string anchor = "";
        public bool forceQuests;
        public List<string> onArrive = new List<string>();
        public List<string> onDefeat = new List<string>();
        public List<string> seal = new List<string>();
        public string skipBattle = "";
        public bool ownBattleStart;
        public List<string> endObjects = new List<string>();
        public string endRule = "";
        public string endFsm = "";
        public List<string> disableOnDefeat = new List<string>();
        public string spawn = "";
        public string gate = "";
        public string journal = "";
        public string spawnTest = "";
    }

    /// <summary>catalog.json: the version it was written with, and the bosses.</summary>
    [Serializable]
    internal class BossCatalogFile
    {
        public int version;
        public List<BossDef> bosses = new List<BossDef>();
    }

    /// <summary>
    /// The menu lists the first five in this order, and the option index is the value itself.
    /// Single, TestSingle and Test are only set by code.
    /// </summary>
    internal enum RushMode { Full, Act1, Act2, Act3, Custom, Single, TestSingle, Test }

    internal enum LoadoutChanges { Never, EachBoss }

    /// <summary>settings.json: what the menus remember between runs.</summary>
    [Serializable]
    internal class RunSettings
    {
        public bool permadeath = true;
        public RushMode mode;
        public bool includeOptional;
        public LoadoutChanges loadoutChanges;
        public bool healMasks = true;
        public bool refillSilk = true;
        public bool showTimer = true;
        public DifficultySettings difficulty = new DifficultySettings();
        public string singleBoss = "";
        public List<string> customOrder = new List<string>();
        public List<string> keepPreamble = new List<string>();
        public bool debugUnlocked;
        public bool debugOneShot;
        public bool debugInvincible;
        public bool debugFlight;

        /// <summary>Repairs what an older or hand-edited file may hold: unknown modes, nulls, out-of-range values.</summary>
        public void Clamp()
        {
            // Only the modes the menu lists may be remembered.
            if (mode < RushMode.Full || mode > RushMode.Custom) mode = RushMode.Full;
            loadoutChanges = Normalise(loadoutChanges);
            difficulty ??= new DifficultySettings();
            difficulty.Clamp();
            singleBoss ??= "";
            customOrder ??= new List<string>();
            keepPreamble ??= new List<string>();
        }

        /// <summary>A value no LoadoutChanges member has means Never.</summary>
        public static LoadoutChanges Normalise(LoadoutChanges value) =>
            Enum.IsDefined(typeof(LoadoutChanges), value) ? value : LoadoutChanges.Never;
    }

    /// <summary>
    /// Boss health in tenths (10 = the game's own), extra damage per hit taken, and one-hit death.
    /// </summary>
    [Serializable]
    internal class DifficultySettings
    {
        public int bossHp = 10;
        public int extraDamage;
        public bool oneHitDeath;

        public bool Normal() => bossHp == 10 && extraDamage == 0 && !oneHitDeath;

        public DifficultySettings Copy() => (DifficultySettings)MemberwiseClone();

        public void Clamp()
        {
            bossHp = Math.Max(1, Math.Min(50, bossHp));
            extraDamage = Math.Max(0, Math.Min(4, extraDamage));
        }

        /// <summary>The settings in one line, e.g. "Boss HP 150% · +1 damage · One-hit death".</summary>
        public string Describe()
        {
            if (Normal()) return Loc.T("difficulty.normal");
            var parts = new List<string>();
            if (bossHp != 10) parts.Add(Loc.T("difficulty.describe.hp", ("hp", HpName(bossHp))));
            if (extraDamage > 0) parts.Add(Loc.T("difficulty.describe.extra", ("n", extraDamage)));
            if (oneHitDeath) parts.Add(Loc.T("difficulty.describe.one_hit"));
            return string.Join(" · ", parts);
        }

        /// <summary>Boss health as a percentage of the game's: 10 gives "100%".</summary>
        public static string HpName(int bossHp) => (bossHp * 10) + "%";

        public static string ExtraName(int extra) => extra == 0 ? Loc.T("difficulty.extra.none") : "+" + extra;
    }

    /// <summary>What one boss of a run took: time, deaths, damage, and how it was played.</summary>
    [Serializable]
    internal class BossStats
    {
        public string id;
        public string name;
        public float time;
        public int deaths;
        public int damageDealt;
        public int damageTaken;
        public int hitsTaken;
        public int binds;
        public int silkGained;
        public bool cleared;
        public bool resumed;
        public bool failsafeSkip;
        public bool debugSkip;
        public bool debugOneShot;
        public bool debugInvincible;
        public bool debugFlight;
    }

    /// <summary>A finished (or abandoned) run, as last_run.json and the history store it.</summary>
    [Serializable]
    internal class RunSummary
    {
        public RushMode mode;
        public string outcome;
        public bool completed;
        public string diedTo;
        public bool seen;
        public bool permadeath;
        public string finishedLocal;
        public float fightTime;
        public float totalTime;
        public int resumes;
        public int bossesTotal;
        public DifficultySettings difficulty = new DifficultySettings();
        public List<BossStats> bosses = new List<BossStats>();
    }
}
