// Stand-in for the host: the game's managers, hero, player data and enemies, as far as the
// plug-in calls them (not the game's own code). They do plain work: health goes down on a hit and
// an enemy dies at zero, the hero's death calls ReadyForRespawn, scene transitions load the scene
// and raise OnFinishedEnteringScene. Every method a Harmony patch targets is NoInlining.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GlobalEnums;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum AutoSaveName { NONE }
public enum AttackTypes { Nail, Generic, Spell, Heavy }
public enum NailElements { None, Fire, Poison }

public struct HitInstance
{
    public GameObject Source;
    public AttackTypes AttackType;
    public int DamageDealt;
    public float Multiplier;
    public float Direction;
}

public class ManagerSingleton<T> where T : Component
{
    public static T Instance => UnityEngine.Object.FindAnyObjectByType<T>();
}

public class InputHandler : MonoBehaviour
{
    public class Action { public bool WasPressed, IsPressed; }
    public class Actions { public Action Up = new(), Down = new(), Left = new(), Right = new(), Dash = new(); }
    public Actions inputActions = new();
    public bool acceptingInput = true;
    public void StopUIInput() => acceptingInput = false;
    public void StartUIInput() => acceptingInput = true;
}

public class SceneData { public static SceneData instance = new(); }

public class PlayerDataTest
{
    public Func<bool> Test = () => true;
    public bool IsFulfilled => Test();
}

public static class EventRegisterEvents { public const string HealthUpdate = "HEALTH UPDATE"; }
public static class EventRegister
{
    public static readonly List<string> Sent = new();
    public static void SendEvent(string name) => Sent.Add(name);
}

public class SceneTeleportMap
{
    public class SceneInfo { public List<string> TransitionGates = new(); }
    public static readonly Dictionary<string, SceneInfo> Map = new();
    public static Dictionary<string, SceneInfo> GetTeleportMap() => Map;
}

public class GameCameras : MonoBehaviour
{
    public static GameCameras instance => UnityEngine.Object.FindAnyObjectByType<GameCameras>();
    public CameraController cameraController;
    public Camera mainCamera;
    public bool HudShown;
    public void HUDIn() => HudShown = true;
}

public class CameraController : MonoBehaviour
{
    public Camera cam;
    public List<CameraLockArea> lockZoneList = new();
    public void PositionToHeroInstant(bool forceDirect) { }
    public void ResetStartTimer() { }
    public void LockToArea(CameraLockArea area) { if (!lockZoneList.Contains(area)) lockZoneList.Add(area); }
    public void ReleaseLock(CameraLockArea area) => lockZoneList.Remove(area);
}

public class CameraLockArea : MonoBehaviour { public float cameraXMin, cameraXMax, cameraYMin, cameraYMax; public int priority; }
public class Remasker : MonoBehaviour
{
    private bool isInside;
    private void OnHeroHazardDeath() => isInside = false;
    private void Entered() => isInside = true;
    public void Exited(bool force) => isInside = false;
}
public class Unmasker : MonoBehaviour { public bool Uncovered; public void Uncover() => Uncovered = true; }
public class InteractableBase : MonoBehaviour { public bool Interacted; public virtual void Interact() => Interacted = true; }
public class EnemyDeathEffects : MonoBehaviour { private EnemyJournalRecord journalRecord; }
public class BindOrbHudFrame : MonoBehaviour { public bool Appeared; public void AlreadyAppeared() => Appeared = true; }
public class tk2dBaseSprite : MonoBehaviour { public Color color = Color.white; }
public static class ScreenFaderUtils
{
    private static Color _colour = Color.clear;
    public static Color GetColour() => _colour;
    public static void Fade(Color from, Color to, float duration) => _colour = to;
}

public class RespawnMarker : MonoBehaviour
{
    public bool respawnFacingRight;
    public bool customWakeUp;
}

public class HazardRespawnMarker : MonoBehaviour { }

