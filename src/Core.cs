using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace SeldaVel;

/// <summary>
/// Item tables shared by the patches. Harvest clears and rebuilds them each time the game builds
/// its loot tables, and Reapply rebuilds only Candidates and Weight.
/// </summary>
internal static class Core
{
    // ---- allowed = every id that Vanilla could give ---------------------------
    internal static readonly Dictionary<ushort, int> AllowedVanilla = new();
    internal static readonly Dictionary<ushort, string> NameOfId = new();
    internal static readonly Dictionary<string, ushort> IdOfName = new(StringComparer.Ordinal);
    // every row found, sorted by name, unless blocked - this is what the list shows
    internal static readonly List<string> UiNames = new();
    internal static readonly List<ushort> Candidates = new();
    // the integer weight of each candidate, by id
    internal static readonly Dictionary<ushort, int> Weight = new();
    internal static bool Ready;
    private static bool _startApplied;
    private static readonly System.Random Rng = new();
    // The True Final Ascent oxygen tank (by its item name). It is only allowed while that mod's
    // apocalypse switch is on.
    internal const string TFA_TANK = "com.SampleModder.peak.truefinalascent:FA_OxygenTank";

    // items outside the vanilla spawn pools, offered explicitly so they can be randomised at all.
    internal static readonly string[] ExtraItems =
    {
        "Amulet_Clone", "Amulet_Healing", "Amulet_InfiniteStamina",
        "Amulet_SuperJump", "AncientIdol", "Napberry", "Stone",
        "BingBong", "ScoutCookies_Vanilla", "WarpFungus", "Warpsketball",
        "Parachute", "CactusBall", "EarlyWorm", "Warp Compass", "AloeVera",
        "Backpack", "Basketball", "Beehive", "Binoculars", "Frisbee", "Frog",
        "FrogLegs", "Glizzy_CattailVariant", "Item_Coconut_half", "Item_Honeycomb",
        "MagicBean", "Egg", "EggRaven", "NestEgg_Raven", "NestEggRaven", "EggTurkey", "Snowball",
        "Strange Gem", "Torch",
        "Berrynana Peel Blue Variant", "Berrynana Peel Brown Variant", "Berrynana Peel Pink Variant",
        "Shroomberry_Blue", "Shroomberry_Green", "Shroomberry_Purple", "Shroomberry_Red",
        "Shroomberry_Yellow", "FireWood", "Clusterberry_UNUSED", "HealingPuffShroom",
        "Mushroom Glow", "Shell Big",
        TFA_TANK,
    };

    // reflection lookup of the TFA apocalypse switch, cached, no hard reference to the mod
    private static PropertyInfo _tfaActiveProp;
    private static bool _tfaLookedUp;

