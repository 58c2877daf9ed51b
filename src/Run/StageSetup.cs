/*
 * Rebuilds PlayerData for each stage from a snapshot taken when the run starts. It then layers on
 * the loadout, the prompt and encounter flags, the stage's own required flags and an item count.
 * Reset must capture the run's PlayerData first. Apply re-snapshots if it is handed a different
 * instance. Only bool fields can be set by name. Names are resolved through reflection and cached.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BossRush.Run;

// Fresh PlayerData for every stage: player saves are untouched, run start snapshots and stage entry resets from it
internal static class StageSetup
{
  const string EverbloomItem = "White Flower";  // stagebonushazard part count
  const string LostLaceId = "LostLace";
  static readonly string[] HudFlags = { "bindCutscenePlayed" };  // bind prompt can still arrive via CutsceneManager's hasNeedolin branch
  static readonly string[] SeenPrompts = {
    "SeenBindPrompt", "SeenToolGetPrompt", "SeenToolWeaponGetPrompt", "SeenToolEquipPrompt", "SeenToolUsePrompt",
    "HasSeenGeo", "HasSeenGeoMid", "HasSeenGeoBig", "HasSeenShellShards", "HasSeenRation", "HasSeenDash", "HasSeenWalljump", "HasSeenSuperJump",
    "HasSeenNeedolin", "HasSeenNeedolinUp", "HasSeenNeedolinDown", "HasSeenHarpoon", "HasSeenEvaHeal", "HasSeenSilkHearts",
    "seenJournalMsg", "seenMateriumMsg", "seenJournalQuestUpdateMsg", "seenFocusTablet",
    "openingCreditsPlayed", "enteredTutorialFirstTime", "entered_Tut01b", "completedTutorial",
  };
  static readonly string[] Unset = { "promptFocus", "ToolPaneHasNew", "InvPaneHasNew", "isFirstGame", "hasJournal" };
  // Exceptions use in-game sense (guards progression there) not the literal "seen the map" flag name
  static readonly HashSet<string> EncounterExceptions = new() { "encounteredLace1Grotto" };
  /// <summary>
  /// Built once when the type initialises: any public bool instance field whose name starts with
  /// "encountered", ignoring case, minus the exceptions.
  /// </summary>
  static readonly string[] EncounterFlags = typeof(PlayerData).GetFields(BindingFlags.Public | BindingFlags.Instance)
    .Where(f => f.FieldType == typeof(bool) && f.Name.StartsWith("encountered", System.StringComparison.OrdinalIgnoreCase) && !EncounterExceptions.Contains(f.Name))
    .Select(f => f.Name).ToArray();
  /// <summary>
  /// Unknown names are cached too, as null, so a missing field is looked up only once.
  /// </summary>
  static readonly Dictionary<string, FieldInfo> Fields = new();

  static readonly List<KeyValuePair<FieldInfo, object>> Snapshot = new();  // run-start state, restored before every stage
  /// <summary>
  /// Reference-typed fields such as collections are not captured, so Apply does not roll them back.
  /// </summary>
  static readonly FieldInfo[] SimpleFields = typeof(PlayerData)
    .GetFields(BindingFlags.Public | BindingFlags.Instance)
    .Where(f => !f.IsInitOnly && !f.IsLiteral &&
      (f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string) || f.FieldType == typeof(UnityEngine.Vector2) || f.FieldType == typeof(UnityEngine.Vector3))).ToArray();
  static PlayerData _for;  // snapshot belongs to one PlayerData instance

  public static int SnapshotSize => Snapshot.Count;

  /// <summary>
  /// Replaces any earlier snapshot and binds it to pd.
  /// </summary>
  public static void Reset(PlayerData pd)
  {
    _for = pd;
    Snapshot.Clear();
    foreach (var field in SimpleFields)
      Snapshot.Add(new KeyValuePair<FieldInfo, object>(field, field.GetValue(pd)));
  }

  /// <summary>
  /// Steps run in order and later ones win. The snapshot is restored, then the loadout is applied,
  /// then the generic flags, then the stage's requires, then the Black Thread pair.
  /// </summary>
  public static void Apply(PlayerData pd, BossDef stage, Loadout loadout, int entryHealth, int entrySilk)
  {
    if (_for != pd) Reset(pd);  // unknown instance: baseline is the boss's own state from here
    foreach (var entry in Snapshot)
      entry.Key.SetValue(pd, entry.Value);
    LoadoutApplier.Apply(loadout, pd, entryHealth, entrySilk);
    foreach (var flag in HudFlags) Set(pd, flag, true);  // run starts past the bind cutscene
    foreach (var flag in SeenPrompts) Set(pd, flag, true);  // no first-time page-turn prompts
    foreach (var flag in Unset) Set(pd, flag, false);
    foreach (var flag in EncounterFlags) Set(pd, flag, true);  // every boss map known - fast travel, stag map pins
    Set(pd, "allowVampireGnatInAltLoc", false);  // the Jail on the Atrium vine, which never appears on the real map
    // A null requires list counts as empty.
    foreach (var expression in stage.requires ?? new List<string>())
    {
      // A leading '!' means set false, otherwise true: "!someFlag" clears someFlag. Only the first
      // character decides, and every leading '!' is trimmed from the name.
      var wanted = !expression.StartsWith("!");
      var field = expression.TrimStart('!');
      if (!Set(pd, field, wanted)) Plugin.Log.LogWarning($"Boss Rush: {stage.name} requires unknown/unsettable flag '{field}'");
    }
    // Checked after requires, so a stage's requires entry can switch this branch on.
    if (pd.blackThreadWorld)  // Black Thread stage: wokeUp detaches FirstWeaver from lace1 and makes his tombs tone-based
    {
      Set(pd, "act3_wokeUp", true);
      Set(pd, "act3_enclaveWakeSceneCompleted", true);
    }
    var hits = pd.Collectables.GetData(EverbloomItem);
    // The count is 1 for the LostLace stage and 0 for every other stage. It is read, changed and
    // written back through SetData.
    hits.Amount = stage.id == LostLaceId ? 1 : 0;
    pd.Collectables.SetData(EverbloomItem, hits);
  }

  static bool Set(PlayerData pd, string name, bool value)
  {
    var field = Field(name);
    // Returns false for unknown names and non-bool fields; callers decide whether to log.
    if (field == null || field.FieldType != typeof(bool)) return false;
    field.SetValue(pd, value);
    return true;
  }

  static FieldInfo Field(string name)
  {
    if (!Fields.TryGetValue(name, out var field)) Fields[name] = field = AccessTools.Field(typeof(PlayerData), name);
    return field;
  }
}