public class PlayerData
{
    public static PlayerData instance;
    public int health = 5, maxHealthBase = 5, healthBlue;
    public int silk, silkMax = 9, silkRegenMax;
    public int nailUpgrades, ToolPouchUpgrades, ToolKitUpgrades;
    public string CurrentCrestID = "Hunter";
    public bool UnlockedExtraBlueSlot, UnlockedExtraYellowSlot;
    public bool bossRushMode, isInvincible, blackThreadWorld;
    public PermadeathModes permadeathMode;
    public int respawnType;
    public string respawnScene = "", respawnMarkerName = "";
    public Vector3 hazardRespawnLocation;
    public bool hasDash, hasWalljump, hasNeedolin, hasHarpoonDash, hasDoubleJump, hasSuperJump, hasBrolly, hasChargeSlash;
    public bool act3_wokeUp, act3_enclaveWakeSceneCompleted, allowVampireGnatInAltLoc;
    public bool bindCutscenePlayed, SeenBindPrompt, HasSeenDash, promptFocus, isFirstGame = true, hasJournal;
    public bool encounteredLace1, encounteredLace1Grotto, encounteredBellBeast;
    public bool defeatedMossMother, defeatedBellBeast, defeatedLace1, defeatedSongGolem, spinnerDefeated, defeatedLastJudge, defeatedSplinterQueen;
    public bool defeatedCogworkDancers, defeatedLaceTower, defeatedSeth, defeatedFlowerQueen, defeatedAntQueen, defeatedCoralKing;
    public bool hasBrollyFlag, skullKingAwake;
    public CollectableData Collectables = new();
    public ToolEquipData ToolEquips = new();
    public ToolEquipData ExtraToolEquips = new();

    public int CurrentMaxHealth => maxHealthBase;
    public int CurrentSilkMax => silkMax;

    public static PlayerData CreateNewSingleton(bool addEditorOverrides) => instance = new PlayerData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeHealth(int amount, bool hasBlueHealth, bool allowFracturedMaskBreak)
    {
        health = Math.Max(0, health - amount);
    }

    public void ResetTempRespawn() { }
    public void SetHazardRespawn(Vector3 position, bool facingRight) => hazardRespawnLocation = position;
    public void ResetCutsceneBools() { }

    public class CollectableData
    {
        public struct Data { public int Amount; }
        private readonly Dictionary<string, Data> _data = new();
        public Data GetData(string name) => _data.TryGetValue(name, out var d) ? d : new Data();
        public void SetData(string name, Data d) => _data[name] = d;
    }

    public class ToolEquipData
    {
        private readonly Dictionary<string, List<string>> _data = new();
        public List<string> GetData(string key) => _data.TryGetValue(key, out var d) ? d : new List<string>();
        public void SetData(string key, List<string> tools) => _data[key] = tools;
    }
}

public class HeroControllerStates
{
    public bool attacking, dashing, dead, invulnerable, recoiling, transitioning, hazardDeath, hazardRespawning, isBinding, onGround = true, facingRight = true;
}

public class HeroController : MonoBehaviour
{
    public static HeroController instance => UnityEngine.Object.FindAnyObjectByType<HeroController>();
    public static HeroController SilentInstance => instance;
    public HeroControllerStates cState = new();
    public ActorStates hero_state = ActorStates.idle;
    public bool acceptingInput = true;
    public bool controlReqlinquished;
    public Rigidbody2D Body => GetComponent<Rigidbody2D>();
    public bool IsGravityApplied { get; private set; } = true;
    private Collider2D col2d;
    public event Action OnHazardRespawn;

    private PlayerData Pd => GameManager.instance.playerData;

    public void RegainControl() { acceptingInput = true; controlReqlinquished = false; }
    public void RelinquishControl() { acceptingInput = false; controlReqlinquished = true; }
    public void StartAnimationControl() { }
    private void SendHeroInPosition(bool forceDirect) { }
    public void SetLockStates(HeroLockStates s) { }
    public void RefreshSilk() { }
    public void AffectedByGravity(bool on) => IsGravityApplied = on;
    public void SetHazardRespawn(Vector3 position, bool facingRight) => Pd.hazardRespawnLocation = position;

