// Stand-in for the host: the game's GameManager and UIManager with the title menu they show
// (not the game's own code). UIManager.Start builds a plain title menu: the main buttons, an
// extras screen with a Credits row and a fullscreen option row, which the plug-in clones.
// GameManager loads scenes at once, places the hero and raises OnFinishedEnteringScene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GlobalEnums;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class GameManager : MonoBehaviour
{
    public static GameManager instance => _instance ? _instance : null;
    public static GameManager SilentInstance => instance;
    private static GameManager _instance;
    public static bool SuppressRegainControl;

    public PlayerData playerData = PlayerData.CreateNewSingleton(false);
    public SceneData sceneData = new();
    public GameState GameState = GameState.MAIN_MENU;
    public bool isPaused;
    public bool IsInSceneTransition;
    public bool RespawningHero;
    public float sceneWidth = 100f, sceneHeight = 40f;
    public string entryGateName = "";
    public CustomSceneManager sm;
    public CameraController cameraCtrl;
    public InputHandler inputHandler;
    public PlayMakerFSM screenFader_fsm;
    public event Action OnFinishedEnteringScene;

    public enum SceneLoadVisualizations { Default, Custom, Dream, ContinueFromSave }
    public class SceneLoadInfo
    {
        public string SceneName;
        public string EntryGateName;
        public bool PreventCameraFadeOut;
        public bool WaitForSceneTransitionCameraFade;
        public SceneLoadVisualizations Visualization;
        public bool AlwaysUnloadUnusedAssets;
        public float EntryDelay;
    }

    private void Awake()
    {
        _instance = this;
        inputHandler = gameObject.AddComponent<InputHandler>();
        screenFader_fsm = gameObject.AddComponent<PlayMakerFSM>();
        screenFader_fsm.FsmName = "Screen Fader";
        DontDestroyOnLoad(gameObject);
    }

    public string GetSceneNameString() => SceneManager.GetActiveScene().name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetRespawnInfo(out string scene, out string marker)
    {
        scene = playerData.respawnScene;
        marker = playerData.respawnMarkerName;
    }

    /// <summary>Continue from the save: loads the respawn scene.</summary>
    public void ContinueGame()
    {
        GameState = GameState.ENTERING_LEVEL;
        ReadyForRespawn(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReadyForRespawn(bool isFirstLevelForPlayer) => StartCoroutine(RespawnRoutine());

    /// <summary>The hero died: after a moment the game gets ready to respawn.</summary>
    internal IEnumerator PlayerDead()
    {
        yield return new WaitForSecondsRealtime(1f);
        ReadyForRespawn(false);
    }

    private IEnumerator RespawnRoutine()
    {
        GetRespawnInfo(out var scene, out var marker);
        yield return null;
        Enter(scene, marker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginSceneTransition(SceneLoadInfo info)
    {
        IsInSceneTransition = true;
        StartCoroutine(TransitionRoutine(info));
    }

    private IEnumerator TransitionRoutine(SceneLoadInfo info)
    {
        yield return null;
        Enter(info.SceneName, info.EntryGateName);
    }

    /// <summary>Loads the room, places the hero and finishes entering it.</summary>
    private void Enter(string scene, string gate)
    {
        IsInSceneTransition = true;
        entryGateName = gate;
        SceneManager.LoadScene(scene);
        var hero = HeroController.instance;
        if (hero) hero.Spawn();
        IsInSceneTransition = false;
        RespawningHero = false;
        GameState = GameState.PLAYING;
        OnFinishedEnteringScene?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HazardRespawn() { }

    public void ReturnToMainMenuNoSave()
    {
        GameState = GameState.MAIN_MENU;
        SceneManager.LoadScene("Menu_Title");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(int saveSlot, Action<bool> ogCallback, bool withAutoSave = false, AutoSaveName autoSaveName = AutoSaveName.NONE) => ogCallback?.Invoke(true);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameData(int saveSlot, Action<bool> ogCallback) => ogCallback?.Invoke(true);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateRestorePoint(int slot, AutoSaveName name, Action<bool> callback) => callback?.Invoke(true);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStatusRecordInt(string key, int value) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetStatusRecords() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveStatusRecords() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AwardAchievement(string key) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueAchievement(string key) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueAchievementProgress(string key, int value, int max) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAchievementProgress(string key, int value, int max) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AwardQueuedAchievements() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueuedMenuStyleUnlock(string key) { }
}

public class MenuStyleUnlock
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Unlock(string key, bool forceDirect) { }
}

public class CustomSceneManager : MonoBehaviour
{
    private MusicCue musicCue;
}

public class SceneAdditiveLoadConditional : MonoBehaviour
{
    private string sceneNameToLoad = "";
    private bool loadAlt;
    private static List<SceneAdditiveLoadConditional> _additiveSceneLoads = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryTestLoad() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator LoadRoutine(bool callEvent, SceneAdditiveLoadConditional self)
    {
        SceneManager.LoadScene(sceneNameToLoad, LoadSceneMode.Additive);
        yield break;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Unload(Scene scene, List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<UnityEngine.ResourceManagement.ResourceProviders.SceneInstance>> handles) { }
}

namespace UnityEngine.ResourceManagement.AsyncOperations { public struct AsyncOperationHandle<T> { } }
namespace UnityEngine.ResourceManagement.ResourceProviders { public struct SceneInstance { } }

public class ScenePreloader
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnPreloader() { }
}

public class TransitionPoint : MonoBehaviour
{
    public static List<TransitionPoint> TransitionPoints { get; } = new();
    public RespawnMarker respawnMarker;
    public Vector2 entryOffset;
    public bool isADoor;
    public GatePosition gatePosition = GatePosition.left;
    private void Awake() { TransitionPoints.Add(this); }
    private void OnDestroy() { TransitionPoints.Remove(this); }
    public GatePosition GetGatePosition() => gatePosition;
    public void SetIsInactive(bool value) { }
}

public class Platform
{
    public static Platform Current { get; set; }
    public ISharedData RoamingSharedData;
    public virtual void WriteSaveSlot(int slot, byte[] data, Action<bool> callback) => callback?.Invoke(true);
    public virtual void ClearSaveSlot(int slot, Action<bool> callback) => callback?.Invoke(true);
    public virtual void EnsureSaveSlotSpace(int slot, Action<bool> callback) => callback?.Invoke(true);
    public virtual void PrepareForNewGame(int slot) { }
    public virtual void SaveScreenCapture(int slot, Action<bool> callback) => callback?.Invoke(true);
    public virtual void CreateSaveRestorePoint(int slot, string name, bool noLimit, byte[] bytes, Action<bool> callback) => callback?.Invoke(true);
    public virtual void WriteSaveBackup(int slot, byte[] bytes, Action<bool> callback) => callback?.Invoke(true);
    public virtual void DeleteRestorePointsForSlot(int slot, Action<bool> callback) => callback?.Invoke(true);
    public virtual void DeleteVersionBackupsForSlot(int slot, Action<bool> callback) => callback?.Invoke(true);
    public virtual void PushAchievementUnlock(string id) { }
    public virtual void UpdateAchievementProgress(string id, int value, int max) { }
    public virtual void ResetAchievements() { }

    public interface ISharedData
    {
        void SetBool(string key, bool val);
        void SetInt(string key, int val);
        void SetFloat(string key, float val);
        void SetString(string key, string val);
        void DeleteKey(string key);
        void DeleteAll();
        void ImportData(ISharedData other);
        void Save();
    }
}
