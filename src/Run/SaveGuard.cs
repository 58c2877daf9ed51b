/*
 * Keeps the player's real save, achievements and stat records untouched while a Boss Rush run is
 * active or ForceBlock is set. Platform-level writers are patched at runtime on whatever concrete
 * type Platform.Current has, once that object exists. GameManager save, restore-point,
 * status-record and achievement paths are patched through attribute classes. Every prefix reads
 * Blocking at call time, so the patches stay installed and switch on and off with run state.
 * Blocked calls that carry a success callback get it invoked with true, so callers carry on as if
 * the write succeeded.
 */
using HarmonyLib;
using System.Reflection;

namespace BossRush.Run;

// PD save nuked: StageSetup wipes PlayerData, fights unlock achievements + steam stats, every GameManager save path poisons the slot
internal static class SaveGuard
{
  static bool _platformPatched;
  public static bool ForceBlock;  // StageSetup wipe outside a run - nuke guards must hold then too
  static bool Blocking => BossRushRun.Active || ForceBlock;

  /// <summary>
  /// Clears the guard flag so the next PatchPlatform call runs the whole patching pass again.
  /// </summary>
  public static void PlatformUnpatched() => _platformPatched = false;

  public static void PatchPlatform(Harmony harmony)
  {
    if (_platformPatched) return;
    var platform = Platform.Current;
    if (platform == null) return;  // not initialised yet - retried from Isolation.EnableRun
    // Set before any patching, so a single patch that fails (Patch logs it) does not cause the
    // pass to be retried.
    _platformPatched = true;
    var prefix = new HarmonyMethod(AccessTools.Method(typeof(SaveGuard), nameof(BlockPlatformCall)));
    var concrete = platform.GetType();
    string[] virtuals =
    {
      nameof(Platform.WriteSaveSlot), nameof(Platform.ClearSaveSlot), nameof(Platform.EnsureSaveSlotSpace),
      nameof(Platform.PrepareForNewGame), nameof(Platform.SaveScreenCapture), nameof(Platform.CreateSaveRestorePoint),
      nameof(Platform.WriteSaveBackup), nameof(Platform.DeleteRestorePointsForSlot), nameof(Platform.DeleteVersionBackupsForSlot),
      nameof(Platform.PushAchievementUnlock), nameof(Platform.UpdateAchievementProgress), nameof(Platform.ResetAchievements),
    };
    // Names the concrete type does not resolve give a null method, and abstract ones have no body;
    // Patch skips both.
    foreach (var name in virtuals)
      Patch(harmony, AccessTools.Method(concrete, name), prefix);

    // ISharedData virtuals are shared implementations (SaveData, and QuickSaveData on PC); the NP* UserData/RoamingData ones additionally route to cloud, unpatchable & not reached at boot wipe
    var sharedData = platform.RoamingSharedData as object;
    // With no roaming object, only the platform methods are guarded, and the log line shows an
    // empty type name.
    if (sharedData != null)
    {
      var roamingPrefix = new HarmonyMethod(AccessTools.Method(typeof(SaveGuard), nameof(BlockRoamingWrite)));
      foreach (var name in new[] { nameof(Platform.ISharedData.SetBool), nameof(Platform.ISharedData.SetInt), nameof(Platform.ISharedData.SetFloat), nameof(Platform.ISharedData.SetString), nameof(Platform.ISharedData.DeleteKey), nameof(Platform.ISharedData.DeleteAll), nameof(Platform.ISharedData.ImportData), nameof(Platform.ISharedData.Save) })
        Patch(harmony, AccessTools.Method(sharedData.GetType(), name), roamingPrefix);
    }
    Plugin.Log.LogInfo($"SaveGuard armed on {concrete.Name} / {sharedData?.GetType().Name}");
  }

  static void Patch(Harmony harmony, MethodInfo method, HarmonyMethod prefix)
  {
    if (method == null || method.IsAbstract) return;
    // Re-resolving on the declaring type with the same parameter types keeps the same overload as
    // the one found through the derived type.
    if (method.DeclaringType != method.ReflectedType)
      method = AccessTools.DeclaredMethod(method.DeclaringType, method.Name, System.Array.ConvertAll(method.GetParameters(), p => p.ParameterType));  // HarmonyX rejects patching an inherited method via a derived type
    try { harmony.Patch(method, prefix: prefix); }
    catch (System.Exception e) { Plugin.Log.LogError($"SaveGuard could not patch {method.DeclaringType?.Name}.{method.Name}: {e.Message}"); }
  }

