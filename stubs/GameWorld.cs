// Stand-in for the host: PlayMaker's FSMs and the game's tools, crests, journal, quests, battles,
// music and message pieces the plug-in reads or patches (not PlayMaker or the game itself).
// An FSM here is a named state with events that a host can move; tools and crests are registered
// in ToolItemManager by whoever sets up the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using TeamCherry.Localization;

namespace HutongGames.PlayMaker
{
    public class FsmStateAction
    {
        public bool Enabled = true;
        public Fsm Fsm;
        public GameObject Owner => Fsm?.Owner;
        public virtual void OnEnter() { }
        /// <summary>
        /// Finish does nothing here. In PlayMaker it marks the action finished, and once all of a
        /// state's actions finish, the FINISHED event is sent.
        /// </summary>
        public void Finish() { }
    }

    public class FsmTransition { public string EventName; public string ToState; }

    public class FsmState
    {
        public string Name;
        public FsmStateAction[] Actions = Array.Empty<FsmStateAction>();
        public FsmTransition[] Transitions = Array.Empty<FsmTransition>();
    }

    public class FsmEvent { public string Name; public FsmEvent(string name) { Name = name; } }

    public class FsmGameObject { public GameObject Value; }
    public class FsmBool { public bool Value; public bool IsNone; }
    public class FsmString { public string Value; }

    public class FsmVariables
    {
        public readonly Dictionary<string, FsmGameObject> GameObjects = new();
        public FsmGameObject GetFsmGameObject(string name) => GameObjects.TryGetValue(name, out var v) ? v : GameObjects[name] = new FsmGameObject();
    }

    public class Fsm
    {
        public GameObject Owner;
        public string Name = "FSM";
        public FsmState[] States = Array.Empty<FsmState>();
        public FsmTransition[] GlobalTransitions = Array.Empty<FsmTransition>();
        public string ActiveStateName = "";
        public FsmState ActiveState => GetState(ActiveStateName);
        public FsmState GetState(string name) => States.FirstOrDefault(s => s.Name == name);
        public void Event(string eventName) => SendEvent(eventName);
        public void Event(FsmEvent e) => SendEvent(e?.Name);
        /// <summary>Follows the active state's (or a global) transition for the event, if any.</summary>
        public void SendEvent(string eventName)
        {
            var t = GetState(ActiveStateName)?.Transitions.FirstOrDefault(x => x.EventName == eventName)
                ?? GlobalTransitions.FirstOrDefault(x => x.EventName == eventName);
            if (t != null) SetState(t.ToState);
        }
        /// <summary>
        /// Only OnEnter of enabled actions runs. Unlike PlayMaker, the previous state's actions get
        /// no OnExit, and no action is updated each frame.
        /// </summary>
        public void SetState(string name)
        {
            ActiveStateName = name;
            foreach (var a in GetState(name)?.Actions ?? Array.Empty<FsmStateAction>()) if (a.Enabled) a.OnEnter();
        }
    }

    public static class FsmTime { public static float RealtimeSinceStartup => Time.realtimeSinceStartup; }
}

namespace HutongGames.PlayMaker.Actions
{
    /// <summary>
    /// With no OnEnter or update, this Wait never times out or finishes. PlayMaker's Wait finishes
    /// after its time and sends its finish event.
    /// </summary>
    public class Wait : FsmStateAction { public float time; private float startTime, timer; }
}

/// <summary>
/// Nothing enters a start state when the component starts or updates actions each frame, so the FSM
/// moves only through SendEvent or SetState. PlayMaker enters the start state when the component
/// starts.
/// </summary>
public class PlayMakerFSM : MonoBehaviour
{
    public HutongGames.PlayMaker.Fsm Fsm = new();
    public HutongGames.PlayMaker.FsmVariables FsmVariables = new();
    public string FsmName { get => Fsm.Name; set => Fsm.Name = value; }
    public string ActiveStateName => Fsm.ActiveStateName;
    private void Awake() { Fsm.Owner = gameObject; }
    public void SendEvent(string eventName) => Fsm.SendEvent(eventName);
    public void SetState(string state) => Fsm.SetState(state);
}

public class AlertRange : MonoBehaviour
{
    public bool HeroInRange;
    public bool IsHeroInRange() => HeroInRange;
    public static AlertRange Find(GameObject root, string name) =>
        root ? root.GetComponentsInChildren<AlertRange>(true).FirstOrDefault(a => a.name == name) : null;
}

public class CheckAlertRangeByName : HutongGames.PlayMaker.FsmStateAction
{
    public string alertRangeName;
    public HutongGames.PlayMaker.FsmBool storeResult = new();
    public bool everyFrame;
    private AlertRange source;
    private GameObject alertRange_go;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEnter() { source = AlertRange.Find(Owner, alertRangeName); alertRange_go = source ? source.gameObject : null; }
}

public class MusicCue : ScriptableObject { }
public class ScriptableObject : UnityEngine.Object { }

public class AudioManager
{
    public static readonly List<MusicCue> Applied = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyMusicCue(MusicCue musicCue, float delayTime, float transitionTime, bool applySnapshot) => Applied.Add(musicCue);
}