    /// <summary>A hit on the hero: health goes down, and at zero the hero dies and respawns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(GameObject go, CollisionSide damageSide, int damageAmount, HazardType hazardType, DamagePropertyFlags damagePropertyFlags = DamagePropertyFlags.None)
    {
        if (cState.dead || cState.invulnerable || Pd.isInvincible) return;
        Pd.TakeHealth(damageAmount, false, true);
        if (Pd.health <= 0) Die();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoSpecialDamage(int damageAmount, bool deathEvent, string deathEventName, bool canDie, bool justTakeHealth, bool isFrostDamage)
    {
        Pd.TakeHealth(damageAmount, false, true);
        if (canDie && Pd.health <= 0) Die();
    }

    private void Die()
    {
        cState.dead = true;
        GameManager.instance.StartCoroutine(GameManager.instance.PlayerDead());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool WillDoBellBindHit(bool checkBlock) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWalkZone(bool inWalkZone) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 FindGroundPoint(Vector2 startPoint, bool useExtended = false) => startPoint;

    /// <summary>The room's own entry point: the named gate, else the first transition point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Transform LocateSpawnPoint()
    {
        var gate = GameManager.instance.entryGateName;
        var tp = TransitionPoint.TransitionPoints.FirstOrDefault(t => t && t.name == gate) ?? TransitionPoint.TransitionPoints.FirstOrDefault(t => t);
        return tp ? tp.transform : null;
    }

    /// <summary>Puts the hero on the spawn point, alive and in control.</summary>
    internal void Spawn()
    {
        var at = LocateSpawnPoint();
        if (at) transform.position = at.position;
        cState.dead = false;
        hero_state = ActorStates.idle;
        RegainControl();
    }
}

[Flags] public enum DamagePropertyFlags { None = 0 }

public class Rigidbody2D : Component
{
    public Vector2 linearVelocity;
    public bool isKinematic;
    public float gravityScale = 1f;
    public Vector2 position { get => transform.position; set => transform.position = value; }
}

public class Collider2D : Behaviour
{
    public Bounds bounds => new(transform.position, new Vector3(1, 1, 0));
    public Vector2 offset;
    public bool isTrigger;
    public bool OverlapPoint(Vector2 p) => bounds.Contains(p);
}

public class BoxCollider2D : Collider2D { public Vector2 size = Vector2.one; }

public struct RaycastHit2D
{
    public Collider2D collider;
    public Vector2 point;
    public float distance;
    public static implicit operator bool(RaycastHit2D h) => h.collider;
}

/// <summary>No physics in the stand-in: every cast misses and every overlap is empty.</summary>
public static class Physics2D
{
    public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask) => default;
    public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask) => default;
    public static Collider2D OverlapPoint(Vector2 point, int layerMask) => null;
    public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask) => null;
    public static Collider2D[] OverlapAreaAll(Vector2 a, Vector2 b, int layerMask = -1) => Array.Empty<Collider2D>();
    public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = -1) => Array.Empty<Collider2D>();
}

/// <summary>An enemy's health: hits take it down, and at zero it dies.</summary>
public class HealthManager : MonoBehaviour
{
    public int hp = 100;
    private int initHp;
    public bool isDead;
    public bool IsInvincible;
    public int InvincibleFromDirection;
    public HealthManager SendDamageTo;
    public Rigidbody2D Body => GetComponent<Rigidbody2D>();

    private void Awake() { initHp = hp; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(HitInstance hitInstance)
    {
        if (isDead || IsInvincible) return;
        if (SendDamageTo && SendDamageTo != this) { SendDamageTo.TakeDamage(hitInstance); return; }
        int damage = Mathf.RoundToInt(hitInstance.DamageDealt * hitInstance.Multiplier);
        Lose(damage, hitInstance.AttackType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyExtraDamage(int damageAmount) => Lose(damageAmount, AttackTypes.Generic);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyExtraDamage(HitInstance hitInstance) => Lose(hitInstance.DamageDealt, hitInstance.AttackType);

    private void Lose(int damage, AttackTypes type)
    {
        if (isDead) return;
        hp -= damage;
        if (hp <= 0) Die(null, type, NailElements.None, null, false, 0f, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(float? attackDirection, AttackTypes attackType, NailElements nailElement, GameObject damageSource, bool ignoreEvasion, float corpseFlingMultiplier, bool overrideSpecialDeath, bool disallowDropFling)
    {
        if (isDead) return;
        hp = Math.Min(hp, 0);
        isDead = true;
        gameObject.SetActive(false);
    }
}