  /// <summary>
  /// Harmony supplies the original method and its argument array. Returning false skips the
  /// original, so a non-void method yields its return type's default value. Any Action&lt;bool&gt;
  /// argument is treated as a completion callback.
  /// </summary>
  static bool BlockPlatformCall(MethodBase __originalMethod, object[] __args)
  {
    if (!Blocking) return true;
    Plugin.Log.LogWarning($"SaveGuard blocked {__originalMethod.Name} during Boss Rush");
    foreach (var arg in __args)
      if (arg is System.Action<bool> cb) cb(true);  // keep callback-contract callers alive
    return false;
  }

  /// <summary>
  /// The patch hits every instance of the implementing class, so only the object currently serving
  /// as roaming data is blocked; other instances of the same class keep writing, and nothing is
  /// blocked outside a run.
  /// </summary>
  static bool BlockRoamingWrite(object __instance) => !Blocking || __instance != Platform.Current?.RoamingSharedData;

  /// <summary>
  /// The explicit parameter list selects this one SaveGame overload; Harmony binds ogCallback by
  /// parameter name.
  /// </summary>
  [HarmonyPatch(typeof(GameManager), nameof(GameManager.SaveGame), new[] { typeof(int), typeof(System.Action<bool>), typeof(bool), typeof(AutoSaveName) })]
  private static class SaveGamePatch
  {
    static bool Prefix(System.Action<bool> ogCallback)
    {
      if (!SaveGuard.Blocking) return true;
      if (ogCallback != null) ogCallback(true);
      return false;
    }
  }

  [HarmonyPatch(typeof(GameManager), nameof(GameManager.SaveGameData))]
  private static class SaveGameDataPatch
  {
    static bool Prefix(System.Action<bool> ogCallback)
    {
      if (!SaveGuard.Blocking) return true;
      if (ogCallback != null) ogCallback(true);
      return false;
    }
  }

  [HarmonyPatch(typeof(GameManager), nameof(GameManager.CreateRestorePoint), new[] { typeof(int), typeof(AutoSaveName), typeof(System.Action<bool>) })]
  private static class CreateRestorePointPatch
  {
    static bool Prefix(System.Action<bool> callback)
    {
      if (!SaveGuard.Blocking) return true;
      if (callback != null) callback(true);
      return false;
    }
  }

  [HarmonyPatch]
  private static class SkipDuringRunPatch
  {
    /// <summary>
    /// One prefix serves every method yielded here. The empty type list on AwardQueuedAchievements
    /// selects its parameterless overload.
    /// </summary>
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
      var gm = typeof(GameManager);
      yield return AccessTools.Method(gm, nameof(GameManager.SetStatusRecordInt));
      yield return AccessTools.Method(gm, nameof(GameManager.ResetStatusRecords));
      yield return AccessTools.Method(gm, nameof(GameManager.SaveStatusRecords));
      yield return AccessTools.Method(gm, nameof(GameManager.AwardAchievement));
      yield return AccessTools.Method(gm, nameof(GameManager.QueueAchievement));
      yield return AccessTools.Method(gm, nameof(GameManager.QueueAchievementProgress));
      yield return AccessTools.Method(gm, nameof(GameManager.UpdateAchievementProgress));
      yield return AccessTools.Method(gm, nameof(GameManager.AwardQueuedAchievements), System.Type.EmptyTypes);
      yield return AccessTools.Method(gm, nameof(GameManager.QueuedMenuStyleUnlock));
      yield return AccessTools.Method(typeof(MenuStyleUnlock), nameof(MenuStyleUnlock.Unlock));
    }
    /// <summary>
    /// These calls are simply dropped while blocking; none of them is given a callback.
    /// </summary>
    static bool Prefix() => !SaveGuard.Blocking;
  }
}
