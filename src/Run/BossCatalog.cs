/*
 * Builds the boss list from a built-in default table merged with a JSON file. The default table is
 * written with a compact positional helper that turns comma- and semicolon-separated strings into
 * lists. The first read of All runs Load, which merges the file with the defaults and caches the
 * result for the rest of the session. When the file's version is below Version, default entries
 * are rebuilt from code, missing start scenes are filled from a room table, and the file is
 * rewritten. Display names use localization keys built from the id, and portraits come from an
 * explicit journal record or a name match cached per id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
namespace BossRush.Run
{
    // Boss database. catalog.json in the storage folder is created at first run and can be edited by hand.
    internal static class BossCatalog
    {
        /// <summary>
        /// Arguments are positional, so each Defaults row must pass every earlier parameter to
        /// reach a later one, which is why most rows are padded with empty strings. An empty flag
        /// is stored as is, and FlagOf later turns it into the id. The arrive and defeat strings
        /// are split on ';' into ordered steps. The requires, seal, end-object and disable strings
        /// are split on ','. For example, Moss Mother's arrive string becomes two trimmed steps,
        /// "Moss Vine Cluster*:Control!DESTROY" and "*Battle Scene=StartBattle".
        /// </summary>
        private static BossDef B(string id, string name, int act, bool mandatory, string flag = "", string scene = "", string sub = "", string req = "", string obj  = "", string interact = "", string ends = "", string rule= "",
            string fsm = "", string disable = "", string spawn = "", string anchor = "", bool quests = false, string arrive = "", string defeat = "", string seal = "", string skipBattle = "", bool ownStart = false) => new BossDef
        {
            id = id, name = name, act = act, mandatory = mandatory, flag = flag, scene = scene, subScene = sub, bossObject = obj, interact = interact,
            requires = Split(req), anchor = anchor, forceQuests = quests,
            onArrive = arrive.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToList(),
            onDefeat = defeat.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToList(),
            seal = Split(seal),
            skipBattle = skipBattle,
            ownBattleStart = ownStart,
            endObjects = Split(ends), endRule = rule, endFsm = fsm, disableOnDefeat = Split(disable), spawn = spawn
        };
        /// <summary>
        /// Empty pieces are dropped and the rest are trimmed, so "" gives an empty list and "a,
        /// b,," gives ["a","b"]. Because of this, a default never holds a null list.
        /// </summary>
        private static List<string> Split(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).ToList();
        /// <summary>
        /// The order of this array is the order of the loaded catalog, because Load walks it front
        /// to back and only appends custom entries after it. Script strings are kept exactly as
        /// written, apart from splitting and trimming.
        /// </summary>
        private static readonly BossDef[] Defaults =
        {
            B("defeatedMossMother", "Moss Mother", 1, true, "", "Tut_03", "", "", "", "", "", "", "", "", "", "", false, "Moss Vine Cluster*:Control!DESTROY; *Battle Scene=StartBattle"),
            B("defeatedBellBeast", "Bell Beast", 1, true, "", "", "", "", "Bone Beast"),
            B("defeatedLace1", "Lace", 1, true, "", "", "", "encounteredLace1,!encounteredLace1Grotto,!laceLeftDocks,!visitedCitadel,!defeatedLace1", "", "", "", "", "", "", "", "", false, "Boss Scene/Lace Boss1:Control!ENTER"),
            B("defeatedSongGolem", "Fourth Chorus", 1, true, "", "", "Bone_East_08_boss_golem", "hasBrolly", "", "", "", "", "", "", "82.5,5.7", "", false, "?Boss Scene:Control=Remeet Ready|Meet Ready@10; Boss Scene:Control!ENTER"),
            B("defeatedBoneFlyerGiant", "Savage Beastfly", 1, false),
            B("defeatedSplinterQueen", "Sister Splinter", 1, true, "", "", "", "", "", "", "", "", "", "", "", "", false, "Boss Scene Parent/Boss Scene:Battle Control!ENTER"),
            B("skullKingDefeated", "Skull Tyrant", 1, false, "", "", "", "skullKingAwake", "", "", "", "", "", "", "82,15", "", false, "Boss Scene/Skull King:Behaviour!WAKE"),
            B("SkullTyrant2", "Skull Tyrant 2", 1, false, "-", "Bonetown", "Bonetown_boss", "skullKingWillInvade,skullKingInvaded,!blackThreadWorld,!skullKingKilled", "Skull King", "", "", "", "", "", "", "Death Respawn Marker", false, "?Boss Scene/Skull King:Behaviour=Invading Idle@10; Boss Scene/Skull King:Behaviour!WAKE", "", "right2,bot2"),
            B("defeatedVampireGnatBoss", "Moorwing", 1, false, "", "", "Greymoor_05_boss", "enteredGreymoor05,previouslyVisitedGreymoor_05", "", "", "", "", "", "", "54,8", "", false, "-Scene Control/Farmer Enemies"),
            B("spinnerDefeated", "Widow", 1, true, "", "", "", "", "Spinner Boss", "", "", "", "", "", "49.4,9.6", "", false, "", "?Spinner Boss:Control=Can Bind|Rebind Ready@12; Spinner Boss:Control>Final Bind Burst; @BOSS BIND DOWN"),
            B("MossMotherDuo", "Moss Mother Duo", 1, false, "defeatedMossMother", "Weave_03", "", "", "", "", "Mossbone Mother A,Mossbone Mother B", "objects", "", "", "", "", false, "Moss Vine Cluster*:Control!DESTROY; *Boss Scene=StartBattle"),
            B("defeatedBoneFlyerGiantGolemScene", "Savage Beastfly 2", 1, false, "", "", "Bone_East_08_boss_beastfly"),
            B("defeatedCoralDrillers", "Great Conchflies", 1, false, "", "", "", "", "", "", "Driller A,Driller B", "", "", "", "61,16", "", false, "Black Thread States Thread Only Variant/Normal World/Boss Scene:Control!ENTER", "Black Thread States Thread Only Variant/Normal World/Boss Scene:Boss AI!STOP AI;Black Thread States Thread Only Variant/Normal World/Boss Scene/Driller A:Death Checker!TOOK DAMAGE;Black Thread States Thread Only Variant/Normal World/Boss Scene/Driller B:Death Checker!TOOK DAMAGE"),
            B("defeatedLastJudge", "Last Judge", 1, true, "", "", "", "SeenLastJudgeGateOpen", "Last Judge", "", "", "", "", "", "36,25", "",false, "-Boss Scene/Gate Open Trigger"),
            B("defeatedPhantom", "Phantom", 1, false, "", "", "", "", "Phantom", "", "", "", "", "", "", "", false, "", "Boss Scene/Phantom:Control>Blood Stream"),
            B("defeatedCogworkDancers", "Cogwork Dancers", 2, true, "", "", "Cog_Dancers_boss", "", "", "", "Dancer A,Dancer B", "fsm", "Dancer Control/Control:Final Kill|End", "", "", "", false, "Dancer Control:Control!ENTER"),
            B("defeatedTrobbio", "Trobbio", 2, false, "", "", "", "", "Trobbio", "", "", "", "", "", "", "", false, "-Grand Stage Scene/Boss Scene TormentedTrobbio; Grand Stage Scene/Boss Scene Trobbio/Trobbio:Control!ENTER"),
            B("GarmondZaza", "Garmond & Zaza", 2, false, "garmondWillAidInForumBattle", "Library_09", "", "garmondInLibrary,garmondLibrarySeen,!blackThreadWorld,!garmondInEnclave", "Garmond Fighter", "", "", "", "", "", "68,14.4", "", false, "?Garmond Fighter:Control=Cit NPC; Garmond Fighter:Control!BATTLE START; -Citadel Library NPC"),
            B("defeatedDockForemen", "Forebrothers Signis & Gron", 2, false, "", "", "", "", "", "", "Dock Guard Thrower,Dock Guard Slasher"),
            B("wardBossDefeated", "The Unravelled", 2, false, "", "", "Ward_02_boss", "collectedWardBossKey,!wardBossHatchOpened,wardBossEncountered", "Conductor Boss", "", "Conductor Boss,Slasher 1,Slammer 1", "fsm", "Boss Scene/Control:Death Steam|Death Explode|Silk Heart|Battle End|Open Gate", "", "", "", false, "Boss Scene:Control!ENTER; ?Boss Scene:Control=Encountered Start|Boss Title@15; ^Boss Scene:Control>P2 Pause"),
            B("defeatedRoachkeeperChef", "Disgraced Chef Lugoli", 2, false, "", "", "", "", "Roachkeeper Chef (1)", "", "", "", "", "", "", "Battle Parent/Battle Scene/Battle Floor/Floor/chef_room__0013_cauldron (3)", false, "Kitchen Pipe Gong:Gong Hit Reaction>Hit Wait"),
            B("defeatedWispPyreEffigy", "Father of the Flame", 2, false, "", "", "", "", "", "Boss Scene/Lantern Item"),
            B("DefeatedSwampShaman", "Groal the Great", 2, false),
            B("defeatedZapCoreEnemy", "Voltvyrm", 2, false, "", "", "", "", "", "", "", "", "", "", "170,25", "", false, "Boss Scene/Zap Core Enemy:Control!ALERT"),
            B("defeatedCoralDrillerSolo", "Raging Conchfly", 2, false, "", "Coral_27"),
            B("defeatedFirstWeaver", "First Sinner", 2, false, "hasSilkBomb", "Slab_10b", "", "!hasSilkBomb", "First Weaver", "", "", "objects", "", "", "41,8.3", "", false, "Shrine First Weaver:Inspection>Encountered; -Cage_Scene; +Memory_Scene"),
            B("defeatedBroodMother", "Broodmother", 2, false),
            B("defeatedSongChevalierBoss", "Second Sentinel", 2, false, "", "", "", "", "Song Knight"),
            B("Shakra", "Shakra", 2, false, "-", "Greymoor_08", "Greymoor_08_mapper", "", "Mapper Spar NPC", "", "", "fsm", "Mapper Spar NPC/Attack Enemies:Defeat Start|Defeat Fall|Defeat Land|Defeat Shout 1|Defeat Shout 2|Defeat Leave Antic|Defeat Leave|Defeat End", "", "40,3.3", "", false, "Mapper Spar NPC:Dialogue!MAPPER CALL; ?Mapper Spar NPC:Attack Enemies=Idle@20; Mapper Spar NPC:Dialogue>Start Battle"),
            B("defeatedLaceTower", "Lace (Cradle)", 2, true, "", "", "", "", "Lace Boss2 New"),
            B("GrandMotherSilk", "Grand Mother Silk", 2, true, "-", "Cradle_03", "", "", "Silk Boss", "Boss Scene/Intro Sequence/Challenge Region", "", "fsm", "Silk Boss/Phase Control:Death Hit|Death Type|Start Death Sequence|Start Death Sequence Curse|Disappear", "", "", "", false, "", "?Boss Scene/Death Sequence:Control=Pre Bindable|Soul Snare?|Ready 1|Bind Or Needolin@12;-Boss Scene/Death Sequence; -Boss Scene/Death Sequence Cursed"),
            B("BellEater", "Bell Eater", 3, false, "-", "Bellway_Centipede_Arena", "", "", "", "", "Giant Centipede Head,Giant Centipede Butt", "", "Centipede Control/Control:Wait For Both Left|Death Pause|Death Head Antic|Death Head Up|Death Head Roar|Bellbeast Jumps In|Bell Beast Connect", "", "139,6.2", "", false, "?Boss Scene/Centipede Control:Control=Dormant@10; Boss Scene/Centipede Control:Control!ENTER"),
            B("defeatedMossEvolver", "Void Moss Mother", 3, false, "", "Tut_02", "", "blackThreadWorld", "Mossbone Mother Ambient", "", "", "", "", "", "", "", false, "", "", "right1,right2"),
            B("skullKingDefeatedBlackThreaded", "Skull Tyrant (Black Thread)", 3, false, "", "Bone_15", "", "skullKingAwake,blackThreadWorld", "Skull King", "", "", "", "", "", "82,15", "",false, "Boss Scene/Skull King:Behaviour!WAKE"),
            B("garmondBlackThreadDefeated", "Lost Garmond", 3, false, "", "", "", "blackThreadWorld,garmondFinalQuestReady", "Garmond Black Threaded Fighter", "", "", "", "", "", "", "", true),
            B("defeatedCrowCourt", "The Crawfather", 3, false, "", "Room_CrowCourt_02"),
            B("Zango", "Plasmified Zango", 3, false, "-", "Crawl_10", "", "blackThreadWorld", "Blue Assistant", "", "", "", "", "", "", "", false, "", "", "right1"),
            B("defeatedGreyWarrior", "Watcher at the Edge", 3, false, "", "", "", "", "", "", "", "", "", "", "", "", false, "Coral Warrior Grey:Control!WAKE"),
            B("defeatedWhiteCloverstag", "Palestag", 3, false),
            B("defeatedCloverDancers", "Clover Dancers", 3, false, "", "", "", "", "", "", "", "", "Dancer Control/Control:Dancer Death", "", "85.5,38", "", false, "Boss Scene/Green Prince Boss NPC:Dialogue!ENTERED"),
            B("defeatedAntTrapper", "Gurr the Outcast", 3, false),
            B("defeatedTormentedTrobbio", "Tormented Trobbio", 3, false, "", "", "", "defeatedTrobbio,blackThreadWorld", "Tormented Trobbio", "", "", "", "", "", "", "", true, "Grand Stage Scene/Boss Scene TormentedTrobbio/Tormented Trobbio:Control!ENTER"),
            B("Pinstress", "Pinstress", 3, false, "-", "Peak_07", "", "blackThreadWorld,PinstressPeakBattleAccepted,visitedIceCore", "Pinstress Boss", "", "", "", "", "", "", "", true, "?Pinstress Control/Pinstress Scene/Pinstress Boss/NPC:NPC Control=Snow Sleep@10; Pinstress Control/Pinstress Scene/Pinstress Boss/NPC:NPC Control>Wake 2; ?Pinstress Control/Pinstress Scene/Pinstress Boss/NPC:NPC Control=Wake 3@5; Pinstress Control/Pinstress Scene/Pinstress Boss/NPC:NPC Control>Battle Start"),
            B("defeatedSeth", "Shrine Guardian Seth", 3, true, "", "", "", "", "", "", "", "", "", "", "", "", false, "Boss Scene/Seth:Control!WAKE"),
            B("defeatedFlowerQueen", "Nyleth", 3, true, "", "", "", "", "", "", "", "", "", "", "18.5,108.2", "", false, "Boss Scene:Control>Scream"),
            B("defeatedAntQueen", "Skarrsinger Karmelita", 3, true, "", "", "", "", "", "Boss Scene/Challenge Region", "", "", "", "", "", "", false, "^Boss Scene/Hunter Queen Boss:Control%Launch In Antic=ApplyMusicCue", "", "", "Boss Scene/Battle Scene"),
            B("defeatedCoralKing", "Crust King Khann", 3, true, "", "", "", "", "", "", "", "", "", "", "58,549.5", "", false, "Boss Scene:Control!ENTER"),
            B("SummonedSaviour", "Summoned Saviour", 3, false, "-", "Bone_Steel_Servant", "", "", "Abyss Mass", "", "", "", "", "", "", "", false,
                "?Steel Servant Scene:Control=Idle@8; Steel Servant Scene:Control!ENTER; ?Steel Servant Scene:Control=Summon Burst@40;*Steel Servant Scene/Battle Scene=StartBattle; ~1; Steel Servant Scene:Control!BATTLE START", "", "", "", true),
            B("LostLace", "Lost Lace", 3, true, "-", "Abyss_Cocoon", "", "EncounteredLostLace", "Lost Lace Boss", "", "", "fatal", "", "", "", "", false,
                "Boss Control/Intro Control:Control!HORNET ENTERED")
        };
        /// <summary>
        /// Any file saved with a lower number, or no readable file at all, makes Load rebuild every
        /// default entry and rewrite the file. Raising this value is what pushes changes to
        /// Defaults out to existing users.
        /// </summary>
        private const int Version = 30;
        /// <summary>
        /// Holds one match result per boss id, including null results. Once a boss has failed to
        /// match, it stays unmatched until the process restarts.
        /// </summary>
        private static readonly Dictionary<string, EnemyJournalRecord> JournalMatches = new Dictionary<string, EnemyJournalRecord>();
        // Journal record names for bosses whose journal does not match the boss name.
        private static readonly Dictionary<string, string> KnownJournals = new Dictionary<string, string>
        {
            ["defeatedMossMother"] = "Mossbone Mother", ["defeatedBellBeast"] = "Bone Beast", ["defeatedLace1"] = "Lace", ["defeatedSongGolem"] = "Song Golem",
            ["defeatedBoneFlyerGiant"] = "Bone Flyer Giant", ["defeatedSplinterQueen"] = "Splinter Queen", ["skullKingDefeated"] = "Skull King", ["SkullTyrant2"] = "Skull King",
            ["defeatedVampireGnatBoss"] = "Vampire Gnat", ["defeatedBoneFlyerGiantGolemScene"] = "Bone Flyer Giant", ["defeatedCoralDrillers"] = "Coral Conch Driller Giant",
            ["defeatedRoachkeeperChef"] = "Roachkeeper Chef", ["defeatedCoralDrillerSolo"] = "Coral Conch Driller Giant", ["defeatedBroodMother"] = "Slab Fly Broodmother",
            ["defeatedSongChevalierBoss"] = "Song Knight", ["defeatedLaceTower"] = "Lace", ["defeatedMossEvolver"] = "Mossbone Mother", ["skullKingDefeatedBlackThreaded"] = "Skull King", ["garmondBlackThreadDefeated"] = "Garmond",
            ["defeatedCrowCourt"] = "Crawfather", ["defeatedGreyWarrior"] = "Coral Warrior Grey", ["defeatedWhiteCloverstag"] = "Cloverstag White", ["defeatedCloverDancers"] = "Clover Dancer",
            ["defeatedAntTrapper"] = "Bone Hunter Trapper", ["Pinstress"] = "Pinstress Boss", ["defeatedSeth"] = "Seth", ["defeatedFlowerQueen"] = "Flower Queen",
            ["defeatedAntQueen"] = "Hunter Queen", ["defeatedCoralKing"] = "Coral King", ["SummonedSaviour"] = "Abyss Mass"
        };
        /// <summary>
        /// The catalog lives in the shared storage folder, and Save creates that folder before
        /// writing.
        /// </summary>
        private static string FilePath => Path.Combine(BossRushStorage.Folder, "catalog.json");
        private static List<BossDef> _cache;
        /// <summary>Set by Load while catalog.json can't be read; Save then leaves the file as it is.</summary>
        private static bool _unreadable;
        /// <summary>
        /// The first access triggers Load, and every later call returns the same list object. Edits
        /// made to catalog.json after that point are not seen this session, and changes made to the
        /// returned list are only written out by Save.
        /// </summary>
        public static List<BossDef> All => _cache ?? (_cache = Load());
        /// <summary>
        /// Returns null for an unknown id. If custom entries share an id, only the first in list
        /// order is found.
        /// </summary>
        public static BossDef Get(string id) => All.FirstOrDefault(b => b.id == id);
        /// <summary>
        /// Looks up the key "boss." plus the id, with the catalog name as the fallback. A null def
        /// gives an empty string, so callers can pass the result of Get directly.
        /// </summary>
        public static string DisplayName(BossDef b) => b == null ? "" : Loc.TOr("boss." + b.id, b.name);
        /// <summary>
        /// Used where only a stored id and name are at hand. With no id it returns the stored name,
        /// or "". Otherwise it looks up the localized key and falls back to the stored name, then
        /// to the raw id.
        /// </summary>
        public static string NameOf(string id, string storedName) =>
            string.IsNullOrEmpty(id) ? (storedName ?? "") : Loc.TOr("boss." + id, storedName ?? id);
        // "-" means no flag; an empty flag falls back to the id.
        public static string FlagOf(BossDef b) => b.flag == "-" ? "" : (string.IsNullOrEmpty(b.flag) ? b.id : b.flag);
        // The journal portrait of the boss: an explicit journal wins, otherwise the record is matched by name.
        public static Sprite Icon(BossDef b)
        {
            // A null def yields no icon, so Icon(Get(unknownId)) is harmless.
            if (b == null) return null;
            // A non-empty journal field is looked up directly by record name, and no fuzzy
            // matching or caching happens on that path.
            var rec = !string.IsNullOrEmpty(b.journal) ? EnemyJournalManager.GetRecord(b.journal) : MatchJournal(b);
            // Both a failed direct lookup and a failed match end here as a null sprite.
            return rec != null ? rec.IconSprite : null;
        }
        /// <summary>
        /// Matching runs in two passes. An exact pass on the normalized display name or the owned
        /// object names comes first, then a containment pass that prefers the longest candidate.
        /// </summary>
        private static EnemyJournalRecord MatchJournal(BossDef b)
        {
            // A cached null also returns here, so a boss that failed once is not searched again.
            if (JournalMatches.TryGetValue(b.id, out var cached)) return cached;
            var all = EnemyJournalManager.GetAllEnemies();
            if (all == null || all.Count == 0) return null; // journal not loaded yet, do not cache
            // For example, "Savage Beastfly 2" normalizes to "savagebeastfly" because digits and
            // spaces are dropped, so it equals a record shown as "Savage Beastfly".
            var want = Norm(b.name);
            // Scene objects the def names, such as "Driller A" and "Driller B" for Great
            // Conchflies, also count as matches when a record's asset name equals one of them.
            var owns = new HashSet<string>(b.endObjects ?? new List<string>());
            if (!string.IsNullOrEmpty(b.bossObject)) owns.Add(b.bossObject);
            EnemyJournalRecord rec = null;
            foreach (var r in all)
            {
                // Skips missing entries before reading their names.
                if (!r) continue;
                // The first record in journal order that qualifies wins, and the loop stops there.
                if (Norm(r.DisplayName) == want || owns.Contains(r.name)) { rec = r; break; }
            }
            // In this fallback pass, names shorter than 5 letters are ignored so that short words
            // do not match almost anything. For example, "Lace (Cradle)" gives "lacecradle", and a
            // record "Lace" (4 letters) is skipped. For "Skull Tyrant (Black Thread)", a record
            // shown as "Skull Tyrant" would qualify as a contained name of length 11.
            if (!rec) // fall back to the longest name that contains the boss name or is contained in it
                rec = all.Where(r => r).Select(r => new { r, n = Norm(r.DisplayName) })
                    .Where(x => x.n.Length >= 5 && (x.n.Contains(want) || want.Contains(x.n))).OrderByDescending(x => x.n.Length).Select(x => x.r).FirstOrDefault();
            // The result is stored even when it is null. Only the "journal not loaded" exit above
            // avoids the cache.
            JournalMatches[b.id] = rec;
            return rec;
        }
        // Comparison form of a boss name: letters only and no leading "the".
        private static string Norm(string s)
        {
            // Null and empty names both compare as "".
            if (string.IsNullOrEmpty(s)) return "";
            // Lower-cases the name, then keeps letters only, so spaces, digits, punctuation and
            // brackets all vanish.
            var n = new string(s.ToLowerInvariant().Where(char.IsLetter).ToArray());
            // "The Unravelled" becomes "theunravelled" (13 letters), which drops to "unravelled".
            // The length guard keeps short words that merely begin with those letters, such as
            // "thread" (6 letters), intact.
            return n.StartsWith("the") && n.Length > 6 ? n.Substring(3) : n;
        }
        // Selectable in the banner even without a fully verified start scene.
        public static bool IsPlayable(BossDef b) => b != null && !string.IsNullOrEmpty(b.scene) && (string.IsNullOrEmpty(b.spawnTest) || b.spawnTest == "ok");
        // Start scenes for bosses whose default entry has no scene.
        private static readonly Dictionary<string, string> ScannedRooms = new Dictionary<string, string>
        {
            ["defeatedBellBeast"] = "Bone_05", ["defeatedLace1"] = "Bone_East_12",
            ["defeatedSongGolem"] = "Bone_East_08", ["defeatedBoneFlyerGiant"] = "Ant_19", ["defeatedSplinterQueen"] = "Shellwood_18",
            ["skullKingDefeated"] = "Bone_15", ["defeatedVampireGnatBoss"] = "Greymoor_05", ["spinnerDefeated"] = "Belltown_Shrine", ["defeatedBoneFlyerGiantGolemScene"] = "Bone_East_08",
            ["defeatedCoralDrillers"] = "Coral_11", ["defeatedLastJudge"] = "Coral_Judge_Arena", ["defeatedPhantom"] = "Organ_01", ["defeatedCogworkDancers"] = "Cog_Dancers", ["defeatedTrobbio"] = "Library_13",
            ["defeatedDockForemen"] = "Dock_09", ["wardBossDefeated"] = "Ward_02", ["defeatedRoachkeeperChef"] = "Dust_Chef", ["defeatedWispPyreEffigy"] = "Belltown_08",
            ["DefeatedSwampShaman"] = "Shadow_18", ["defeatedZapCoreEnemy"] = "Coral_29", ["defeatedBroodMother"] = "Slab_16b", ["defeatedSongChevalierBoss"] = "Hang_17b",
            ["defeatedLaceTower"] = "Song_Tower_01", ["garmondBlackThreadDefeated"] = "Coral_33", ["defeatedGreyWarrior"] = "Coral_39", ["defeatedWhiteCloverstag"] = "Clover_19",
            ["defeatedCloverDancers"] = "Clover_10", ["defeatedAntTrapper"] = "Bone_East_18b", ["defeatedTormentedTrobbio"] = "Library_13",
            ["defeatedSeth"] = "Shellwood_22", ["defeatedFlowerQueen"] = "Shellwood_11b_Memory", ["defeatedAntQueen"] = "Memory_Ant_Queen", ["defeatedCoralKing"] = "Memory_Coral_Tower"
            // The rest already had real scenes in the default list.
        };
        /// <summary>
        /// Merges the file with the defaults. With a current version, saved entries win. With an
        /// old or missing file, defaults are rebuilt. Custom ids pass through in both cases.
        /// </summary>
        private static List<BossDef> Load()
        {
            // A null file after this point means either no file existed or it could not be parsed.
            BossCatalogFile file = null;
            // A parse or read failure is logged and treated like a missing file. The upgrade path
            // then runs on rebuilt defaults, but the file is not written over, so its entries stay
            // there to be mended.
            try { _unreadable = false; if (File.Exists(FilePath)) file = JsonConvert.DeserializeObject<BossCatalogFile>(File.ReadAllText(FilePath)); }
            catch (Exception ex) { _unreadable = true; Plugin.Log.LogError($"Failed to read {FilePath}: {ex}"); }
            // An empty list stands in for no file, so the lookups below need no null checks.
            var saved = file?.bosses ?? new List<BossDef>();
            // A file with no version field deserializes with version 0, which also counts as an
            // upgrade.
            var upgrade = file == null || file.version < Version;
            var list = new List<BossDef>();
            // Walking Defaults keeps default bosses in table order, ahead of custom entries.
            foreach (var d in Defaults)
            {
                // If the file holds an id more than once, only the first copy is used.
                var s = saved.FirstOrDefault(b => b.id == d.id);
                // When the id is missing from a current-version file, the code falls through and
                // rebuilds it from the defaults. Because the file is only written on upgrade, that
                // new entry is not saved until something calls Save.
                if (s != null && !upgrade) { list.Add(s); continue; } // user edits are preserved
                // On a version bump the entry is rebuilt from the defaults: an empty default scene comes from ScannedRooms, else from the saved entry.
                var fixedScene = string.IsNullOrEmpty(d.scene);
                // sc is only assigned when the default scene is empty, thanks to the short-circuit
                // below.
                string sc = null;
                // There are three outcomes. A default scene is used as is. If the default scene is
                // empty, the ScannedRooms value is used, so Bell Beast gets "Bone_05". If the
                // default is empty and the id is not in ScannedRooms, the saved scene is used, or
                // "" when there is none.
                var scene = fixedScene && !ScannedRooms.TryGetValue(d.id, out sc) ? (s?.scene ?? "") : (fixedScene ? sc : d.scene);
                // Everything comes from the defaults except gate and journal, which are carried
                // over from the saved entry, and spawnTest, which is recomputed. Hand edits to
                // other fields are lost on a version bump.
                list.Add(new BossDef
                {
                    id = d.id, flag = d.flag, name = d.name, act = d.act, mandatory = d.mandatory, scene = scene,
                    subScene = d.subScene, requires = d.requires, gate = s?.gate ?? "", bossObject = d.bossObject, interact = d.interact,
                    endObjects = d.endObjects, endRule = d.endRule, endFsm = d.endFsm, disableOnDefeat = d.disableOnDefeat, spawn = d.spawn,
                    anchor = d.anchor, forceQuests = d.forceQuests, onArrive = d.onArrive, onDefeat = d.onDefeat, seal = d.seal,
                    skipBattle = d.skipBattle, ownBattleStart = d.ownBattleStart,
                    journal = !string.IsNullOrEmpty(s?.journal) ? s.journal : (KnownJournals.TryGetValue(d.id, out var j) ? j : ""),
                    spawnTest = s != null && s.scene == scene && s.spawnTest == "ok" ? "ok" : ""
                });
            }
            // Keep the removed ids below out of the v30 catalog rebuild so existing users do not re-add bosses we retired.
            var retired = new[] { "skullKingDefeatedBlackThread", "DefeatedBonetownBoss", "defeatedShellwoodRosaryPilgrim", "garmondLibraryDefeatedHornet" };
            // Saved ids that match no default and are not retired are appended unchanged, after
            // all defaults. Saved copies of default ids never reach this line, so defaults cannot
            // be duplicated here.
            list.AddRange(saved.Where(b => Defaults.All(d => d.id != b.id) && !retired.Contains(b.id))); // custom entries
            // The list is passed explicitly because _cache is only assigned after Load returns.
            // Saving here stamps the file with the current Version, so the next start keeps the
            // entries as edited.
            if (upgrade) Save(list);
            return list;
        }
        /// <summary>
        /// Writes the whole list with the current Version. Callers that change entries in All must
        /// call this to keep their changes.
        /// </summary>
        public static void Save(List<BossDef> list = null)
        {
            // With no argument, the cached list is written. If the catalog was never loaded, or its
            // file couldn't be read, nothing is written, which avoids replacing the file with an
            // empty list or with the defaults.
            if (list == null) list = _cache; if (list == null || _unreadable) return;
            // Creating the folder first lets the first-ever save succeed. A write failure is only
            // logged, so the in-memory list and the file can differ afterwards.
            try { Directory.CreateDirectory(BossRushStorage.Folder); File.WriteAllText(FilePath, JsonConvert.SerializeObject(new BossCatalogFile { version = Version, bosses = list }, Formatting.Indented)); }
            catch (Exception ex) { Plugin.Log.LogError($"Failed to write {FilePath}: {ex}"); }
        }
    }
}
