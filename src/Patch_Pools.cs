/*
 * Builds the randomizer's item tables from the game's loot weight data, and patches several spawn
 * paths to draw from them. After loot data is populated, Harvest collects every pool item and
 * every extra item that can be found into shared static maps. It applies the start state once, and
 * Reapply then derives Candidates and Ready. The pool patch swaps each non-vanilla category's pool
 * for that category's weights, and the vine patch rolls from the same maps, so Harvest must run
 * first. The flare patches pass a flag from one patch to the other within one TrySpawnItems call,
 * and the spawn-chance patch restores the value it scaled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SeldaVel
{
    /// <summary>
    /// Static state that Harvest rebuilds on each loot load and the patches below read; callers
    /// outside Harvest should treat the maps as read-only.
    /// </summary>
    internal static class Core
    {
        // stamm = (vanille, ohne Mod schon vorkommen), nach ID, vanille-Gewicht
        internal static readonly Dictionary<ushort, int> AllowedVanilla = new Dictionary<ushort, int>();
        /// <summary>
        /// Display name per id: the prefab's object name, or "id" plus the number when the lookup
        /// fails, so id 42 becomes "id42".
        /// </summary>
        internal static readonly Dictionary<ushort, string> NameOfId = new Dictionary<ushort, string>();
        /// <summary>
        /// Reverse of NameOfId with exact, case-sensitive matching; if two ids share a name, the id
        /// written later wins.
        /// </summary>
        internal static readonly Dictionary<string, ushort> IdOfName = new Dictionary<string, ushort>(StringComparer.Ordinal);

        /// <summary>
        /// Items looked up by name in Harvest; found ones that no pool lists join AllowedVanilla
        /// with base weight 0, and missing ones are only logged.
        /// </summary>
        internal static readonly string[] ExtraItems =
        {
            "Amulet_Clone",
            "Amulet_Healing",
            "Amulet_InfiniteStamina",
            "Amulet_SuperJump",
            "AncientIdol",
            "Napberry",
            "Stone",
            "BingBong",
            "ScoutCookies_Vanilla",
            "WarpFungus",
            "Warpsketball",
            "Parachute",
            "CactusBall",
            "EarlyWorm",
            "Warp Compass",
            "AloeVera",
            "Backpack",
            "Basketball",
            "Beehive",
            "Binoculars",
            "Frisbee",
            "Frog",
            "FrogLegs",
            "Glizzy_CattailVariant",
            "Item_Coconut_half",
            "Item_Honeycomb",
            "MagicBean",
            "Egg",
            "EggRaven",
            "NestEgg_Raven",
            "NestEggRaven",
            "EggTurkey",
            "Snowball",
            "Strange Gem",
            "Torch",
            "Berrynana Peel Blue Variant",
            "Berrynana Peel Brown Variant",
            "Berrynana Peel Pink Variant",
            "Shroomberry_Blue",
            "Shroomberry_Green",
            "Shroomberry_Purple",
            "Shroomberry_Red",
            "Shroomberry_Yellow",
            "FireWood",
            "Clusterberry_UNUSED",
            "HealingPuffShroom",
            "Mushroom Glow",
            "Shell Big",
        };

        /// <summary>
        /// Every AllowedVanilla name that Weights.IsBlocked does not reject, sorted
        /// case-insensitively.
        /// </summary>
        internal static readonly List<string> UiNames = new List<string>();
        /// <summary>
        /// Candidates and Weight are rebuilt together by Reapply: ids with a positive user weight,
        /// and that weight.
        /// </summary>
        internal static readonly List<ushort> Candidates = new List<ushort>();
        internal static readonly Dictionary<ushort, int> Weight = new Dictionary<ushort, int>();

        /// <summary>
        /// Unseeded and shared by PickDistinct and RollOne, so picks differ from run to run.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// True once Reapply found at least one candidate; the pool and vine patches leave vanilla
        /// behaviour alone while it is false.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// Makes the preset/default block run only on the first Harvest in the process; later
        /// reloads keep whatever is currently set.
        /// </summary>
        private static bool _startApplied;

        internal static void Harvest(Dictionary<SpawnPool, Dictionary<ushort, int>> vanillaTable)
        {
            // Clearing first keeps ids from an earlier load from lingering; Plugin's icon, tint
            // and poison caches are reset alongside the name maps.
            AllowedVanilla.Clear();
            NameOfId.Clear();
            IdOfName.Clear();
            Plugin._icons.Clear();
            Plugin._iconTint.Clear();
            Plugin._poison.Clear();

            foreach (KeyValuePair<SpawnPool, Dictionary<ushort, int>> kv in vanillaTable)
            {
                foreach (KeyValuePair<ushort, int> e in kv.Value)
                {
                    // An id listed in several pools keeps the weight from the first pool
                    // enumerated, e.g. weight 5 in one pool and 2 in a later one leaves 5.
                    if (AllowedVanilla.ContainsKey(e.Key))
                    {
                        continue;
                    }
                    AllowedVanilla[e.Key] = e.Value;
                    Item it;
                    NameOfId[e.Key] = ItemDatabase.TryGetItem(e.Key, out it) && it != null
                        ? it.gameObject.name
                        : "id" + e.Key.ToString();
                    IdOfName[NameOfId[e.Key]] = e.Key;
                }
            }

            int extraFound = 0;
            List<string> missing = new List<string>();
            foreach (string name in ExtraItems)
            {
                Item it;
                if (!ItemDatabase.TryGetItem(name, out it) || it == null)
                {
                    missing.Add(name);
                    continue;
                }
                extraFound++;
                ushort id = it.itemID;
                // Extras already in a pool keep their vanilla weight; only new ones get 0 here,
                // plus a user weight from Weights.DefaultFor if none is stored.
                if (!AllowedVanilla.ContainsKey(id))
                {
                    AllowedVanilla[id] = 0;
                    NameOfId[id] = it.gameObject.name;
                    IdOfName[it.gameObject.name] = id;
                    if (!Weights.User.ContainsKey(it.gameObject.name))
                    {
                        Weights.User[it.gameObject.name] = Weights.DefaultFor(it.gameObject.name);
                    }
                }
            }
            Obs.Raw("[ELTATEC-EXTRA] " + extraFound + " von " + ExtraItems.Length + " Zusatzitem(s) aufgenommen, Grundgewicht 0" +
                    (missing.Count > 0 ? "  NICHT GEFUNDEN: " + string.Join(", ", missing.ToArray()) : ""));
            Cats.FlushPendingDefaults();

            // Start-Zustand: NUR beim allerersten Item-Laden.
            if (!_startApplied)
            {
                _startApplied = true;
                try
                {
                    // Es gilt das zuletzt BENUTZTE Preset, sonst deine gespeicherten Einstellungen,
                    // den mitgelieferten Default nur bei einer frischen Installation.
                    List<string> presets = CatFile.PresetNames();
                    // A null setting becomes an empty string, which skips the preset search.
                    string wanted = (Plugin.LastPreset.Value ?? "").Trim();
                    string match = null;
                    if (wanted.Length > 0)
                    {
                        foreach (string p in presets)
                        {
                            // Names compare case-insensitively, so a stored "Hard" matches a
                            // preset listed as "hard", and that listed spelling is what gets
                            // loaded.
                            if (string.Equals(p, wanted, StringComparison.OrdinalIgnoreCase)) { match = p; break; }
                        }
                    }
                    if (match != null)
                    {
                        Obs.Raw("[ELTATEC-START] zuletzt benutztes Preset '" + match + "' geladen");
                        CatFile.LoadPreset(match);
                    }
                    else if (CatFile.LoadedFromFile)
                    {
                        Obs.Raw("[ELTATEC-START] kein Preset gewaehlt -> eigene gespeicherte Einstellungen aus categories.txt behalten (nicht ueberschrieben)");
                    }
                    else
                    {
                        Obs.Raw("[ELTATEC-START] frische Installation -> mitgelieferter Default");
                        CatFile.ApplyDefault();
                    }
                }
                catch (Exception ex) { Plugin.Log.LogError("[ELTATEC] start state: " + ex); }
            }

            // Name to vanilla weight for each visible item; keys are case-insensitive, so names
            // that differ only in case collapse into one entry.
            Dictionary<string, int> visibleRaw = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<ushort, int> kv in AllowedVanilla)
            {
                visibleRaw[NameOfId[kv.Key]] = kv.Value;
            }
            // Gewichte-Datei neu schreiben, wenn sie nicht geladen wurde oder ein sichtbares Item darin fehlt.
            bool fileChanged = false;
            // One visible name missing from the user weights is enough to rewrite the template.
            foreach (string name in visibleRaw.Keys)
            {
                if (!Weights.User.ContainsKey(name)) { fileChanged = true; break; }
            }
            if (!Weights.Loaded || fileChanged)
            {
                Weights.WriteTemplate(visibleRaw);
            }

            UiNames.Clear();
            foreach (KeyValuePair<ushort, int> kv in AllowedVanilla)
            {
                string name = NameOfId[kv.Key];
                if (!Weights.IsBlocked(name)) { UiNames.Add(name); }
            }
            UiNames.Sort(StringComparer.OrdinalIgnoreCase);
            // Runs after the start state and the template, so Candidates reflect the preset or
            // settings just applied.
            Reapply();

            Obs.Raw("[ELTATEC-BASE] " + AllowedVanilla.Count + " Item(s) stehen in Vanilla-Pools, davon " + Candidates.Count + " nach deinen Gewichten erlaubt" + (Ready ? "." : " - ZU WENIG, der Randomizer bleibt aus und Vanilla laeuft weiter."));

            // Diagnose: Items, die Vanilla im Solo sperrt, und Items, die an Custom-Run-Einstellungen haengen.
            try
            {
                // Diagnostics only: lists the items that LootData flags for solo bans or
                // custom-run settings; an error is logged by message and does not stop Harvest.
                List<string> solo = new List<string>();
                List<string> runset = new List<string>();
                foreach (KeyValuePair<ushort, int> kv in AllowedVanilla)
                {
                    Item it;
                    if (!ItemDatabase.TryGetItem(kv.Key, out it) || it == null) { continue; }
                    LootData ld = it.GetComponent<LootData>();
                    if (ld == null) { continue; }
                    if (ld.banInSolo) { solo.Add(NameOfId[kv.Key]); }
                    if (ld.excludeBasedOnCustomRunSetting) { runset.Add(NameOfId[kv.Key]); }
                }
                solo.Sort(StringComparer.OrdinalIgnoreCase);
                runset.Sort(StringComparer.OrdinalIgnoreCase);
                Obs.Raw("[ELTATEC-SOLO] banInSolo = " + solo.Count + " Item(s)" + (solo.Count > 0 ? ": " + string.Join(", ", solo.ToArray()) : "") + "  - diese sperrt VANILLA im Solo, nicht wir.");
                Obs.Raw("[ELTATEC-SOLO] an Custom-Run-Einstellungen gebunden = " + runset.Count + " Item(s)" + (runset.Count > 0 ? ": " + string.Join(", ", runset.ToArray()) : "") + ".");
            }
            catch (Exception e) { Plugin.Log.LogError("[ELTATEC] solo overview: " + e.Message); }
        }

        // effektive Gewichte aus der *aktuellen* Konfiguration, ohne Neuaufbau
        internal static void Reapply()
        {
            // Both collections are cleared first so ids whose weight dropped to 0 fall out; an
            // item counts only with a weight above 0.
            Candidates.Clear();
            Weight.Clear();
            foreach (KeyValuePair<ushort, int> kv in AllowedVanilla)
            {
                string name = NameOfId[kv.Key];
                int w = Weights.Of(name, 1);
                if (w > 0)
                {
                    Candidates.Add(kv.Key);
                    Weight[kv.Key] = w;
                }
            }
            Ready = Candidates.Count > 0;
        }

        // Kandidaten einer Kategorie = aus dem Pool sichtbar UND in der Kategorie mit Gewicht ueber null.
        internal static List<ushort> CandidatesFor(string cat)
        {
            // Checks the category weight rather than the global one and builds a new list on each
            // call; a category with no positive weights yields an empty list.
            List<ushort> list = new List<ushort>();
            foreach (KeyValuePair<ushort, int> kv in AllowedVanilla)
            {
                if (Cats.Of(cat, NameOfId[kv.Key]) <= 0) { continue; }
                list.Add(kv.Key);
            }
            return list;
        }

        // bis zu n Stueck ohne Wiederholung, gezogen aus der uebergebenen Liste
        internal static List<ushort> PickDistinct(int n, List<ushort> from)
        {
            // Works on a copy so the caller's list is untouched; each pick is removed, so n=3 from
            // two ids returns both in random order, and n<=0 returns an empty list.
            List<ushort> pool = new List<ushort>(from);
            List<ushort> picks = new List<ushort>();
            for (int i = 0; i < n && pool.Count > 0; i++)
            {
                int k = Rng.Next(pool.Count);
                picks.Add(pool[k]);
                pool.RemoveAt(k);
            }
            return picks;
        }

        // EIN gewichteter Wurf; ungueltige Prefabs werden verworfen und neu gewuerfelt (bis zu 8 Versuche)
        internal static GameObject RollOne(string cat)
        {
            List<ushort> list = CandidatesFor(cat);
            if (list.Count == 0) { return null; }
            int sum = 0;
            // Total category weight over the candidates, e.g. weights 3, 1 and 2 give 6.
            for (int i = 0; i < list.Count; i++) { sum += Cats.Of(cat, NameOfId[list[i]]); }
            if (sum <= 0) { return null; }

            int tries = 8;
            for (int t = 0; t < tries; t++)
            {
                // Roll is in [0,sum); with weights 3, 1, 2, rolls 0-2 pick the first, 3 the
                // second, 4-5 the third, because the first running total above the roll wins.
                int roll = Rng.Next(sum);
                int acc = 0;
                ushort victim = 0;
                bool have = false;
                for (int i = 0; i < list.Count; i++)
                {
                    acc += Cats.Of(cat, NameOfId[list[i]]);
                    if (roll < acc) { victim = list[i]; have = true; break; }
                }
                Item it;
                // A missing item or one that is not valid to spawn uses up one of the 8 tries; if
                // all fail, null is returned.
                if (!have || !ItemDatabase.TryGetItem(victim, out it) || it == null) { continue; }
                // An exception from IsValidToSpawn counts as invalid instead of escaping the roll.
                try { if (!it.IsValidToSpawn()) { continue; } }
                catch { continue; }
                return it.gameObject;
            }
            return null;
        }
    }

    // erzwingt die Fackelkiste am Ende, solange die Kategorie nicht Vanilla ist
    [HarmonyPatch(typeof(Peak.EndgameFlareSpawner), "TrySpawnItems")]
    internal static class Patch_FlareBoxAscent
    {
        /// <summary>
        /// Set by Prefix and cleared by Postfix around TrySpawnItems; Patch_ShouldSpawnFlare reads
        /// it, so the override holds only inside that call.
        /// </summary>
        internal static bool Forcing;

        static void Prefix(Peak.EndgameFlareSpawner __instance)
        {
            // Reset first so an earlier call cannot leave it set.
            Forcing = false;
            try
            {
                if (!Plugin.Active || !Plugin.RandomizePools.Value) { return; }
                if (__instance == null) { return; }
                // Kategorie ist Vanilla: nichts erzwingen
                if (Cats.IsVanilla("Flare Box")) { return; }
                Forcing = true;
            }
            catch { Forcing = false; }
        }

        static void Postfix()
        {
            // Cleared unconditionally, even when Prefix returned early.
            Forcing = false;
        }
    }

    // Ascents.shouldSpawnFlare: get_ das der Spawner an seinen Aufruf zieht
    [HarmonyPatch(typeof(Ascents), "get_shouldSpawnFlare")]
    internal static class Patch_ShouldSpawnFlare
    {
        /// <summary>
        /// Returning false skips the original getter and makes it yield true; while Forcing is
        /// false the original getter runs.
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            if (!Patch_FlareBoxAscent.Forcing) { return true; }
            __result = true;
            return false;
        }
    }

    // Nach dem Lagerfeuer-Spawn: Spawner am Lagerfeuer, die noch nichts gespawnt haben, einen Frame
    // spaeter nachholen (nur Master)
    [HarmonyPatch(typeof(MapHandler), "SpawnCampfireItems")]
    internal static class Patch_CampfireSkipped
    {
        /// <summary>
        /// Priority 800 puts this prefix ahead of lower-priority prefixes; failures are swallowed,
        /// so the vanilla spawn always proceeds.
        /// </summary>
        [HarmonyPriority(800)]
        static void Prefix(GameObject campfireRoot)
        {
            // Lagerfeuer vormerken
            try { Cats.NoteAtCampfire(campfireRoot); } catch { }
        }
        static void Postfix(GameObject campfireRoot)
        {
            try
            {
                // _tried is null when the reflection lookup failed; without it the tried state
                // can't be read, so no catch-up is attempted.
                if (!Plugin.Active || campfireRoot == null || _tried == null) { return; }
                if (!PhotonNetwork.IsMasterClient) { return; }
                if (Plugin.Instance == null) { return; }
                // The catch-up runs one frame later in a coroutine on the plugin instance.
                Plugin.Instance.StartCoroutine(Deferred(campfireRoot));
            }
            catch (Exception e) { Plugin.Log.LogError("[ELTATEC] campfire skipped: " + e); }
        }

        private static IEnumerator Deferred(GameObject campfireRoot)
        {
            yield return null;
            try { DoSpawn(campfireRoot); }
            catch (Exception e) { Plugin.Log.LogError("[ELTATEC] campfire deferred: " + e); }
        }

        static void DoSpawn(GameObject campfireRoot)
        {
            try
            {
                // The checks are repeated because a frame has passed and master status may have
                // changed.
                if (campfireRoot == null || _tried == null) { return; }
                if (!PhotonNetwork.IsMasterClient) { return; }
                ISpawner[] spawners = campfireRoot.GetComponentsInChildren<ISpawner>();
                if (spawners == null) { return; }
                // Lagerfeuer erneut vormerken, bevor gewuerfelt wird
                Cats.NoteAtCampfire(campfireRoot);
                int ran = 0;
                for (int i = 0; i < spawners.Length; i++)
                {
                    ISpawner sp = spawners[i];
                    if (sp == null) { continue; }
                    Spawner vanilla = sp as Spawner;
                    SingleItemSpawner single = sp as SingleItemSpawner;
                    // Only these two concrete spawner types are handled; Luggage is a Spawner but
                    // is skipped.
                    if (vanilla == null && single == null) { continue; }
                    if (vanilla is Luggage) { continue; }

                    if (vanilla != null)
                    {
                        bool tried;
                        // Reads the private _hasTriedToSpawn flag; if the read fails, that spawner
                        // is skipped rather than spawned a second time.
                        try { tried = (bool)_tried.GetValue(vanilla); }
                        catch { continue; }
                        if (tried) { continue; } // hat schon gespawnt
                    }
                    else if (Patch_SingleItem.Ran.Contains(single.GetInstanceID())) { continue; }

                    string cat = vanilla != null ? Patch_AmountBase.CatOfSpawner(vanilla) : Patch_SingleItem.CatOf(single);
                    // Campfire Food auslassen
                    if (string.Equals(cat, "Campfire Food", StringComparison.OrdinalIgnoreCase)) { continue; }
                    // Each remaining spawner goes through its normal TrySpawnItems, so the patches
                    // on that method apply as in a regular spawn.
                    sp.TrySpawnItems();
                    ran++;
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[ELTATEC] campfire skipped: " + e); }
        }

        /// <summary>
        /// Looked up once; null if the field does not exist, which turns the whole catch-up off.
        /// </summary>
        private static readonly FieldInfo _tried = AccessTools.Field(typeof(Spawner), "_hasTriedToSpawn");
    }

    // Nach PopulateLootData: Vanilla-Pools einlesen und je Kategorie neu belegen.
    [HarmonyPatch(typeof(LootData), "PopulateLootData")]
    internal static class Patch_PopulateLootData
    {
        static void Postfix()
        {
            try
            {
                Dictionary<SpawnPool, Dictionary<ushort, int>> table = LootData.AllSpawnWeightData;
                if (table == null) { return; }

                // Harvest runs on every load even when randomizing is off, so the maps, the
                // weights file and the UI list stay current.
                Core.Harvest(table); // schriftliche Gewichte bei jedem Laden neu einlesen

                // nichts anfassen: Vanilla laeuft dann selber weiter
                if (!Plugin.Enabled.Value || !Plugin.RandomizePools.Value || !Core.Ready) { return; }

                // Keys are copied because pool entries are reassigned inside the loop, and
                // changing a dictionary while enumerating it throws.
                List<SpawnPool> keys = new List<SpawnPool>(table.Keys);
                int replaced = 0;
                foreach (SpawnPool pool in keys)
                {
                    Dictionary<ushort, int> vanilla = table[pool];
                    if (vanilla.Count == 0) { continue; }
                    // Pool -> Kategorie
                    string cat = Cats.OfPool(pool);
                    List<ushort> erlaubt = Core.CandidatesFor(cat);
                    if (erlaubt.Count == 0) { continue; }
                    Dictionary<ushort, int> list = new Dictionary<ushort, int>();
                    for (int ei = 0; ei < erlaubt.Count; ei++)
                    {
                        // Weights come from the category, not from the global Weight map, so an
                        // item with weight 4 in a category gets 4 in every pool mapped to it.
                        int w = Cats.Of(cat, Core.NameOfId[erlaubt[ei]]);
                        if (w > 0) { list[erlaubt[ei]] = w; }
                    }
                    // Pools that stay vanilla keep their original dictionary.
                    if (Cats.IsVanilla(cat) || list.Count == 0) { continue; } // bleibt Vanilla

                    // The replacement holds only category weights, so spawners using this pool
                    // draw from it instead of the vanilla list.
                    table[pool] = list;
                    replaced++;
                    if (cat == "Other") { Cats.NoteOther(pool + " (pool)"); }
                    Obs.Say("[ELTATEC-POOL] " + pool + " (" + cat + "): " + vanilla.Count + " -> " + list.Count
                        + " possible kinds, drawn fresh per spawner");
                }
                Obs.Raw("[ELTATEC-POOL] " + replaced + " Pool(s) neu belegt.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[ELTATEC] PopulateLootData: " + e);
            }
        }
    }

    // Ranken/Wurzeln: eine Sorte fuer die ganze Ranke, mit EINEM Wurf aus der erlaubten Kategorie.
    [HarmonyPatch(typeof(SpawnList), "GetSpawns")]
    internal static class Patch_GetSpawns
    {
        static void Postfix(List<GameObject> __result)
        {
            try
            {
                if (__result == null || __result.Count == 0) { return; }
                if (!Plugin.Active || !Plugin.RandomizeVines.Value || !Core.Ready) { return; }
                // A null Ctx.Cat falls back to "Global".
                string cat = Ctx.Cat ?? "Global";
                if (Cats.IsVanilla(Cats.Migrate(cat))) { return; }
                GameObject one = Core.RollOne(cat);
                if (one == null) { return; }
                // Every slot gets the same prefab, so a vine of 5 spawns shows 5 of one kind; when
                // RollOne returns null, the vanilla list is kept.
                for (int i = 0; i < __result.Count; i++) { __result[i] = one; }
                Obs.Say("[ELTATEC-VINE] " + cat + ": " + __result.Count + "x " + Plugin.NameOf(one) + "  (eine Sorte fuer die ganze Ranke, wie Vanilla)");
            }
            catch (Exception e) { Plugin.Log.LogError("[ELTATEC] GetSpawns: " + e); }
        }
    }

    // Spawn-Chance eines Spawners mit dem Faktor seiner Kategorie skalieren und danach zuruecksetzen.
    [HarmonyPatch(typeof(Spawner), "TrySpawnItems")]
    internal static class Patch_SpawnChance
    {
        /// <summary>
        /// __state carries the original chance to Postfix; -1 marks that nothing was saved, as with
        /// a null instance.
        /// </summary>
        static void Prefix(Spawner __instance, out float __state)
        {
            __state = -1f;
            try
            {
                if (__instance == null) { return; }
                __state = __instance.baseSpawnChance;
                if (!Plugin.Active) { return; }
                string cat = Patch_AmountBase.CatOfSpawner(__instance);
                if (Cats.IsVanilla(cat)) { return; }
                float spots = Cats.SpotsOf(cat);
                // A factor of exactly 1 leaves the chance untouched.
                if (spots == 1f) { return; }
                // Scaled and clamped to [0,1]: 0.4 with factor 1.5 becomes 0.6, and with factor 3
                // it becomes 1.
                __instance.baseSpawnChance = Mathf.Clamp01(__state * spots);
            }
            catch { }
        }

        static void Postfix(Spawner __instance, float __state)
        {
            try
            {
                if (__instance == null || __state < 0f) { return; }
                // Restores the saved chance so scaling does not compound over later calls; when
                // Prefix did not scale, the same value is written back.
                __instance.baseSpawnChance = __state;
            }
            catch { }
        }
    }

}
