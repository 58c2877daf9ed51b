/*
 * Picks a standing point for the hero in a boss room and moves the hero there. Candidates yields
 * an optional catalog point first. It then walks the anchors from Anchors in priority order and
 * tries horizontal offsets around each one, keeping the first offset that passes both the Ground
 * probe and CameraCanShow. Find takes the first candidate lazily. Teleport places the hero, sets
 * the hazard respawn and calls RelockCamera before letting the game finish placement. RoomEnemies,
 * MainBoss and UncoverRoom all use InRoom's scene-name rule to limit themselves to the boss room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BossRush.Run;

internal static class ArenaSpawn
{
    internal static readonly int TerrainMask = 1 << 8;
    /// <summary>
    /// Reflection lookup of HeroController's SendHeroInPosition(bool) overload; Teleport invokes it
    /// with ?. so a missing method just skips that step.
    /// </summary>
    private static readonly MethodInfo SendHeroInPosition =
        AccessTools.Method(typeof(HeroController), "SendHeroInPosition", new[] { typeof(bool) });

    /// <summary>
    /// Point is a ground point already lifted slightly off the floor; From describes the anchor and
    /// offset that produced it, e.g. "boss X dx=-7".
    /// </summary>
    public struct Result
    {
        public Vector2 Point;
        public string From;
    }

    /// <summary>
    /// Casting to Result? makes FirstOrDefault return null rather than a zeroed struct when no
    /// candidate exists; only candidates up to the first are computed.
    /// </summary>
    public static Result? Find(BossDef boss) => Candidates(boss).Select(r => (Result?)r).FirstOrDefault();

    /// <summary>
    /// Offsets alternate sides from medium to wide and end with zero; Candidates flips their sign
    /// so positive values point toward the scene's horizontal centre.
    /// </summary>
    private static readonly float[] Offsets = { 7f, -7f, 5f, -5f, 10f, -10f, 3f, -3f, 13f, -13f, 0f };
    // Trigger/interact usually sits on a controller prop INSIDE the enemy body —
    // the enemy's own standing column is fine there, so only require a ceiling.
    private static readonly float[] InteractOffsets = { 0f, 1.5f, -1.5f, 3f, -3f };

    public static IEnumerable<Result> Candidates(BossDef boss)
    {
        // The catalog spawn is yielded as-is, with no Ground or camera check.
        if (TryParse(boss.spawn, out Vector2 explicitPoint)) yield return new Result { Point = explicitPoint, From = "catalog spawn" };
        GameManager gm = GameManager.instance;
        foreach ((Vector2 anchor, string label, bool interactBoss) in Anchors(boss))
        {
            float[] offsets = interactBoss ? InteractOffsets : Offsets;
            foreach (float dx in offsets)
            {
                // sx is -1 for anchors in the right half. Example: sceneWidth 80, anchor.x 60, dx
                // 7 gives off -7 and column x 53. Without a GameManager sx stays 1.
                float sx = gm && anchor.x > gm.sceneWidth / 2f ? -1f : 1f;
                float off = dx * sx;
                if (Ground(anchor, anchor.x + off, out Vector2 p) && CameraCanShow(p))
                {
                    yield return new Result { Point = p, From = $"{label} dx={off:0}" };
                    // Each anchor yields at most one result: its first offset that is standable
                    // and visible.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Tests a point 1 unit above p against the viewport with a 3% margin on each edge; without a
    /// camera it returns true.
    /// </summary>
    public static bool OnCamera(Vector2 p)
    {
        Camera cam = GameCameras.instance ? GameCameras.instance.mainCamera : null;
        if (!cam) return true;
        Vector3 v = cam.WorldToViewportPoint(new Vector3(p.x, p.y + 1f, 0f));
        return v.x > 0.03f && v.x < 0.97f && v.y > 0.03f && v.y < 0.97f;
    }

    /// <summary>False when an active camera lock area holding `p` bounds the camera so that it
    /// could not show the hero standing there.</summary>
    public static bool CameraCanShow(Vector2 p)
    {
        GameManager gm = GameManager.instance;
        CameraController cc = gm ? gm.cameraCtrl : null;
        Camera cam = cc ? cc.cam : null;
        // Falls back to a half-height of 8.6 and a 16:9 aspect when no camera is found.
        float halfH = cam ? cam.orthographicSize : 8.6f;
        float halfW = halfH * (cam ? cam.aspect : 16f / 9f);
        Vector2 head = p + new Vector2(0f, 1.2f);
        foreach (CameraLockArea a in UnityEngine.Object.FindObjectsByType<CameraLockArea>(FindObjectsSortMode.None))
        {
            if (!a || !a.isActiveAndEnabled) continue;
            Collider2D zone = a.GetComponent<Collider2D>();
            if (!zone || !zone.enabled || !zone.OverlapPoint(p)) continue;
            // A negative limit counts as unset. Example: cameraYMax 20 and halfH 8.6 mean the view
            // reaches 28.6, so the head (p.y + 1.2) must stay at or below 27.6.
            if (a.cameraYMax >= 0 && head.y > a.cameraYMax + halfH - 1f) return false;
            if (a.cameraYMin >= 0 && p.y < a.cameraYMin - halfH + 0.5f) return false;
            if (a.cameraXMax >= 0 && p.x > a.cameraXMax + halfW - 1f) return false;
            if (a.cameraXMin >= 0 && p.x < a.cameraXMin - halfW + 1f) return false;
        }
        return true;
    }

    /// <summary>Inside the scene's tilemap size. Transition doors sit OUTSIDE their room (that is how you
    /// enter), so an anchor there reads as a valid ground column while the real room-column beside it hangs
    /// over the void — a fall-death for the player.</summary>
    public static bool InsideRoom(Vector2 p)
    {
        // With no GameManager every point passes; otherwise the point must be 0.5 inside the sides
        // and bottom and 1.5 below the top.
        GameManager gm = GameManager.instance;
        return !gm ||
            p.x > 0.5f && p.x < gm.sceneWidth - 0.5f &&
            p.y > 0.5f && p.y < gm.sceneHeight - 1.5f;
    }

    /// <summary>
    /// Matches the exact scene name or the name followed by "_": for boss.scene "Arena",
    /// "Arena_extra" matches but "Arena2" does not.
    /// </summary>
    public static bool InRoom(Scene s, BossDef boss) =>
        s.IsValid() && (s.name == boss.scene || s.name.StartsWith(boss.scene + "_", StringComparison.Ordinal));

    /// <summary>
    /// Inactive objects are included. Objects with MaxHp of 50000 or more and objects named "NPC"
    /// are dropped.
    /// </summary>
    public static IEnumerable<HealthManager> RoomEnemies(BossDef boss) => UnityEngine.Object
        .FindObjectsByType<HealthManager>(FindObjectsInactive.Include, FindObjectsSortMode.None)
        .Where(h => h && InRoom(h.gameObject.scene, boss) && FightControl.MaxHp(h) < Difficulty.DummyHp && h.name != "NPC");

    /// <summary>
    /// Prefers the highest-MaxHp enemy whose name is in EndObjects. Otherwise it takes the
    /// highest-MaxHp enemy with at least 100 MaxHp, or null if none qualifies.
    /// </summary>
    public static HealthManager MainBoss(BossDef boss)
    {
        var want = FightControl.EndObjects(boss);
        var found = RoomEnemies(boss).ToList();
        if (want.Count > 0)
        {
            HealthManager named = found.Where(h => want.Contains(h.name)).OrderByDescending(FightControl.MaxHp).FirstOrDefault();
            if (named) return named;
        }
        return found.OrderByDescending(FightControl.MaxHp).FirstOrDefault(h => FightControl.MaxHp(h) >= Difficulty.BossSizedHp);
    }

    /// <summary>
    /// Yield order sets anchor priority. The bool selects the small InteractOffsets list and is
    /// true for doors and interact objects.
    /// </summary>
    private static IEnumerable<(Vector2, string, bool)> Anchors(BossDef boss)
    {
        if (!string.IsNullOrEmpty(boss.anchor))
        {
            Transform t = BossRushRun.FindInRoom(boss, boss.anchor);
            if (t) yield return (t.position, "anchor " + boss.anchor, false);
        }
        // Only the first cinematic-end or cutscene-end door in the room is used; the name match
        // ignores case.
        TransitionPoint cinematicDoor = TransitionPoint.TransitionPoints.FirstOrDefault(tp =>
            tp && InRoom(tp.gameObject.scene, boss) &&
            (tp.name.StartsWith("door_cinematicEnd", StringComparison.OrdinalIgnoreCase) ||
             tp.name.StartsWith("door_cutsceneEnd", StringComparison.OrdinalIgnoreCase)));
        if (cinematicDoor)
        {
            // The door's respawn marker is tried before the door itself.
            if (cinematicDoor.respawnMarker) yield return (cinematicDoor.respawnMarker.transform.position, "door " + cinematicDoor.name + " marker", true);
            yield return (cinematicDoor.transform.position, "door " + cinematicDoor.name, true);
        }
        if (!string.IsNullOrEmpty(boss.interact))
        {
            Transform t = BossRushRun.FindInRoom(boss, boss.interact);
            if (t)
            {
                Collider2D col = t.GetComponentInChildren<Collider2D>(true);
                // The collider's centre is preferred over the transform, since the collider may
                // sit away from the object's pivot.
                yield return (col ? (Vector2)col.bounds.center : (Vector2)t.position, "interact " + boss.interact, true);
            }
        }
        // MainBoss runs again here, during enumeration, so it reflects enemies present when
        // Candidates reaches this point.
        HealthManager bossHm = MainBoss(boss);
        var battle = bossHm ? bossHm.GetComponentInParent<BattleScene>(true) : null;
        Collider2D bc = battle ? battle.GetComponent<Collider2D>() : null;
        if (bc)
        {
            yield return (bc.bounds.center, "battle " + battle.name, false);
            // Roof bosses sit high above the floor.
            yield return (new Vector2(bc.bounds.center.x, bc.bounds.min.y + 1f), "battle floor " + battle.name, false);
        }
        GameManager gm = GameManager.instance;
        // A boss within 3 units of the scene top is skipped as an anchor.
        if (bossHm && (!gm || bossHm.transform.position.y < gm.sceneHeight - 3f))
            yield return (bossHm.transform.position, "boss " + bossHm.name, false);
        // Lock areas are ordered by distance to the boss, or to the scene's bottom centre (the
        // origin without a GameManager) when there is no boss.
        Vector2 refPoint = bossHm ? (Vector2)bossHm.transform.position
            : new Vector2(gm ? gm.sceneWidth / 2f : 0f, 0f);
        var areas = UnityEngine.Object.FindObjectsByType<CameraLockArea>(FindObjectsSortMode.None)
            .Where(a => a && InRoom(a.gameObject.scene, boss) && a.GetComponent<Collider2D>())
            .Select(a => (a, bounds: a.GetComponent<Collider2D>().bounds))
            .OrderBy(x => Vector2.Distance(x.bounds.center, refPoint)).ToList();
        foreach ((CameraLockArea a, Bounds bounds) in areas)
            yield return (new Vector2(bounds.center.x, bounds.min.y + 1f), "lock area " + a.name, false);
        foreach (TransitionPoint t in TransitionPoint.TransitionPoints.Where(tp => tp && InRoom(tp.gameObject.scene, boss)))
        {
            string n = t.name.ToLowerInvariant();
            // Side doors are shifted 6 units into the room; the name is lowercased first, so
            // "Left1" and "left1" both match.
            if (n.StartsWith("left")) yield return ((Vector2)t.transform.position + new Vector2(6f, 0f), "door " + t.name, true);
            else if (n.StartsWith("right")) yield return ((Vector2)t.transform.position + new Vector2(-6f, 0f), "door " + t.name, true);
        }
    }

    private static bool Ground(Vector2 anchor, float x, out Vector2 ground)
    {
        ground = default;
        GameManager gm = GameManager.instance;
        // Columns within 1 unit of either scene edge are rejected.
        if (gm && (x < 1f || x > gm.sceneWidth - 1f)) return false;
        // The probe ceiling is 2 below the scene top. It has no limit when there is no GameManager
        // or the scene is 4 units tall or less.
        float ceiling = gm && gm.sceneHeight > 4f ? gm.sceneHeight - 2f : float.MaxValue;
        var column = new Vector2(x, Mathf.Clamp(anchor.y + 2f, 1f, ceiling));
        var probe = column;
        // If the start point is inside terrain, climb in 2-unit steps (up to 24 units) without
        // passing the ceiling.
        for (int i = 0; i < 12 && Physics2D.OverlapPoint(probe, TerrainMask) && probe.y + 2f <= ceiling; i++) probe.y += 2f;
        if (Physics2D.OverlapPoint(probe, TerrainMask))
        {
            probe = column;
            // If it is still buried, restart and descend 1 unit at a time (up to 40 steps),
            // stopping at y 1.
            for (int i = 0; i < 40 && Physics2D.OverlapPoint(probe, TerrainMask) && probe.y > 1f; i++) probe.y--;
            if (Physics2D.OverlapPoint(probe, TerrainMask)) return false;
        }
        column = probe;
        // Cast 60 units down from the free point to find the floor; no hit means there is no floor
        // in range.
        RaycastHit2D hit = Physics2D.Raycast(column, Vector2.down, 60f, TerrainMask);
        if (!hit.collider) return false;
        var g = hit.point + new Vector2(0f, 0.2f);
        if (g.y < 0.5f || g.y > ceiling) return false;
        // The box spans g.y + 0.2 to g.y + 2.2 and is 0.8 wide, so any terrain in the standing
        // space rejects the column.
        if (Physics2D.OverlapBox(g + new Vector2(0f, 1.2f), new Vector2(0.8f, 2f), 0f, TerrainMask)) return false;
        // A wall between the anchor and this column blocks a walking boss.
        RaycastHit2D across = Physics2D.Linecast(new Vector2(anchor.x, g.y + 1f), new Vector2(x, g.y + 1f), TerrainMask);
        // Columns within 0.5 of the anchor ignore the linecast, since a hit there comes from the
        // anchor's own geometry.
        if (across.collider && Mathf.Abs(anchor.x - x) > 0.5f) return false;
        // Probe the spawn footprint for any hazard DamageHero (spikes, acid, ...) or hazard-named collider.
        foreach (Collider2D h in Physics2D.OverlapCircleAll(g + new Vector2(0f, 0.5f), 1.5f))
        {
            if (!h) continue;
            DamageHero dh = h.GetComponentInParent<DamageHero>();
            // Any DamageHero whose hazard type is neither NON_HAZARD nor ENEMY rejects the spot,
            // so contact with an enemy body does not.
            if (dh && dh.hazardType is not (GlobalEnums.HazardType.NON_HAZARD or GlobalEnums.HazardType.ENEMY)) return false;
            // Name matching ignores case, so "AcidPool" and "spikes_02" both reject.
            if (h.name.IndexOf("lava", StringComparison.OrdinalIgnoreCase) >= 0 ||
                h.name.IndexOf("acid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                h.name.IndexOf("spike", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        }
        ground = g;
        return true;
    }

    /// <summary>
    /// Expects "x,y" with invariant-culture floats: "12.5,30" gives (12.5, 30), while "12,5,30"
    /// fails because it has three parts.
    /// </summary>
    private static bool TryParse(string s, out Vector2 v)
    {
        v = default;
        if (string.IsNullOrEmpty(s)) return false;
        var p = s.Split(',');
        return p.Length == 2 &&
            float.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v.x) &&
            float.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v.y);
    }

    public static void Teleport(Vector2 p)
    {
        HeroController h = HeroController.instance;
        GameManager gm = GameManager.instance;
        if (!h || !gm) return;
        // The game's own ground search is used only if it lands within 3 units vertically of p;
        // otherwise p is kept.
        Vector2 g = h.FindGroundPoint(p + Vector2.up * 0.5f, false);
        if (Mathf.Abs(g.y - p.y) < 3f) p = g;
        h.transform.position = new Vector3(p.x, p.y, h.transform.position.z);
        if (h.Body) h.Body.linearVelocity = Vector2.zero;
        // The hazard respawn is set to the new point with the hero's current facing.
        gm.playerData.SetHazardRespawn(p, h.cState.facingRight);
        // Without a camera controller the final placement call is skipped.
        if (!RelockCamera(p)) return;
        // Let the game finish placing the hero as a normal respawn does.
        SendHeroInPosition?.Invoke(h, new object[] { false });
    }

    /// <summary>Releases camera locks that don't hold `p`, locks the camera to the highest-priority
    /// active lock area holding `p` and snaps the camera to the hero. False when there is no camera.</summary>
    public static bool RelockCamera(Vector2 p)
    {
        GameManager gm = GameManager.instance;
        CameraController cc = gm ? gm.cameraCtrl : null;
        if (!cc) return false;
        cc.ResetStartTimer();
        // The loop runs over a copy, so releasing locks can change lockZoneList without breaking
        // the enumeration.
        foreach (CameraLockArea stale in cc.lockZoneList.ToList())
        {
            // Locks whose collider holds p are kept. Null entries and locks without a collider are
            // released.
            if (stale && stale.GetComponent<Collider2D>() is Collider2D zone && zone.OverlapPoint(p)) continue;
            cc.ReleaseLock(stale);
        }
        CameraLockArea area = UnityEngine.Object.FindObjectsByType<CameraLockArea>(FindObjectsSortMode.None)
            .Where(a => a && a.isActiveAndEnabled &&
                        a.GetComponent<Collider2D>() is Collider2D zone && zone.enabled && zone.OverlapPoint(p))
            .OrderByDescending(a => a.priority)
            .FirstOrDefault();
        if (area)
        {
            // The chosen area is released first when already held, so LockToArea applies it anew.
            if (cc.lockZoneList.Contains(area)) cc.ReleaseLock(area);
            cc.LockToArea(area);
        }
        cc.PositionToHeroInstant(false);
        return true;
    }

    /// <summary>Uncovers the map masks in the boss's room. Returns how many were uncovered.</summary>
    public static int UncoverRoom(BossDef boss)
    {
        var dug = 0;
        // Inactive unmaskers are included; each one in the room is uncovered and counted.
        foreach (Unmasker u in UnityEngine.Object.FindObjectsByType<Unmasker>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (u && InRoom(u.gameObject.scene, boss)) { u.Uncover(); dug++; }
        return dug;
    }
}
