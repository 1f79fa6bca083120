/*
 * Loads per-item spawn weights from a text file in the config folder and answers the effective
 * weight for each roll. Load parses "Name = number" lines into User. WriteTemplate then
 * regenerates the file from the pool it is given, keeping User values, filling the rest with
 * DefaultFor, and writing those back into User. WriteTemplate needs the path that only Load sets,
 * so Load must run first. Of checks the hard block list first, then User, then the caller's
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SeldaVel
{
    // User-facing weights. Weights only -- never drops, never a second
    // random pick.
    internal static class Weights
    {
        /// <summary>
        /// Joined with the config folder in Load, which gives the one path both Load and
        /// WriteTemplate use.
        /// </summary>
        const string FILE = "SeldaVel_items.txt";

        // "Shown" is the DISPLAY alias only. Keys of User stay the raw
        // internal names.
        static readonly Dictionary<string, string> Shown =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        { { "ClimbingSpike", "Piton" }, { "FireWood", "Stick" }, { "Clusterberry_UNUSED", "Clusterberry Green" }, { "HealingPuffShroom", "Remedy Fungus" }, { "Mushroom Glow", "Weird Shroom" }, { "Shell Big", "Conch" }, { "Frisbee", "Flying Disc" }, { "Item_Coconut_half", "Coconut Half" }, { "Item_Honeycomb", "Honeycomb" }, { "ScoutCookies_Vanilla", "Scout Cookies" }, { "Glizzy_CattailVariant", "Glizzy Cattail" }, { "EggRaven", "Raven Egg" }, { "NestEgg_Raven", "Nest Egg Raven" }, { "NestEggRaven", "Nest Egg Raven" } };

        internal static string Display(string itemName)
        {
            // Lookup ignores case, so "firewood" also shows as "Stick"; a null or unlisted name
            // comes back unchanged.
            return (itemName != null && Shown.TryGetValue(itemName, out var alias)) ? alias : itemName;
        }

        // Hard-blocked, not a weight ceiling. These items never enter any
        // pool, at any weight, whatever the user sets in the file.
        internal static readonly HashSet<string> Blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "ScoutsHonor", "Pirate Compass", "Compass", "Dynamite", "Parasol Roots Variant" };
        /// <summary>
        /// Prefix matches catch variants of a name that the exact set would miss, e.g. any name
        /// starting with "Guidebook".
        /// </summary>
        internal static readonly string[] BlockedPrefix = { "Guidebook", "PirateCompass" };
        internal static bool IsBlocked(string name)
        {
            if (name == null) return false;
            if (Blocked.Contains(name)) return true;
            // The prefix test also ignores case, like the Blocked set.
            for (int i = 0; i < BlockedPrefix.Length; i++)
                if (name.StartsWith(BlockedPrefix[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Default: everything on weight 1 -- equal chance -- except the extra
        // items, which stay off until the user turns them on.
        internal const int DEFAULT_WEIGHT = 1;
        /// <summary>
        /// Upper end of the weight scale; a parsed value above it is read as an old 0-100 value and
        /// rescaled.
        /// </summary>
        const int MAX = 20;

        /// <summary>
        /// Set only by Load, even when the file does not exist, so WriteTemplate can still create
        /// it.
        /// </summary>
        static string _path;
        /// <summary>
        /// True after a successful parse or write, even if no weights were read; false when the
        /// file is missing or loading failed.
        /// </summary>
        internal static bool Loaded;

        internal static int DefaultFor(string itemName)
        {
            // Linear, case-insensitive scan, so an extra item starts at 0 and stays out of the
            // pool until the user raises it.
            foreach (var extra in Core.ExtraItems)
                if (string.Equals(extra, itemName, StringComparison.OrdinalIgnoreCase))
                    return 0;
            return DEFAULT_WEIGHT;
        }

        // The user's own file, in the in-game numbering (0-20).
        internal static readonly Dictionary<string, int> User =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal static void Load()
        {
            try
            {
                _path = Path.Combine(BepInEx.Paths.ConfigPath, FILE);
                // Cleared first so a reload drops entries removed from the file, and a missing
                // file leaves User empty.
                User.Clear();
                int scaled = 0;

                if (!File.Exists(_path)) { Loaded = false; return; }

                foreach (var raw in File.ReadAllLines(_path))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // The last '=' splits the line, so a name containing '=' stays whole; eq <= 0
                    // skips lines with no '=' or a leading one. "Shell Big = 5" gives name "Shell
                    // Big" and value "5".
                    int eq = line.LastIndexOf('=');
                    if (eq <= 0) continue;
                    var name = line.Substring(0, eq).Trim();
                    var val  = line.Substring(eq + 1).Trim();
                    if (name.Length == 0) continue;

                    int v;
                    // A value that is not a plain integer, such as "5.5" or "high", skips the line
                    // without a message.
                    if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    {
                        // Old file used the 0-100 scale. Keep it usable.
                        if (v > MAX) { v = Cats.ScaleVanilla(v); scaled++; }
                        else if (v < 0) v = 0;
                        // A name that appears twice keeps the value from its last line.
                        User[name] = v;
                    }
                }

                Loaded = true;
                Plugin.Log.LogInfo("[KLP] " + User.Count + " weight(s) loaded from " + FILE + "."
                    + (scaled > 0 ? "  " + scaled + " value(s) mapped onto the 1-" + MAX + " scale." : ""));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[KLP] loading weights: " + e.Message);
                Loaded = false;
            }
        }

        // "Vanilla" on the 1-20 scale: Common=20, Uncommon=12, Rare=8,
        // Epic=5, Legendary=4, Mythic=2, RidiculouslyRare=1.
        internal static void WriteTemplate(Dictionary<string, int> vanilla)
        {
            try
            {
                // Without a path from Load, nothing is written.
                if (_path == null) return;

                var sb = new StringBuilder();
                sb.AppendLine("# ── SeldaVel Randomizer — weights ─────────────────────────────");
                sb.AppendLine("# One line per item:   Name = number");
                sb.AppendLine("#");
                sb.AppendLine("#   0  = never spawns");
                sb.AppendLine("#   1  = base unit (the 'normal' weight)");
                sb.AppendLine("#   2  = twice as likely as a 1");
                sb.AppendLine("#  " + MAX + "  = maximum");
                sb.AppendLine("#");
                sb.AppendLine("# ONLY the ratio matters. 1/2/3 is the same as 100/200/300.");
                sb.AppendLine("# With 1 everywhere, every item has the same chance.");
                sb.AppendLine("#");
                sb.AppendLine("# DEFAULT: everything on 1 - every item equally likely.");
                sb.AppendLine("# The game's rarity is not lost. The 'Vanilla' button in the menu (F6)");
                sb.AppendLine("# puts it back - mapped onto THIS scale, not the game's raw values:");
                sb.AppendLine("#   20 Common | 12 Uncommon | 8 Rare | 5 Epic");
                sb.AppendLine("#    4 Legendary | 2 Mythic | 1 RidiculouslyRare");
                sb.AppendLine("#   (in the game itself: 100 / 50 / 35 / 20 / 15 / 6 / 3)");
                sb.AppendLine("#");
                // Only the exact Blocked names are listed; the prefix rules are not shown in the
                // header.
                if (Blocked.Count > 0)
                {
                    sb.AppendLine("# Hard-blocked (listed for information only - no number brings these back):");
                    foreach (var b in Blocked)
                        sb.AppendLine("#   " + b);
                    sb.AppendLine("#");
                }
                sb.AppendLine("# Created " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ". New items are appended on later starts;");
                sb.AppendLine("# your own lines are never overwritten.");
                sb.AppendLine();

                // The whole file is rebuilt from the pool, keeping the user's
                // own values.
                var rows = new List<string>(vanilla.Keys);
                // Case-insensitive sort keeps the file order stable across starts.
                rows.Sort(StringComparer.OrdinalIgnoreCase);

                foreach (var name in rows)
                {
                    if (IsBlocked(name)) continue; // blocked -> omitted, not written
                    // A user value wins; otherwise the default applies. An unlisted ordinary item
                    // gets 1 and an extra item gets 0.
                    int w = User.ContainsKey(name) ? User[name] : DefaultFor(name);
                    sb.AppendLine(name + " = " + w.ToString(CultureInfo.InvariantCulture));
                    // Writing the value back keeps User in step with the file, so Of returns the
                    // same weight the file shows.
                    User[name] = w;
                }

                // The text is saved as UTF-8 with a byte-order mark, replacing the whole file.
                File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(true));
                Loaded = true;
                // The count covers every pool name, including blocked ones that were skipped.
                Plugin.Log.LogInfo("[KLP] " + rows.Count + " item(s) written to " + FILE + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[KLP] writing weights: " + e.Message);
            }
        }

        // Effective weight for a roll, in-game numbering (0-20).
        // `fallback` is what the game computed, already on 0-20.
        // A blocked item is 0 regardless.
        internal static int Of(string itemName, int fallback)
        {
            // The block check comes first, so a file line such as "Dynamite = 10" still yields 0.
            if (IsBlocked(itemName)) return 0;
            int v;
            // A listed item returns its file value even when that is 0; the game's fallback
            // applies only to unlisted names.
            if (User.TryGetValue(itemName, out v)) return v;
            return fallback;
        }
    }
}
