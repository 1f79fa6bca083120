using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Peak;
using UnityEngine;

namespace SeldaVel;

/// <summary>
/// Forcing is true only while TrySpawnItems runs, so the shouldSpawnFlare override applies to this
/// call alone.
/// </summary>
[HarmonyPatch(typeof(EndgameFlareSpawner), "TrySpawnItems")]
internal static class Patch_FlareBoxAscent
{
    internal static bool Forcing;
    static void Prefix(EndgameFlareSpawner __instance)
    {
        // Cleared first because a Harmony postfix is skipped when the original throws, which would
        // leave Forcing set.
        Forcing = false;
        try
        {
            if (!Plugin.Active || !Plugin.RandomizePools.Value) return;
            if (__instance == null) return;
            // a vanilla Flare Box category leaves the game's decision alone
            if (Cats.IsVanilla("Flare Box")) return;
            Forcing = true;
        }
        catch { Forcing = false; }
    }
    /// <summary>
    /// Cleared here so reads of shouldSpawnFlare outside this call get the game's value.
    /// </summary>
    static void Postfix() { Forcing = false; }
}

[HarmonyPatch(typeof(Ascents), "get_shouldSpawnFlare")]
internal static class Patch_ShouldSpawnFlare
{
    // while the flare spawner runs with a non-vanilla Flare Box category, the flare always spawns
    static bool Prefix(ref bool __result)
    {
        if (!Patch_FlareBoxAscent.Forcing) return true;
        __result = true;
        return false;
    }
}

// Campfire items: one frame after the game's call, the master client draws every spawner of
// the campfire that has not been tried yet, leaving Campfire Food to the game.
[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.SpawnCampfireItems))]
internal static class Patch_CampfireSkipped
{
    // runs first, so the campfire is noted before other patches of this call
    [HarmonyPriority(Priority.First)]
    static void Prefix(GameObject campfireRoot)
    {
        // Errors are swallowed so the game's campfire call always proceeds.
        try { Cats.NoteAtCampfire(campfireRoot); } catch { }
    }

    static void Postfix(GameObject campfireRoot)
    {
        try
        {
            if (!Plugin.Active) return;
            // When the _hasTriedToSpawn field could not be found, no campfire spawner is forced.
            if (campfireRoot == null || _tried == null) return;
            // Only the master client draws, so each spawner is triggered once for the room.
            if (!PhotonNetwork.IsMasterClient) return;
            if (Plugin.Instance == null) return;
            Plugin.Instance.StartCoroutine(Deferred(campfireRoot));
        }
        catch (Exception e) { Plugin.Log.LogError("[KLP] campfire skipped: " + e); }
    }

    private static IEnumerator Deferred(GameObject campfireRoot)
    {
        yield return null;                         // let the other caller's frame run
        try { DoSpawn(campfireRoot); }
        catch (Exception e) { Plugin.Log.LogError("[KLP] campfire deferred: " + e); }
    }

    private static void DoSpawn(GameObject campfireRoot)
    {
        try
        {
            if (campfireRoot == null || _tried == null) return;
            // Checked again a frame later, because the master client can change in between.
            if (!PhotonNetwork.IsMasterClient) return;
            var spawners = campfireRoot.GetComponentsInChildren<ISpawner>();
            if (spawners == null) return;
            Cats.NoteAtCampfire(campfireRoot);
            for (int i = 0; i < spawners.Length; i++)
            {
                var s = spawners[i];
                if (s == null) continue;
                var spawner = s as Spawner;
                var single = s as SingleItemSpawner;
                if (spawner == null && single == null) continue;
                if (s is Luggage) continue;
                // Spawners already tried are skipped, as is any whose flag cannot be read. Single
                // item spawners are tracked by instance id in Patch_SingleItem.Ran.
                if (spawner != null) { try { if ((bool)_tried.GetValue(spawner)) continue; } catch { continue; } }
                else if (Patch_SingleItem.Ran.Contains(single.GetInstanceID())) continue;
                // Campfire Food is left to the game
                string cat = spawner != null ? Patch_AmountBase.CatOfSpawner(spawner) : Patch_SingleItem.CatOf(single);
                if (string.Equals(cat, "Campfire Food", StringComparison.OrdinalIgnoreCase)) continue;
                s.TrySpawnItems();
            }
        }
        catch (Exception e) { Plugin.Log.LogError("[KLP] campfire skipped: " + e); }
    }

    /// <summary>
    /// Resolved once, when the class is first used.
    /// </summary>
    private static readonly FieldInfo _tried = AccessTools.Field(typeof(Spawner), "_hasTriedToSpawn");
}