    internal static bool TfaTankAllowed()
    {
        try
        {
            if (!_tfaLookedUp)
            {
                // This is set before the scan, so a missing mod or a failed lookup is not searched
                // for again. The room property fallback is used from then on.
                _tfaLookedUp = true;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = null;
                    // Each assembly is checked inside its own try, so one assembly that throws
                    // does not stop the scan of the rest.
                    try { if (asm.GetName().Name == "TrueFinalAscent") t = asm.GetType("TrueFinalAscent.FinalAscentApocalypse"); } catch { }
                    if (t == null) continue;
                    _tfaActiveProp = t.GetProperty("Active",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    // A property that is not a bool is dropped, because the cast below would
                    // throw. Dropping it sends the check to the room property.
                    if (_tfaActiveProp == null || _tfaActiveProp.PropertyType != typeof(bool)) _tfaActiveProp = null;
                    break;
                }
            }
            if (_tfaActiveProp != null) return (bool)_tfaActiveProp.GetValue(null, null);
            // fallback: the apocalypse sets the room property "APO": true
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("APO", out var a) && a is bool) return (bool)a;
        }
        catch { }
        // Any exception, or neither source answering, counts as switched off, so the tank stays
        // gated.
        return false;
    }

    /// <summary>
    /// True only for the TFA tank while its switch is off. An id with no known name is never gated.
    /// </summary>
    internal static bool Gated(ushort id)
    {
        if (!NameOfId.TryGetValue(id, out var n)) return false;
        if (!string.Equals(n, TFA_TANK, StringComparison.OrdinalIgnoreCase)) return false;
        return !TfaTankAllowed();
    }

    internal static void Harvest(Dictionary<SpawnPool, Dictionary<ushort, int>> vanillaTable)
    {
        AllowedVanilla.Clear();
        NameOfId.Clear();
        IdOfName.Clear();

        // the cached per-item visuals are reset with every harvest
        Plugin._icons.Clear();
        Plugin._iconTint.Clear();
        Plugin._poison.Clear();

        // The first pool that lists an id decides its base weight. The same id in later pools does
        // not change it.
        foreach (var pool in vanillaTable)
            foreach (var row in pool.Value)
                if (!AllowedVanilla.ContainsKey(row.Key))
                {
                    AllowedVanilla[row.Key] = row.Value;
                    // An id the database cannot resolve gets a placeholder name, e.g. 42 becomes
                    // "id42".
                    NameOfId[row.Key] = ItemDatabase.TryGetItem(row.Key, out var it) && it != null
                        ? it.gameObject.name : "id" + row.Key;
                    IdOfName[NameOfId[row.Key]] = row.Key;
                }

        int extraFound = 0;
        var extraMissing = new List<string>();
        foreach (var name in ExtraItems)
        {
            if (!ItemDatabase.TryGetItem(name, out var it) || it == null)
            {
                extraMissing.Add(name);
                continue;
            }
            extraFound++;
            ushort id = it.itemID;
            // An extra item already found in a vanilla pool keeps its pool weight, and its user
            // weight is not seeded.
            if (!AllowedVanilla.ContainsKey(id))
            {
                // not in any vanilla pool: base weight 0, the user weight starts at its default
                AllowedVanilla[id] = 0;
                NameOfId[id] = it.gameObject.name;
                IdOfName[it.gameObject.name] = id;
                // The default is written only when there is no saved value, so a user's number
                // survives every harvest.
                if (!Weights.User.ContainsKey(it.gameObject.name))
                    Weights.User[it.gameObject.name] = Weights.DefaultFor(it.gameObject.name);
            }
        }
        Obs.Raw($"[KLP-EXTRA] {extraFound} von {ExtraItems.Length} Zusatzitem(s) aufgenommen, Grundgewicht 0"
            + (extraMissing.Count > 0 ? "  NICHT GEFUNDEN: " + string.Join(", ", extraMissing) : ""));

        // log the True Final Ascent tank state once per round, since it has its own apocalypse switch
        try
        {
            if (IdOfName.TryGetValue(TFA_TANK, out _))
            {
                bool tfaOn = TfaTankAllowed();
                Obs.Raw($"[KLP-TFA] Oxygen Tank (True Final Ascent) steht in der Datenbank - Apokalypse-Schalter {(tfaOn ? "AN -> der Tank darf ziehen" : "AUS -> der Tank bleibt draussen, der Presetwert wartet")}{( _tfaActiveProp != null ? " (gelesen aus TFA)" : " (gelesen aus Raumeigenschaft APO)")}");
            }
        }
        catch { }

        // apply pending category defaults now that the items are known
        Cats.FlushPendingDefaults();

        // first the last used preset, then the saved file, then the bundled default
        if (!_startApplied)
        {
            // This is set before the attempt, so a start state that throws is not retried on later
            // harvests.
            _startApplied = true;
            try
            {
                var known = CatFile.PresetNames();
                // A null setting counts as empty. The match ignores case, but the preset is loaded
                // under its stored spelling.
                string want = (Plugin.LastPreset.Value ?? "").Trim();
                string preset = null;
                if (want.Length > 0)
                    foreach (var n in known)
                        if (string.Equals(n, want, StringComparison.OrdinalIgnoreCase)) { preset = n; break; }

                if (preset != null)
                {
                    Obs.Raw($"[KLP-START] zuletzt benutztes Preset '{preset}' geladen");
                    CatFile.LoadPreset(preset);
                }
                // A weights file that was read counts as the user's own settings too, so its
                // numbers are not reset to the default.
                else if (CatFile.LoadedFromFile || Weights.Loaded)
                {
                    Obs.Raw("[KLP-START] kein Preset gewaehlt -> eigene gespeicherte Einstellungen aus categories.txt/items.txt behalten (nicht ueberschrieben)");
                }
                else
                {
                    Obs.Raw("[KLP-START] frische Installation -> mitgelieferter Default");
                    CatFile.ApplyDefault();
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[KLP] start state: " + e); }
        }

        // the template file is the user's editable copy: one number per item. It is only
        // rewritten when the weights were not loaded or a new item name appears.
        var liveNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The keys ignore case, so two names that differ only in case leave one entry, holding the
        // later value.
        foreach (var r in AllowedVanilla) liveNames[NameOfId[r.Key]] = r.Value;
        bool newName = false;
        foreach (string k in liveNames.Keys) if (!Weights.User.ContainsKey(k)) { newName = true; break; }
        if (!Weights.Loaded || newName) Weights.WriteTemplate(liveNames);
        UiNames.Clear();
        // Blocked names are only hidden from the list. They stay in AllowedVanilla and still reach
        // Reapply.
        foreach (var r in AllowedVanilla) { string un = NameOfId[r.Key]; if (!Weights.IsBlocked(un)) UiNames.Add(un); }
        UiNames.Sort(StringComparer.OrdinalIgnoreCase);

        // This runs after the start preset and the template, so Candidates reflect the weights
        // just loaded.
        Reapply();
        Obs.Raw($"[KLP-BASE] {AllowedVanilla.Count} Item(s) stehen in Vanilla-Pools, davon {Candidates.Count} nach deinen Gewichten erlaubt" + (Ready ? "." : " - ZU WENIG, der Randomizer bleibt aus und Vanilla laeuft weiter."));

        // read the game's own solo-filter flag from every item: `banInSolo` is vanilla
        // behaviour and keeps a banned item out of solo games.
        try
        {
            var soloBanned = new List<string>();
            var soloBoundToRunSetting = new List<string>();
            // Log only. Nothing here changes a table or a weight.
            foreach (var r in AllowedVanilla)
            {
                if (!ItemDatabase.TryGetItem(r.Key, out var it) || it == null) continue;
                var ld = it.GetComponent<LootData>();
                if (ld == null) continue;
                if (ld.banInSolo) soloBanned.Add(NameOfId[r.Key]);
                if (ld.excludeBasedOnCustomRunSetting) soloBoundToRunSetting.Add(NameOfId[r.Key]);
            }
            soloBanned.Sort(StringComparer.OrdinalIgnoreCase);
            soloBoundToRunSetting.Sort(StringComparer.OrdinalIgnoreCase);
            Obs.Raw($"[KLP-SOLO] banInSolo = {soloBanned.Count} Item(s)" + (soloBanned.Count > 0 ? ": " + string.Join(", ", soloBanned) : "") + "  - diese sperrt VANILLA im Solo, nicht wir.");
            Obs.Raw($"[KLP-SOLO] an Custom-Run-Einstellungen gebunden = {soloBoundToRunSetting.Count} Item(s)" + (soloBoundToRunSetting.Count > 0 ? ": " + string.Join(", ", soloBoundToRunSetting) : "") + ".");
        }
        catch (Exception e) { Plugin.Log.LogError("[KLP] solo overview: " + e.Message); }
    }

    /// <summary>
    /// Rebuilds the global candidate list from the current weights. An item with no weight entry
    /// counts as 1, and weight 0 or below drops it. Ready is false when nothing is left.
    /// </summary>
    internal static void Reapply()
    {
        Candidates.Clear();
        Weight.Clear();
        // the allow table lists everything; the TFA oxygen tank is left out while its own
        // apocalypse switch is off.
        foreach (var r in AllowedVanilla)
        {
            if (Gated(r.Key)) continue;
            int w = Weights.Of(NameOfId[r.Key], 1);
            if (w <= 0) continue;
            Candidates.Add(r.Key);
            Weight[r.Key] = w;
        }
        Ready = Candidates.Count > 0;
    }

    // ---------------- per category (the table of the selected category) ---------

    // the live candidate kinds of one category, those with a category weight above 0
    internal static List<ushort> CandidatesFor(string cat)
    {
        var list = new List<ushort>();
        foreach (var r in AllowedVanilla)
        {
            if (Gated(r.Key)) continue;
            // Gated items and items whose category weight is 0 or below never enter a category's
            // draw.
            if (Cats.Of(cat, NameOfId[r.Key]) <= 0) continue;
            list.Add(r.Key);
        }
        return list;
    }

    // n distinct kinds from `from`, one each. Only returns fewer than n when `from` is smaller than n.
    internal static List<ushort> PickDistinct(int n, List<ushort> from)
    {
        // This copy is what gets consumed, so the caller's list is left unchanged. n of 0 or below
        // returns an empty list.
        var pool = new List<ushort>(from);
        var picked = new List<ushort>();
        for (int i = 0; i < n && pool.Count > 0; i++)
        {
            int k = Rng.Next(pool.Count);
            picked.Add(pool[k]);
            pool.RemoveAt(k);
        }
        return picked;
    }

    /// <summary>
    /// Returns null when the category has no candidate, the weights sum to 0, or all 8 tries fail.
    /// Callers then keep the game's pick.
    /// </summary>
    internal static GameObject RollOne(string cat)
    {
        var from = CandidatesFor(cat);
        if (from.Count == 0) return null;
        int sum = 0;
        for (int i = 0; i < from.Count; i++) sum += Cats.Of(cat, NameOfId[from[i]]);
        if (sum <= 0) return null;

        // a weighted roll over the category's weights, up to 8 tries
        for (int tries = 0; tries < 8; tries++)
        {
            // Example: weights 3 and 1 give sum 4. Rolls 0 to 2 pick the first item, and roll 3
            // picks the second.
            int roll = Rng.Next(sum);
            int acc = 0;
            ushort id = 0;
            bool got = false;
            for (int i = 0; i < from.Count; i++)
            {
                acc += Cats.Of(cat, NameOfId[from[i]]);
                if (roll < acc) { id = from[i]; got = true; break; }
            }
            if (!got) continue;

            // An unresolvable or unspawnable prefab uses up one try and rolls again. The same item
            // can come up more than once.
            if (!ItemDatabase.TryGetItem(id, out var prefab) || prefab == null)
                continue;
            // an item that cannot spawn is skipped
            try { if (!prefab.IsValidToSpawn()) continue; } catch { continue; }
            return prefab.gameObject;
        }
        return null;
    }
}
