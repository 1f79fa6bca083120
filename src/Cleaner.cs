/*
 * After a campfire is lit with updateSegment set, a Harmony postfix hands that fire to
 * Cleaner.Schedule. Schedule runs only on the master client with cleanup enabled. It uses
 * reflection on MapHandler and Campfire to capture the bounds of the old and new segments and the
 * fog wall plane of the old segment. It then starts a coroutine on Plugin.Instance that waits for
 * the old segment to switch off, picks the ground items on the old side that it may delete, and
 * destroys them a few per frame. The two other patches set Ctx.Cat for the length of
 * BerryVine.SpawnItems and GroundPlaceSpawner.SpawnItems, and clear it afterwards or when the
 * original throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using HarmonyLib;
using Zorro.Core;

namespace SeldaVel;

/// <summary>
/// Kehrt nach dem Wechsel in ein neues Biom die liegengebliebene Beute des
/// alten Bioms aus (nur als Master, abschaltbar).
/// </summary>
internal static class Cleaner
{
    // Gegenstaende mit diesen Namensbestandteilen werden nie geloescht.
    private static readonly string[] NeverDelete =
        { "ScoutsHonor", "AncientIdol", "Flare", "Amulet", "Strange Gem", "Backpack", "Fannypack" };

    /// <summary>
    /// Uses a case-insensitive substring match, so "Flare(Clone)" is protected as well as "Flare".
    /// A null or empty name also counts as protected, so Run keeps such items.
    /// </summary>
    private static bool IsProtectedName(string n)
    {
        if (string.IsNullOrEmpty(n)) return true;
        for (int i = 0; i < NeverDelete.Length; i++)
            if (n.IndexOf(NeverDelete[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Set only when the wall has renderers, and read only by the log line below. Without renderers
    /// it keeps the size from an earlier call, or zero.
    /// </summary>
    private static Vector3 _wallSize;

    // Ebene der Fog-Wand (MapHandler.segments[].wallNext) des alten Segments;
    // die Normale zeigt zum Feuer des vorherigen Segments.
    internal static bool TryGetWallPlane(Campfire fire, out Vector3 wallPos, out Vector3 normal)
    {
        wallPos = Vector3.zero;
        normal = Vector3.zero;
        try
        {
            MapHandler mh = Singleton<MapHandler>.Instance;
            if (mh == null) return false;
            FieldInfo fiSeg = typeof(MapHandler).GetField("segments", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            IList segs = fiSeg != null ? fiSeg.GetValue(mh) as IList : null;
            if (segs == null) return false;
            // The segment being left sits one below advanceToSegment. For example, a fire
            // advancing to segment 2 reads segments[1].wallNext.
            int idx = (int)fire.advanceToSegment - 1;
            if (idx < 0 || idx >= segs.Count) return false;

            object s = segs[idx];
            if (s == null) return false;
            FieldInfo fiWall = s.GetType().GetField("wallNext", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            GameObject wall = fiWall != null ? fiWall.GetValue(s) as GameObject : null;
            if (wall == null) return false;

            // Mittelpunkt aus den Renderer-Bounds der Wand; ohne Renderer die Wurzel.
            Renderer[] rs = wall.GetComponentsInChildren<Renderer>();
            // The centre comes from the union of all renderer bounds, not from the pivot, which
            // may lie off the visible wall surface; both heights are logged.
            if (rs != null && rs.Length != 0)
            {
                Bounds wb = rs[0].bounds;
                for (int i = 1; i < rs.Length; i++) wb.Encapsulate(rs[i].bounds);
                wallPos = wb.center;
                _wallSize = wb.size;
            }
            else
            {
                wallPos = wall.transform.position;
            }
            // This is only the wall's axis; its sign is fixed below against a reference point.
            normal = wall.transform.forward;

            Vector3 refPos = fire.transform.position;
            // Bezug: das Feuer, das ins vorherige Segment fuehrte, falls vorhanden.
            try
            {
                // Looks for the fire whose advanceToSegment equals the old index. If none is found
                // or the reflection fails, the inner catch keeps this fire's own position as the
                // reference.
                FieldInfo fiAll = typeof(Campfire).GetField("ALL_CAMPFIRES", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                var arr = fiAll != null ? fiAll.GetValue(null) as IEnumerable : null;
                if (arr != null)
                {
                    int target = (int)fire.advanceToSegment - 1;
                    foreach (var o in arr)
                    {
                        Campfire cf = o as Campfire;
                        if (cf == null || (int)cf.advanceToSegment != target) continue;
                        refPos = cf.transform.position;
                        break;
                    }
                }
            }
            catch { }

            // The sign of side tells which side of the plane the reference fire lies on. If side
            // is -30, the normal is flipped, so afterwards points on the old segment's side give a
            // positive dot product, which Run relies on.
            float side = Vector3.Dot(refPos - wallPos, normal);
            if (side < 0f) normal = -normal;

            Obs.Raw("[ELTATEC-WALL] wand='" + wall.name +
                "' flaeche y=" + wallPos.y.ToString("0") +
                " (ursprung y=" + wall.transform.position.y.ToString("0") +
                ")  bezug y=" + refPos.y.ToString("0") +
                "  groesse=" + _wallSize.x.ToString("0") + "x" + _wallSize.y.ToString("0") + "x" + _wallSize.z.ToString("0") +
                "  normale=" + (normal.x != 0f ? "X" : (normal.y != 0f ? "Y" : "Z")) +
                "  abstand-zur-ebene=" + side.ToString("0.0") +
                (Mathf.Abs(side) < 5f ? "  ⚠ ZU NAH - Richtung unsicher!" : "") +
                "  aktiv=" + wall.activeInHierarchy);
            return true;
        }
        catch
        {
            // Any failure reports no wall, so Run falls back to segment bounds or to the height
            // limit.
            return false;
        }
    }

    private static bool TryGetPreviousBounds(Campfire fire, out Bounds b)
    {
        // Gives the bounds of the segment being left, using the same index rule as the wall
        // lookup.
        return TryGetBoundsOf(fire, (int)fire.advanceToSegment - 1, out b);
    }

    // Segment-Wurzel ueber die segmentParent-Eigenschaft von MapHandler.segments[index].
    private static bool TryGetSegmentParent(int index, out GameObject parent)
    {
        parent = null;
        try
        {
            MapHandler mh = Singleton<MapHandler>.Instance;
            if (mh == null) return false;
            FieldInfo fiSeg = typeof(MapHandler).GetField("segments", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (fiSeg == null) return false;
            IList segs = fiSeg.GetValue(mh) as IList;
            if (segs == null) return false;
            if (index < 0 || index >= segs.Count) return false;
            object s = segs[index];
            if (s == null) return false;
            // segmentParent is read as a property, while segments and wallNext are read as fields.
            PropertyInfo pi = s.GetType().GetProperty("segmentParent", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            parent = pi != null ? pi.GetValue(s, null) as GameObject : null;
            return parent != null;
        }
        catch { parent = null; return false; }
    }

    /// <summary>
    /// The result is the axis-aligned union of every renderer under the segment root. It returns
    /// false when the root is missing or has no renderers.
    /// </summary>
    private static bool TryGetBoundsOf(Campfire fire, int index, out Bounds b)
    {
        b = default;
        try
        {
            if (!TryGetSegmentParent(index, out GameObject parent)) return false;
            Renderer[] rs = parent.GetComponentsInChildren<Renderer>();
            if (rs == null || rs.Length == 0) return false;
            b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The bounds, wall plane and old root are captured here, while the old segment is still
    /// active. GetComponentsInChildren skips inactive objects by default, so a lookup after the
    /// segment switches off would miss its renderers.
    /// </summary>
    internal static void Schedule(Campfire fire)
    {
        try
        {
            if (!Plugin.Cleanup.Value) return;
            if (fire == null || !PhotonNetwork.IsMasterClient) return;
            if (Plugin.Instance == null) return;

            bool haveBounds = TryGetPreviousBounds(fire, out Bounds oldBiome);
            bool haveNew = TryGetBoundsOf(fire, (int)fire.advanceToSegment, out Bounds newBiome);
            bool haveWall = TryGetWallPlane(fire, out Vector3 wallPos, out Vector3 wallN);

            // The return value is ignored. If the lookup fails, oldParent stays null and Run skips
            // the wait for the segment to turn off.
            TryGetSegmentParent((int)fire.advanceToSegment - 1, out GameObject oldParent);

            Plugin.Instance.StartCoroutine(Run(fire.transform.position,
                haveBounds, oldBiome, haveNew, newBiome, haveWall, wallPos, wallN, oldParent));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[ELTATEC] cleanup schedule: " + e);
        }
    }

    private static IEnumerator Run(Vector3 firePos,
        bool haveBounds, Bounds oldBiome, bool haveNew, Bounds newBiome,
        bool haveWall, Vector3 wallPos, Vector3 wallN, GameObject oldParent)
    {
        // t0 starts the clock for both the 20 s cap and the logged total. If the segment turns off
        // at 10 s, the total is about 18 s; if it never does, about 28 s.
        float t0 = Time.realtimeSinceStartup;
        yield return new WaitForSeconds(4f);

        string waitMode = "OHNE-SEGMENT";
        if (oldParent != null)
        {
            // Warten, bis das alte Segment abgeschaltet ist (hoechstens 20 s).
            while (oldParent != null && oldParent.activeSelf && Time.realtimeSinceStartup - t0 < 20f)
                yield return null;
            // A Unity null (a destroyed root) counts as switched off, just like an inactive one.
            waitMode = oldParent == null || !oldParent.activeSelf ? "SEGMENT-AUS" : "TIMEOUT";
        }

        yield return new WaitForSeconds(8f);
        float waited = Time.realtimeSinceStartup - t0;

        int deleted = 0, prot = 0, above = 0, near = 0, current = 0, foreign = 0, noPv = 0, errored = 0;
        var doomed = new List<Item>();
        var collectSw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Both settings are clamped to at least 5 m. A radius setting of 2 becomes 5, so r2 is
            // 25.
            float r = Mathf.Max(5f, Plugin.CleanupKeepRadius.Value);
            float depth = Mathf.Max(5f, Plugin.CleanupDepth.Value);
            // floor matters only when neither the wall nor the old bounds are known.
            float floor = firePos.y - depth;
            float r2 = r * r;

            // Living players' centres are taken once, before the scan. Players who move during the
            // deletion frames are not rechecked.
            var spieler = new List<Vector3>();
            try
            {
                foreach (Character p in Character.AllCharacters)
                {
                    if (p == null || p.data == null || p.data.dead) continue;
                    spieler.Add(p.Center);
                }
            }
            catch { }

            try
            {
                FieldInfo fiAll = typeof(Campfire).GetField(
                    "ALL_CAMPFIRES", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                var arr = fiAll != null ? fiAll.GetValue(null) as IEnumerable : null;
                if (arr != null)
                {
                    // Logging only: lists each fire's target segment and height.
                    var fires = new System.Text.StringBuilder("[ELTATEC-FIRES]");
                    foreach (var o in arr)
                    {
                        Campfire cf = o as Campfire;
                        if (cf == null) continue;
                        fires.Append("  seg").Append((int)cf.advanceToSegment)
                             .Append("@y").Append(cf.transform.position.y.ToString("0"));
                    }
                    Obs.Raw(fires.ToString());
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[ELTATEC] fires: " + e.Message); }

            // Passing true includes inactive objects, so items inside the now disabled old segment
            // are found too.
            var items = new List<Item>(
                UnityEngine.Object.FindObjectsOfType<Item>(true));
            for (int i = items.Count - 1; i >= 0; i--)
            {
                Item it = items[i];
                if (it == null) continue;
                try
                {
                    // Only items lying on the ground are candidates. Items in any other state,
                    // backpacks and protected names all add to prot.
                    if (it.itemState != ItemState.Ground) { prot++; continue; }
                    if (it.GetComponent<Backpack>() != null) { prot++; continue; }
                    if (IsProtectedName(it.gameObject.name)) { prot++; continue; }

                    Vector3 p = it.transform.position;

                    // Nur was auf der Seite des alten Bioms liegt, wird gefegt.
                    if (!(haveWall ? (Vector3.Dot(p - wallPos, wallN) > 0f)
                                   : haveBounds ? oldBiome.Contains(p) : p.y < floor))
                    { above++; continue; }
                    // The new-biome check applies only when there is no wall. With a wall, the
                    // plane test alone decides.
                    if (!haveWall && haveNew && newBiome.Contains(p)) { current++; continue; }

                    // Nahe am Feuer oder an einem lebenden Spieler bleibt liegen.
                    Vector3 o = p - firePos;
                    // Squared distances avoid a square root. With r = 10, an item 9 m away gives
                    // 81 <= 100 and stays.
                    if (o.sqrMagnitude <= r2) { near++; continue; }
                    bool playerNear = false;
                    for (int k = 0; k < spieler.Count; k++)
                    {
                        Vector3 d = p - spieler[k];
                        if (d.sqrMagnitude <= r2) { playerNear = true; break; }
                    }
                    if (playerNear) { near++; continue; }

                    PhotonView pv = it.GetComponent<PhotonView>();
                    // Items without a PhotonView, or owned by another client, are only counted,
                    // never destroyed.
                    if (pv == null) { noPv++; continue; }
                    if (!pv.IsMine) { foreign++; continue; }

                    doomed.Add(it);
                }
                catch { errored++; }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[ELTATEC] cleanup: " + e);
        }
        // Collection never yields, so the measured time was spent in a single frame, as the log
        // says.
        collectSw.Stop();

        // Loeschen ueber mehrere Frames verteilen.
        int perFrame = Mathf.Max(1, Plugin.CleanupPerFrame.Value);
        for (int i = 0; i < doomed.Count; i++)
        {
            Item it = doomed[i];
            bool ok = false;
            try
            {
                // Vor Destroy erneut pruefen: noch am Boden und noch unser.
                if (it != null && it.itemState == ItemState.Ground)
                {
                    PhotonView pv = it.GetComponent<PhotonView>();
                    if (pv != null && pv.IsMine) ok = true;
                }
                // Any exception here only skips that one item; the loop and the yields continue.
                if (ok) { PhotonNetwork.Destroy(it.gameObject); deleted++; }
            }
            catch { }
            if ((i + 1) % perFrame == 0) yield return null;
        }

        Obs.Raw("[ELTATEC-CLEAN] warten=" + waitMode + " " + waited.ToString("0.0") +
            "s  sammeln=" + collectSw.Elapsed.TotalMilliseconds.ToString("0.0") + "ms in einem Bild" +
            "  geloescht=" + deleted + "  geschuetzt=" + prot + "  darueber=" + above +
            "  nah=" + near + "  fremd=" + foreign + "  keinPV=" + noPv +
            "  fehler=" + errored + "  AKTUELLES-BIOM-VERSCHONT=" + current +
            "  (Feuer y=" + firePos.y.ToString("0") + ", Radius " + Plugin.CleanupKeepRadius.Value.ToString("0") +
            " m, Grenze=" + (haveWall ? "FOG-WAND  " : "") + (haveBounds
                ? ("Segment-Bounds y " + oldBiome.min.y.ToString("0") + ".." + oldBiome.max.y.ToString("0"))
                : ("RUECKFALL Hoehe unter " + (firePos.y - Plugin.CleanupDepth.Value).ToString("0"))) + ")");
    }

}

/// <summary>
/// Nach Campfire.Light_Rpc mit updateSegment das Auskehren des alten Bioms planen.
/// </summary>
[HarmonyPatch(typeof(Campfire), "Light_Rpc")]
static class Patch_CampfireCleanup
{
    /// <summary>
    /// Harmony binds updateSegment by name to Light_Rpc's argument, so lighting without a segment
    /// advance schedules nothing. Exceptions are swallowed and never reach the RPC.
    /// </summary>
    static void Postfix(Campfire __instance, bool updateSegment)
    {
        try { if (!updateSegment) return; Cleaner.Schedule(__instance); }
        catch { }
    }
}

/// <summary>
/// Setzt waehrend BerryVine.SpawnItems die Kategorie je nach SpawnPool.
/// </summary>
[HarmonyPatch(typeof(BerryVine), nameof(BerryVine.SpawnItems))]
static class Patch_VineCtx
{
    /// <summary>
    /// Ctx.Cat is set before the original SpawnItems runs, so the code it calls sees the category.
    /// </summary>
    static void Prefix(BerryVine __instance)
    {
        try
        {
            SpawnPool pool = default;
            try { pool = __instance.spawnPool; } catch { }
            // Reading spawnPool is guarded separately, so a failed read leaves the default pool,
            // which maps to "Vines Jungle".
            Ctx.Cat = pool == SpawnPool.SpikyVines ? "Vines Spiky" : "Vines Jungle";
        }
        catch { Ctx.Cat = "Vines Jungle"; }
    }
    /// <summary>
    /// Clears the category after a normal return.
    /// </summary>
    static void Postfix() { Ctx.Cat = null; }
    /// <summary>
    /// Clears the category when the original throws, then returns the exception so Harmony rethrows
    /// it unchanged.
    /// </summary>
    static Exception Finalizer(Exception __exception)
    {
        if (__exception != null) Ctx.Cat = null;
        return __exception;
    }
}

/// <summary>
/// Setzt waehrend GroundPlaceSpawner.SpawnItems die Kategorie "Mushroom Clusters".
/// </summary>
[HarmonyPatch(typeof(GroundPlaceSpawner), nameof(GroundPlaceSpawner.SpawnItems))]
static class Patch_ClusterCtx
{
    /// <summary>
    /// Sets the category for the whole SpawnItems call; the postfix or the finalizer clears it
    /// again.
    /// </summary>
    static void Prefix()
    {
        try { Ctx.Cat = "Mushroom Clusters"; } catch { }
    }
    static void Postfix() { Ctx.Cat = null; }
    static Exception Finalizer(Exception __exception)
    {
        if (__exception != null) Ctx.Cat = null;
        return __exception;
    }
}