// After the game builds its loot tables: harvest the item list, then give every pool of a
// non-vanilla category that category's own weights.
[HarmonyPatch(typeof(LootData), nameof(LootData.PopulateLootData))]
internal static class Patch_PopulateLootData
{
    static void Postfix()
    {
        try
        {
            var map = LootData.AllSpawnWeightData;
            if (map == null) return;

            Core.Harvest(map);   // always: the item list and its order are a diagnostic

            // The harvest above always runs. Pools are only rewritten when randomising is on and
            // at least one candidate exists.
            if (!Plugin.Enabled.Value || !Plugin.RandomizePools.Value || !Core.Ready) return;

            // snapshot keys: the pools are replaced while iterating
            var pools = new List<SpawnPool>(map.Keys);
            int stamped = 0;
            foreach (var pool in pools)
            {
                var t = map[pool];
                // Empty pools are left as the game built them.
                if (t.Count == 0) continue;
                string cat = Cats.OfPool(pool);
                var from = Core.CandidatesFor(cat);
                if (from.Count == 0) continue;
                // the category's own weights, not an average of whatever sits in the pool
                var own = new Dictionary<ushort, int>();
                for (int i = 0; i < from.Count; i++)
                {
                    int w = Cats.Of(cat, Core.NameOfId[from[i]]);
                    if (w > 0) own[from[i]] = w;
                }
                // Vanilla and empty categories keep the game's pool
                if (Cats.IsVanilla(cat) || own.Count == 0) continue;
                // The whole table is swapped, so kinds outside the category no longer appear in
                // this pool.
                map[pool] = own;
                stamped++;
                if (cat == "Other") Cats.NoteOther(pool + " (pool)");
                Obs.Say($"[KLP-POOL] {pool} ({cat}): {t.Count} -> {own.Count} possible kinds, drawn fresh per spawner");
            }
            Obs.Raw($"[KLP-POOL] {stamped} Pool(s) neu belegt.");
        }
        catch (Exception e) { Plugin.Log.LogError("[KLP] PopulateLootData: " + e); }
    }
}

// ONE item for a whole vine, drawn from the current category.
[HarmonyPatch(typeof(SpawnList), nameof(SpawnList.GetSpawns))]
internal static class Patch_GetSpawns
{
    static void Postfix(List<GameObject> __result)
    {
        try
        {
            if (__result == null || __result.Count == 0) return;
            // switched off: the game's own pick stays
            if (!Plugin.Active || !Plugin.RandomizeVines.Value || !Core.Ready) return;
            string cat = Ctx.Cat ?? "Global";
            // The vanilla check uses the migrated category name, while the roll below is given the
            // unmigrated one.
            if (Cats.IsVanilla(Cats.Migrate(cat))) return;
            var pick = Core.RollOne(cat);
            if (pick == null) return;                        // nothing legal, keep vanilla
            // Every slot gets the same prefab, so the vine keeps its count with a single kind.
            for (int i = 0; i < __result.Count; i++) __result[i] = pick;
            Obs.Say($"[KLP-VINE] {cat}: {__result.Count}x {Plugin.NameOf(pick)}  (eine Sorte fuer die ganze Ranke, wie Vanilla)");
        }
        catch (Exception e) { Plugin.Log.LogError("[KLP] GetSpawns: " + e); }
    }
}

// Scales a spawner's base spawn chance by its category's spot multiplier for the duration of
// the call, then restores it.
[HarmonyPatch(typeof(Spawner), nameof(Spawner.TrySpawnItems))]
internal static class Patch_SpawnChance
{
    static void Prefix(Spawner __instance, out float __state)
    {
        // -1 means there is nothing to restore. The real chance is captured before the Active
        // check, so Postfix restores it in every case.
        __state = -1f;
        try
        {
            if (__instance == null) return;
            __state = __instance.baseSpawnChance;
            if (!Plugin.Active) return;
            string cat = Patch_AmountBase.CatOfSpawner(__instance);
            if (Cats.IsVanilla(cat)) return;
            float spots = Cats.SpotsOf(cat);
            if (spots == 1f) return;
            // Example: 0.4 × 2 gives 0.8, while 0.6 × 2 gives 1.2 and is clamped to 1.
            __instance.baseSpawnChance = Mathf.Clamp01(__state * spots);
        }
        catch { }
    }

    static void Postfix(Spawner __instance, float __state)
    {
        try
        {
            if (__instance == null || __state < 0f) return;
            // Restored after each call, so the multiplier never compounds across repeated calls.
            __instance.baseSpawnChance = __state;
        }
        catch { }
    }
}
