/*
 * Reads and writes the mod's category configuration as an INI-style text file in the BepInEx
 * config folder, and manages named preset files that use the same format. Load finds the main file
 * at startup, renaming a file with the older name if needed, and feeds it to ReadLines. ReadLines
 * parses sections into the shared Cats, Weights and Plugin settings, and Write serializes those
 * same structures back. The preset and default operations first clear the shared Cats collections
 * and reset vanilla user weights, then read, then call Core.Reapply. Presets travel through the
 * clipboard as a prefixed Base64 string of gzipped UTF-8 text whose first line is the preset name,
 * while CurrentName and CurrentIsDefault track the active profile for SaveTarget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using BepInEx;

namespace SeldaVel
{
    /// <summary>
    /// All state is static, so every caller shares one active profile, one main file path and one
    /// set of name-tracking flags.
    /// </summary>
    internal static class CatFile
    {
        /// <summary>
        /// Main categories file name; Load and Save both combine it with Paths.ConfigPath.
        /// </summary>
        private const string FILE = "SeldaVel_categories.txt";
        /// <summary>
        /// Earlier name of the main file; Load renames it to FILE only when FILE does not exist
        /// yet.
        /// </summary>
        private const string FILE_OLD = "SeldaVel_kategorien.txt";
        /// <summary>
        /// Set by Load, or lazily by Save when Load never ran, so both read and write the same
        /// file.
        /// </summary>
        private static string _path;
        /// <summary>
        /// Set true only when Load actually found and read the main file; nothing in this class
        /// sets it back to false.
        /// </summary>
        internal static bool LoadedFromFile;

        /// <summary>
        /// True after ApplyDefault, false after a preset save or load; while true, SaveTarget
        /// returns null, so a plain Save has no preset file to overwrite.
        /// </summary>
        internal static bool CurrentIsDefault;

        // ---- named presets ------------------------------------------------

        private const string PRESET_PREFIX = "SeldaVel_preset_";

        /// <summary>
        /// Empty means no named preset is active; SavePreset and LoadPreset set it, while
        /// ApplyDefault and deleting the active preset clear it.
        /// </summary>
        internal static string CurrentName = "";

        // A preset is just a file.  A friend can give you theirs - you drop
        // it into BepInEx/config/, done.

        internal static List<string> PresetNames()
        {
            // Scans for prefix*.txt files and strips the prefix, so "SeldaVel_preset_Caves.txt"
            // lists as "Caves"; a file named with nothing after the prefix is skipped.
            List<string> list = new List<string>();
            try
            {
                string[] files = Directory.GetFiles(Paths.ConfigPath,
                                                    PRESET_PREFIX + "*.txt");
                for (int i = 0; i < files.Length; i++)
                {
                    string name = Path.GetFileNameWithoutExtension(files[i]);
                    if (name.Length > PRESET_PREFIX.Length)
                    {
                        list.Add(name.Substring(PRESET_PREFIX.Length));
                    }
                }

                // Case-insensitive ordinal sort, matching the case-insensitive duplicate check in
                // ImportPreset.
                list.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // On an I/O error the list gathered so far is still returned, which may be empty.
                Plugin.Log.LogError("[ELTATEC] preset list: " + ex.Message);
            }
            return list;
        }

        /// <summary>
        /// ImportPreset requires this marker at the start of the clipboard text, and ExportPreset
        /// prepends it.
        /// </summary>
        private const string SHARE_PREFIX = "ELTATEC1:";

        // Restore the shipped defaults.  Blocked items stay blocked.

        internal static string ApplyDefault()
        {
            try
            {
                // Clears every shared collection first, so tab rows, amounts, spots and pending
                // defaults from the previous profile do not survive into the defaults.
                Cats.Custom.Clear(); Cats.W.Clear(); Cats.PendingDef.Clear();
                Cats.Amount.Clear(); _importedCleanup = false; Cats.VanillaCats.Clear();
                Cats.Spots.Clear();

                // Resets each allowed vanilla item's user weight by name; an id missing from
                // NameOfId throws and ends in "default failed".
                foreach (var kv in Core.AllowedVanilla)
                {
                    string n = Core.NameOfId[kv.Key];
                    Weights.User[n] = Weights.DefaultFor(n);
                }

                // The built-in lines go through the same parser as files, so they can set tabs,
                // settings and vanilla groups exactly like a preset.
                ReadLines(DefaultPreset.Lines());
                // Reapply runs only after the whole state has been rebuilt.
                Core.Reapply();

                // LastPreset is left untouched here; CurrentIsDefault alone makes SaveTarget
                // decline to name a file.
                CurrentName     = "";
                CurrentIsDefault = true;
                return "default restored (Alrania's preset) - blocked items still blocked";
            }
            catch (Exception ex) { Plugin.Log.LogError("[ELTATEC] default: " + ex); return "default failed"; }
        }

        internal static string ImportPreset()
        {
            try
            {
                // A null clipboard is treated as empty, and trimming removes whitespace picked up
                // when pasting from chat before the prefix check.
                string code = (GUIUtility.systemCopyBuffer ?? "").Trim();
                if (!code.StartsWith(SHARE_PREFIX))
                {
                    return "clipboard holds no preset code (must start with ELTATEC1:)";
                }

                string data;
                // Base64 decode, then gunzip, then UTF-8 text; malformed Base64 or gzip data
                // throws and is reported as "import failed - bad code?".
                using (MemoryStream ms = new MemoryStream(
                        Convert.FromBase64String(code.Substring(SHARE_PREFIX.Length))))
                using (GZipStream gz = new GZipStream(ms,
                        CompressionMode.Decompress))
                using (StreamReader sr = new StreamReader(gz,
                        System.Text.Encoding.UTF8))
                    data = sr.ReadToEnd();

                // The payload is "name\ntext", the layout ExportPreset builds; no newline (-1) or
                // an empty first line (0) is reported as damaged.
                int nl = data.IndexOf('\n');
                if (nl <= 0)
                {
                    return "preset code is damaged";
                }

                // The name is cleaned like any user-typed name; if nothing is left after cleaning,
                // "imported" is used.
                string baseName = SafeName(data.Substring(0, nl));
                if (baseName.Length == 0) { baseName = "imported"; }

                // never overwrite an existing preset of yours
                List<string> have = PresetNames();
                // The lambda reads the current value of name, so each pass tests the new
                // candidate; with "Caves" and "caves 2" present, the result is "Caves 3".
                string name = baseName;
                for (int n = 2; have.Exists(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)); n++)
                {
                    name = baseName + " " + n;
                }

                // Everything after the first newline is written verbatim as a BOM-prefixed UTF-8
                // file; its rows are parsed only when the preset is loaded.
                File.WriteAllText(Path.Combine(Paths.ConfigPath, PRESET_PREFIX + name + ".txt"),
                                  data.Substring(nl + 1),
                                  new System.Text.UTF8Encoding(true));
                return "imported as '" + name + "' - hit Load to use it";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[ELTATEC] import: " + ex);
                return "import failed - bad code?";
            }
        }
        /// <summary>
        /// Every character that is not a letter, a digit, a space, '-' or '_' becomes '_'. The
        /// result is trimmed and cut to 40 characters, and null or blank input gives an empty
        /// string. A name the preset list shows is kept, since its file is already in the folder.
        /// </summary>
        private static string SafeName(string s)
        {
            // Each call rescans the config folder through PresetNames, and the match there uses
            // List.Contains, which is case-sensitive.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string t, raw = (s ?? "").Trim();
            if (PresetNames().Contains(raw)) return raw;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // char.IsLetterOrDigit accepts any Unicode letter, so accented names keep their
                // letters; "My/Preset!" becomes "My_Preset_".
                sb.Append(char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' ? c : '_');
            }
            t = sb.ToString().Trim();
            // The cut comes after Trim, so a 41-plus character name can end in a space at position
            // 40.
            return t.Length > 40 ? t.Substring(0, 40) : t;
        }

        // A preset is just its name plus the exact same text the categories
        // file has.  Base64 of a small gzip - fits in one share message.
        internal static string ExportPreset(string name)
        {
            try
            {
                // Cleaning with the same SafeName that SavePreset used produces the same file path
                // for the same typed name.
                string n = SafeName(name);
                string path = Path.Combine(Paths.ConfigPath, PRESET_PREFIX + n + ".txt");
                if (!File.Exists(path))
                {
                    return "preset '" + n + "' not found";
                }

                // Name, newline, then the file text unchanged: exactly the split ImportPreset
                // performs at the first newline.
                byte[] raw = System.Text.Encoding.UTF8.GetBytes(n + "\n" + File.ReadAllText(path));
                using (MemoryStream ms = new MemoryStream())
                {
                    // The gzip stream must be disposed before ms.ToArray(), because the final
                    // compressed block and footer are written on dispose; reading earlier would
                    // give a truncated code.
                    using (GZipStream gz = new GZipStream(ms,
                            CompressionMode.Compress))
                    {
                        gz.Write(raw, 0, raw.Length);
                    }
                    GUIUtility.systemCopyBuffer =
                        SHARE_PREFIX + Convert.ToBase64String(ms.ToArray());
                }
                return "'" + n + "' copied - paste it to a friend";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[ELTATEC] export: " + ex);
                return "copy failed";
            }
        }

        // The file that a plain Save should overwrite: the loaded preset,
        // unless that one has since been deleted.
        internal static string SaveTarget()
        {
            try
            {
                // With defaults restored there is no preset to overwrite, even if LastPreset still
                // names one.
                if (CurrentIsDefault) { return null; }
                // Uses the persisted LastPreset value rather than CurrentName, and returns it only
                // while its file still exists.
                string n = SafeName(Plugin.LastPreset.Value ?? "");
                if (n.Length == 0) { return null; }
                return File.Exists(Path.Combine(Paths.ConfigPath,
                                                PRESET_PREFIX + n + ".txt"))
                           ? n : null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[ELTATEC] save target: " + ex);
                return null;
            }
        }

        internal static string SavePreset(string name)
        {
            try
            {
                // An empty cleaned name is refused before any path is built, so no bare-prefix
                // file is created.
                string safe = SafeName(name);
                if (safe.Length == 0) { return "preset name is empty"; }

                // An existing preset of the same cleaned name is overwritten without a prompt.
                Write(Path.Combine(Paths.ConfigPath, PRESET_PREFIX + safe + ".txt"));

                // remember it for next startup
                try { Plugin.LastPreset.Value = safe; } catch { }

                // Name tracking changes only after Write succeeded; a write failure keeps the
                // previous CurrentName and flags.
                CurrentName     = safe;
                CurrentIsDefault = false;
                return "preset '" + safe + "' saved";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[ELTATEC] preset save: " + ex);
                return "preset save failed";
            }
        }

        internal static string DeletePreset(string name)
        {
            try
            {
                // The name is cleaned the same way as in SavePreset, so the same input targets the
                // same file.
                string safe = SafeName(name);
                string path = Path.Combine(Paths.ConfigPath, PRESET_PREFIX + safe + ".txt");
                if (!File.Exists(path)) { return "preset '" + safe + "' not found"; }

                File.Delete(path);

                // LastPreset is cleared when it pointed at this file, so SaveTarget and the next
                // startup stop naming it; a config error here is ignored.
                try { if (string.Equals(Plugin.LastPreset.Value, safe,
                                        StringComparison.OrdinalIgnoreCase))
                          { Plugin.LastPreset.Value = ""; } } catch { }

                // Only the name tracking is cleared; the loaded weights and settings stay in
                // memory.
                if (string.Equals(CurrentName, safe, StringComparison.OrdinalIgnoreCase))
                {
                    CurrentName      = "";
                    CurrentIsDefault = false;
                }

                Plugin.Log.LogInfo("[ELTATEC] preset '" + safe + "' deleted.");
                return "preset '" + safe + "' deleted";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[ELTATEC] preset delete: " + ex);
                return "preset delete failed";
            }
        }

        // Load a preset by replacing everything the file can set.
        internal static string LoadPreset(string name)
        {
            try
            {
                // The name is cleaned like in SavePreset, so a preset saved under a typed name
                // loads under that same name.
                string safe = SafeName(name);
                string path = Path.Combine(Paths.ConfigPath,
                                           PRESET_PREFIX + safe + ".txt");
                if (!File.Exists(path))
                {
                    return "preset '" + safe + "' not found";
                }

                // wipe the old profile first so nothing leaks through -
                // and reset the vanilla weights the same way Default does
                Cats.Custom.Clear(); Cats.W.Clear(); Cats.PendingDef.Clear();
                // _importedCleanup is reset with the collections so only a Cleanup row in the new
                // file can set it again.
                Cats.Amount.Clear(); _importedCleanup = false; Cats.VanillaCats.Clear();
                Cats.Spots.Clear();
                foreach (var kv in Core.AllowedVanilla)
                {
                    string n = Core.NameOfId[kv.Key];
                    Weights.User[n] = Weights.DefaultFor(n);
                }
                // Read overlays the file on the just-reset state, so any row the file lacks keeps
                // the default; an exception after the wipe goes to the catch and leaves the
                // profile partly filled.
                Read(path);
                Core.Reapply();

                // Name tracking is updated only after Read and Reapply both finished without
                // throwing.
                try { Plugin.LastPreset.Value = safe; } catch { }
                CurrentName      = safe;
                CurrentIsDefault = false;
                return "preset '" + safe + "' loaded";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[ELTATEC] preset load: " + ex);
                return "preset load failed";
            }
        }

        internal static void Load()
        {
            try
            {
                // _path is set before any check, so a later Save targets this file even when it
                // does not exist yet.
                _path = Path.Combine(Paths.ConfigPath, FILE);

                // one-time migration - same file, new name
                if (!File.Exists(_path))
                {
                    string old = Path.Combine(Paths.ConfigPath, FILE_OLD);
                    if (File.Exists(old))
                    {
                        // The rename happens only when the new name is absent, so an existing new
                        // file is never replaced by the old one.
                        File.Move(old, _path);
                        Plugin.Log.LogInfo("[ELTATEC] SeldaVel_kategorien.txt -> " +
                                           "SeldaVel_categories.txt migrated.");
                    }
                }

                // Nothing is cleared here: the file is read on top of whatever state is already in
                // memory.
                if (!File.Exists(_path)) { return; }   // first run: defaults apply

                LoadedFromFile = true;
                Read(_path);
                Plugin.Log.LogInfo("[ELTATEC] categories loaded from " + FILE + ".");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace as in the preset
                // methods.
                Plugin.Log.LogError("[ELTATEC] loading categories: " + ex.Message);
            }
        }

        // Anything missing keeps its current value - a file written by an
        // older version loads cleanly.

        private static void Read(string path) { ReadLines(File.ReadAllLines(path)); }

        /// <summary>
        /// Set by a Settings "Cleanup" row with a non-zero value, and reset to false by
        /// ApplyDefault and LoadPreset before reading.
        /// </summary>
        private static bool _importedCleanup;

        private static void ReadLines(IEnumerable<string> source)
        {
            // section stays null until the first header, so key rows before any [Section] are
            // skipped.
            string section = null;
            // fileVer and vanNames are passed to ExpandVanillaGroups after all rows are read.
            int    fileVer = 1;   // old files have no Format section
            HashSet<string> vanNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Tab defaults are collected here and applied only after the loop, so a later Default
            // row in the same section replaces an earlier one.
            Dictionary<string, int> pendingDef =
                new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (string raw in source)
            {
                string line = raw.Trim();
                // Only whole-line comments exist; a '#' after a value makes that value fail to
                // parse, so the row is skipped.
                if (line.Length == 0 || line[0] == '#') { continue; }

                // The header text is trimmed inside the brackets, so "[ Global ]" reads as Global.
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    // one alias for the older German names
                    section = Cats.Migrate(line.Substring(1, line.Length - 2).Trim());
                    continue;
                }

                // Lines without '=', or starting with '=', are skipped, as are key rows outside
                // any section.
                int eq = line.IndexOf('=');
                if (eq <= 0 || section == null) { continue; }

                string key = line.Substring(0, eq).Trim();
                // Invariant culture means "1.5" parses and "1,5" does not; a row whose value is
                // not a number is dropped.
                if (!float.TryParse(line.Substring(eq + 1).Trim(),
                                    NumberStyles.Float, CultureInfo.InvariantCulture, out float val))
                {
                    continue;
                }
                // Mathf.RoundToInt rounds halves to even, so 0.5 gives 0 and 1.5 gives 2; the
                // boolean settings test this rounded value.
                int ival = Mathf.RoundToInt(val);

                if (string.Equals(section, "Format", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(key, "Version", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the Version key counts in Format; if it appears twice, the last one
                        // wins.
                        fileVer = ival;
                    }
                    continue;
                }

                // tabs listed here keep the vanilla loot
                if (string.Equals(section, "Vanilla", StringComparison.OrdinalIgnoreCase))
                {
                    // Every listed key goes into vanNames, even with weight 0, so
                    // ExpandVanillaGroups can tell that the file mentioned the tab.
                    string v = Cats.Migrate(key);
                    vanNames.Add(v);
                    if (val != 0f) { Cats.VanillaCats.Add(v); }   // weight 0 = the old off
                    continue;
                }

                if (string.Equals(section, "Settings", StringComparison.OrdinalIgnoreCase))
                {
                    // Unknown keys fall through without effect, and the inner catch stops one bad
                    // setting from ending the whole read.
                    try
                    {
                        if (string.Equals(key, "SpotsWithLoot", StringComparison.OrdinalIgnoreCase))
                        {
                            Plugin.CountMul.Value = Cats.SnapSpots(val);
                        }
                        else if (string.Equals(key, "GigaRandomize", StringComparison.OrdinalIgnoreCase))
                            Plugin.Giga.Value = ival != 0;
                        else if (string.Equals(key, "SuperBeanMode", StringComparison.OrdinalIgnoreCase))
                            Plugin.SuperBean.Value = ival != 0;
                        else if (string.Equals(key, "SuperBeanCount", StringComparison.OrdinalIgnoreCase))
                            Plugin.SuperBeanCount.Value = Mathf.Clamp(ival, Patch_AmountBase.BEANS_MIN, Patch_AmountBase.BEANS_MAX);
                        else if (string.Equals(key, "BeanForce", StringComparison.OrdinalIgnoreCase))
                        {
                            // A negative force becomes 0 and a large one becomes BEAN_FORCE_MAX.
                            Plugin.BeanForce.Value = Mathf.Clamp(val, 0f, Plugin.BEAN_FORCE_MAX);
                            Plugin._beanForceText = null;
                        }
                        else if (string.Equals(key, "Enabled", StringComparison.OrdinalIgnoreCase))
                            Plugin.Enabled.Value = ival != 0;
                        else if (string.Equals(key, "RandomizePools", StringComparison.OrdinalIgnoreCase))
                            Plugin.RandomizePools.Value = ival != 0;
                        else if (string.Equals(key, "RandomizeVines", StringComparison.OrdinalIgnoreCase))
                            Plugin.RandomizeVines.Value = ival != 0;
                        else if (string.Equals(key, "Cleanup", StringComparison.OrdinalIgnoreCase))
                        {
                            // Sets both the live config entry and the imported flag from the same
                            // rounded value.
                            Plugin.Cleanup.Value = ival != 0;
                            _importedCleanup = ival != 0;
                        }
                        else if (string.Equals(key, "CleanupRadius", StringComparison.OrdinalIgnoreCase))
                            Plugin.CleanupKeepRadius.Value = Mathf.Clamp(ival, 5, 500);
                        else if (string.Equals(key, "CleanupBelow", StringComparison.OrdinalIgnoreCase))
                            Plugin.CleanupDepth.Value = Mathf.Clamp(ival, 5, 500);
                        else if (string.Equals(key, "CleanupPerFrame", StringComparison.OrdinalIgnoreCase))
                            Plugin.CleanupPerFrame.Value = Mathf.Clamp(ival, 1, 200);
                    }
                    catch { }
                    continue;
                }

                // Three spellings are accepted; any of them in one section writes the same
                // Cats.Amount entry.
                if (string.Equals(key, "Amount", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "Menge", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "Multiplier", StringComparison.OrdinalIgnoreCase))
                {
                    // Older files stored 0 when "off" - that would now be
                    // taken literally as Multiplier = 0, i.e. the category
                    // loses all its items instead of keeping one.
                    if (val >= 0.5f) { Cats.Amount[section] = Mathf.Clamp(Mathf.Round(val * 2f) / 2f, 0.5f, Cats.SPOTS_MAX); }
                }
                else if (string.Equals(key, "Spots", StringComparison.OrdinalIgnoreCase))
                {
                    // Values under SPOTS_MIN are ignored, so the entry keeps its prior value or
                    // stays absent.
                    if (val >= Cats.SPOTS_MIN) { Cats.Spots[section] = Cats.SnapSpots(val); }
                }
                else if (string.Equals(key, "Default", StringComparison.OrdinalIgnoreCase))
                {
                    // Clamped to 0..MAX_WEIGHT and held until the end of the file, so it is
                    // applied once per section after every row has been read.
                    pendingDef[section] = Mathf.Clamp(ival, 0, Cats.MAX_WEIGHT);
                }
                else
                {
                    // Every other key is an item name with a rounded integer weight for this tab.
                    Cats.Set(section, key, ival);
                }
            }

            // raises can only be resolved against a live item list, which at
            // this point is only the case when loading a preset inside a run
            if (pendingDef.Count > 0)
            {
                // An empty NameOfId means there is no item list yet, so the defaults are copied to
                // Cats.PendingDef instead of being applied.
                if (Core.NameOfId.Count == 0)
                {
                    foreach (var kv in pendingDef)
                    {
                        Cats.PendingDef[kv.Key] = kv.Value;
                    }
                    Plugin.Log.LogWarning("[ELTATEC] " + pendingDef.Count +
                                          " tab default(s) deferred - item list not built yet, " +
                                          "will be applied by Harvest");
                }
                else
                {
                    foreach (var kv in pendingDef)
                    {
                        Cats.ApplyDefaultTo(kv.Key, kv.Value);
                    }
                }
            }

            // Expand the vanilla tabs AFTER the custom ones have read their
            // own rows.
            Cats.ExpandVanillaGroups(fileVer, vanNames);
        }

        /// <summary>
        /// Errors are logged with the message only, and the file may then be absent or left as it
        /// was.
        /// </summary>
        internal static void Save()
        {
            try
            {
                // Falls back to the same path Load would use, for when Save runs before Load.
                if (_path == null)
                {
                    _path = Path.Combine(Paths.ConfigPath, FILE);
                }
                Write(_path);
                Plugin.Log.LogInfo("[ELTATEC] categories written to " + FILE + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[ELTATEC] writing categories: " + ex.Message);
            }
        }

        // Only what deviates from the built-in default is written for the
        // global list; each saved tab gets its own section.
        private static void Write(string path)
        {
            // The header is comment text that ReadLines skips; the timestamp changes the file
            // content on every save.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("# ── SeldaVel Randomizer — categories ──────────────────────────");
            sb.AppendLine("# One section per tab. `Multiplier = N` is the item count (1-10);");
            sb.AppendLine("# every other line `Item = weight` belongs to that tab's own list.");
            sb.AppendLine("#");
            sb.AppendLine("# Anything NOT listed here is inherited:");
            sb.AppendLine("#   Luggage <kind>  ->  Luggage  ->  Global");
            sb.AppendLine("#   Vines <kind>    ->  Vines    ->  Global");
            sb.AppendLine("#   everything else ->  Global");
            sb.AppendLine("# So deleting a section means: that tab inherits again.");
            sb.AppendLine("#");
            sb.AppendLine("# The seven luggage kinds are matched by object name (LuggageSmall,");
            sb.AppendLine("# LuggageBig, …). The Revive Statue is a RespawnChest and deliberately");
            sb.AppendLine("# does NOT sit under Luggage - it is meant to be tuned separately.");
            sb.AppendLine("#");
            sb.AppendLine("# This same format is used for presets (SeldaVel_preset_<name>.txt).");
            sb.AppendLine("# Created " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ".");
            sb.AppendLine();

            // Settings - the same info as the in-game sliders, written first
            // so a readable file explains itself.
            try
            {
                sb.AppendLine("[Format]");
                // the row format every file is written in
                sb.AppendLine("Version = 3");
                sb.AppendLine();

                // Emitted only when non-empty.
                if (Cats.VanillaCats.Count > 0)
                {
                    sb.AppendLine("[Vanilla]");
                    foreach (string c in Cats.VanillaCats)
                    {
                        // Always written with weight 1, since only non-zero weights reach
                        // VanillaCats when reading.
                        sb.AppendLine(c + " = 1");
                    }
                    sb.AppendLine();
                }

                sb.AppendLine("[Settings]");
                // Values use invariant culture so ReadLines' invariant parsing reads them back the
                // same way.
                sb.AppendLine("SpotsWithLoot = " + Plugin.CountMul.Value.ToString(Cats.SPOTS_FMT, CultureInfo.InvariantCulture));
                sb.AppendLine("GigaRandomize = " + (Plugin.Giga.Value ? "1" : "0"));
                sb.AppendLine("SuperBeanMode = " + (Plugin.SuperBean.Value ? "1" : "0"));
                sb.AppendLine("SuperBeanCount = " + Plugin.SuperBeanCount.Value.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("BeanForce = " + Plugin.BeanForce.Value.ToString("0.###", CultureInfo.InvariantCulture));
                sb.AppendLine("Enabled = " + (Plugin.Enabled.Value ? "1" : "0"));
                sb.AppendLine("RandomizePools = " + (Plugin.RandomizePools.Value ? "1" : "0"));
                sb.AppendLine("RandomizeVines = " + (Plugin.RandomizeVines.Value ? "1" : "0"));
                sb.AppendLine("Cleanup = " + (Plugin.Cleanup.Value ? "1" : "0"));
                // The int casts drop any fraction, so 12.7 is written as 12.
                sb.AppendLine("CleanupRadius = " + ((int)Plugin.CleanupKeepRadius.Value).ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("CleanupBelow = " + ((int)Plugin.CleanupDepth.Value).ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("CleanupPerFrame = " + Plugin.CleanupPerFrame.Value.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine();
            }
            catch { }

            // The user's single flat list: only weights that differ from
            // the default are written.
            {
                // Only user weights that differ from Weights.DefaultFor are written, sorted
                // case-insensitively so files diff cleanly.
                List<string> g = new List<string>();
                foreach (KeyValuePair<string, int> kv in Weights.User)
                {
                    if (kv.Value != Weights.DefaultFor(kv.Key))
                    {
                        g.Add(kv.Key);
                    }
                }
                g.Sort(StringComparer.OrdinalIgnoreCase);

                float gm;
                bool haveM = Cats.Amount.TryGetValue("Global", out gm);
                float gs;
                bool haveS = Cats.Spots.TryGetValue("Global", out gs);
                // The Global section is written only when it has a differing weight, a Multiplier
                // or Spots; otherwise an empty section is left out.
                if (g.Count > 0 || haveM || haveS)
                {
                    sb.AppendLine("[Global]");
                    if (haveM)
                    {
                        // "0.#" gives "1.5" for 1.5 and "2" for 2.0, which matches the half steps
                        // ReadLines rounds to.
                        sb.AppendLine("Multiplier = " + gm.ToString("0.#", CultureInfo.InvariantCulture));
                    }
                    if (haveS)
                    {
                        sb.AppendLine("Spots = " + gs.ToString(Cats.SPOTS_FMT, CultureInfo.InvariantCulture));
                    }
                    foreach (string n in g)
                    {
                        sb.AppendLine(n + " = " + Weights.User[n].ToString(CultureInfo.InvariantCulture));
                    }
                    sb.AppendLine();
                }
            }

            // one section per tab - a tab the user saved at all gets its
            // multiplier and complete list written out;
            // a tab that was touched but never given a Multiplier still gets
            // its W written (without one, so it reads as absent -> defaults)
            foreach (string c in Cats.All)
            {
                // Global was already written above from Weights.User, not from Cats.W.
                if (c == "Global") { continue; }
                bool haveM = Cats.Amount.ContainsKey(c);
                bool haveS = Cats.Spots.ContainsKey(c);
                Dictionary<string, int> w;
                // A tab only counts for its own rows when it is in Custom and has at least one W
                // row.
                bool haveW = Cats.Custom.Contains(c) && Cats.W.TryGetValue(c, out w) && w.Count > 0;
                // A tab with Multiplier or Spots but no W rows still gets a section, and a tab
                // that is not in Custom but has W rows also gets those rows written below.
                if (!haveM && !haveS && !haveW) { continue; }

                sb.AppendLine("[" + c + "]");
                if (haveM)
                {
                    sb.AppendLine("Multiplier = " + Cats.Amount[c].ToString("0.#", CultureInfo.InvariantCulture));
                }
                float s;
                if (Cats.Spots.TryGetValue(c, out s))
                {
                    sb.AppendLine("Spots = " + s.ToString(Cats.SPOTS_FMT, CultureInfo.InvariantCulture));
                }

                if (Cats.W.TryGetValue(c, out w))
                {
                    // When most rows share one value, write it once as
                    // "Default" and list only the rows that differ.
                    List<string> all = new List<string>(w.Keys);
                    all.Sort(StringComparer.OrdinalIgnoreCase);

                    // vals holds each known item's value for this tab via Cats.Of, overlaid with
                    // the explicit W rows, which may name items not in NameOfId.
                    Dictionary<string, int> vals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (string n in Core.NameOfId.Values)
                    {
                        vals[n] = Cats.Of(c, n);
                    }
                    foreach (KeyValuePair<string, int> kv in w)
                    {
                        vals[kv.Key] = kv.Value;
                    }

                    // domN stays -1 when NameOfId is empty, which blocks the Default form below.
                    int domValue = 0; int domN = -1;
                    if (Core.NameOfId.Count > 0)
                    {
                        Dictionary<int, int> tally = new Dictionary<int, int>();
                        foreach (int v in vals.Values)
                        {
                            int n;
                            tally.TryGetValue(v, out n);
                            tally[v] = n + 1;
                        }
                        foreach (KeyValuePair<int, int> kv in tally)
                        {
                            // Picks the most frequent value; on a tie, whichever value the tally
                            // enumerates first is kept.
                            if (kv.Value > domN) { domN = kv.Value; domValue = kv.Key; }
                        }
                    }

                    List<string> keys = new List<string>(vals.Keys);
                    keys.Sort(StringComparer.OrdinalIgnoreCase);
                    int rest = 0;
                    foreach (string n in keys)
                    {
                        // rest counts the rows the Default form must still list: values other than
                        // the dominant one, and names IdOfName does not know, which are always
                        // written out.
                        if (vals[n] != domValue || !Core.IdOfName.ContainsKey(n)) { rest++; }
                    }

                    // With defaults still pending, vals may not reflect them, so the plain W rows
                    // are written instead.
                    if (Cats.PendingDef.Count > 0)
                    {
                        // tab defaults still pending: write the plain list
                        foreach (string v in all)
                        {
                            sb.AppendLine(v + " = " + w[v].ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    else if (domN > 0 && 1 + rest < all.Count)
                    {
                        sb.AppendLine("Default = " + domValue.ToString(CultureInfo.InvariantCulture));
                        foreach (string n in keys)
                        {
                            if (vals[n] != domValue || !Core.IdOfName.ContainsKey(n))
                            {
                                // This form writes the value each item has in this tab, including
                                // values inherited through Cats.Of, not only the explicit W rows.
                                sb.AppendLine(n + " = " + vals[n].ToString(CultureInfo.InvariantCulture));
                            }
                        }
                    }
                    else
                    {
                        foreach (string v in all)
                        {
                            sb.AppendLine(v + " = " + w[v].ToString(CultureInfo.InvariantCulture));
                        }
                    }
                }
                sb.AppendLine();
            }

            // The file is overwritten whole as UTF-8 with a BOM, the same encoding ImportPreset
            // uses.
            File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
        }
    }
}