public class MusicRegion : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnInsideStateChanged(bool inside) { }
}

public class SkillGetMsg : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Spawn(object prefab, object skill, Action afterMsg) => afterMsg?.Invoke();
}

public class PowerUpGetMsg : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Spawn(object prefab, object powerUp, Action afterMsg) => afterMsg?.Invoke();
}

public class DialogueBox : MonoBehaviour
{
    private static DialogueBox _instance;
    private bool isDialogueRunning;
    public static void EndConversation(bool returnHud = true, Action onEnd = null)
    {
        if (_instance) _instance.isDialogueRunning = false;
        onEnd?.Invoke();
    }
}

public class DamageHero : MonoBehaviour { public int damageDealt = 1; public GlobalEnums.HazardType hazardType; }

public class QuestTest
{
    public bool Done;
    public bool IsFulfilled { [MethodImpl(MethodImplOptions.NoInlining)] get => Done; }
}

public class QuestPlaymakerActions
{
    public class CheckQuestState : HutongGames.PlayMaker.FsmStateAction
    {
        public HutongGames.PlayMaker.FsmEvent CompletedEvent, IncompleteEvent, TrackedEvent;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoQuestAction() { if (IncompleteEvent != null) Fsm?.Event(IncompleteEvent.Name); }
    }
    public class CheckQuestStateV2 : CheckQuestState { [MethodImpl(MethodImplOptions.NoInlining)] public new void DoQuestAction() => base.DoQuestAction(); }
}

/// <summary>A room's wave battle: each wave's enemies switch on in turn.</summary>
public class BattleScene : MonoBehaviour
{
    public List<GameObject> waves = new();
    public PlayMakerFSM endScene;
    public int currentWave;
    private bool started, completed;

    public void StartBattle()
    {
        if (started) return;
        started = true;
        StartCoroutine(StartWave(0));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator StartWave(int waveNumber)
    {
        currentWave = waveNumber;
        if (waveNumber < waves.Count && waves[waveNumber]) waves[waveNumber].SetActive(true);
        else completed = true;
        yield break;
    }
}

public class EnemyJournalRecord : ScriptableObject
{
    public Sprite IconSprite;
    public LocalisedString DisplayName;
}

public static class EnemyJournalManager
{
    public static readonly List<EnemyJournalRecord> Records = new();
    public static EnemyJournalRecord GetRecord(string name) => Records.FirstOrDefault(r => r && r.name == name);
    public static List<EnemyJournalRecord> GetAllEnemies() => Records.ToList();
}

public enum ToolItemType { Red, Blue, Yellow, Skill }

public class ToolItem : ScriptableObject
{
    public enum IconVariants { Default, Poison }
    public ToolItemType Type;
    public LocalisedString DisplayName;
    public LocalisedString Description;
    public Sprite InventorySprite;
    public bool Unlocked;
    public void Unlock() => Unlocked = true;
    public Sprite GetInventorySprite(IconVariants variant) => InventorySprite;
    /// <summary>Worn in the current crest's slots or a Vesticrest slot.</summary>
    public bool IsEquipped
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            var pd = PlayerData.instance;
            return pd != null && (pd.ToolEquips.GetData(pd.CurrentCrestID).Contains(name) || pd.ExtraToolEquips.GetData(name).Count > 0);
        }
    }
}

public class ToolCrest : ScriptableObject
{
    public class SlotInfo { public ToolItemType Type; public Vector2 Position; }
    public SlotInfo[] Slots = Array.Empty<SlotInfo>();
    public Sprite CrestSprite;
    public bool IsHidden;
    public LocalisedString DisplayName;
}

public static class ToolItemManager
{
    public static readonly List<ToolItem> Tools = new();
    public static readonly List<ToolCrest> Crests = new();
    public static ToolItem GetToolByName(string name) => Tools.FirstOrDefault(t => t && t.name == name);
    public static ToolCrest GetCrestByName(string name) => Crests.FirstOrDefault(c => c && c.name == name);
    public static List<ToolItem> GetAllTools() => Tools.ToList();
    public static List<ToolCrest> GetAllCrests() => Crests.ToList();
}

public static class GlobalSettings
{
    public static class Gameplay
    {
        public static ToolItem LuckyDiceTool, FracturedMaskTool;
        public static ToolCrest CursedCrest;
    }
    public static class UI
    {
        public static Color GetToolTypeColor(ToolItemType type) => type switch
        {
            ToolItemType.Red => new Color(1f, .4f, .4f), ToolItemType.Blue => new Color(.4f, .6f, 1f),
            ToolItemType.Yellow => new Color(1f, .85f, .3f), _ => Color.white,
        };
    }
}

public class InventoryItemNail : MonoBehaviour
{
    public class DisplayState { public Sprite Sprite; }
    private DisplayState[] displayStates = Array.Empty<DisplayState>();
}

public class InventoryFloatingToolSlots : MonoBehaviour
{
    public class SlotConfig { public string Id; public ToolItemType Type; }
    public class Config { public PlayerDataTest Condition = new(); public SlotConfig[] Slots = Array.Empty<SlotConfig>(); }
    private Config[] configs = Array.Empty<Config>();
}
