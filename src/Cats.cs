/*
 * Names every spawn category, maps game objects and spawn pools onto those names, and holds
 * per-category weights, spot counts, amounts and vanilla flags in shared static state. Categories
 * form a tree by name prefix: Parent picks the longest group name a category starts with, and
 * ChildrenOf collects every descendant listed in All. The lookups Of, AmountOf and SpotsOf walk
 * from a category up that chain to Global and take the first own value. The setters clear the
 * descendants' own values whenever a group is written, so the group value reaches them.
 * Classifiers turn a spawner, luggage or pool into a category, and Migrate rewrites saved old
 * names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Zorro.Core;

namespace SeldaVel
{
    /// Categories. A category has its own weights, and categories can have subcategories
    /// ("Luggage" > "Big", "Vines" > "Spiky"). Children fall back to their parent, so a
    /// group value applies to every child that has no own value.
    internal static class Cats
    {
        /// <summary>
        /// Root of every parent chain: Parent returns it for any top-level category and null only
        /// for Global itself. Set and SetSpots treat it specially, and IsGroup counts it as a group
        /// whose children are every other entry in All.
        /// </summary>
        internal const string GLOBAL = "Global";
        internal const string LUGGAGE = "Luggage";
        internal const string STATUE = "Campfire Statue";
        internal const string CAPY = "Capybara";
        internal const string FLAREBOX = "Flare Box";
        internal const string IDOL = "Mesa Idol";
        internal const string CACTUS = "Mesa Cactus";
        internal const string BEEHIVE = "Beehive";
        internal const string BACKPACK = "Backpack";
        internal const string BINGBONG = "Bing Bong";
        internal const string SHORE = "Shore";
        internal const string CONCH = "Shore Conch";
        internal const string OTHER = "Other";
        internal const string PLANECRASH = "Shore Plane Crash";
        internal const string WALLOBJ = "Wall Object";
        internal const string GUIDEPAGES = "Guidebook-Pages";
        internal const string ALOE = "Mesa Aloe Vera";
        /// <summary>
        /// The group name; its kinds come from CampfireKinds, so the tabs are "Campfire Food",
        /// "Campfire Backpack" and "Campfire Statue", which CAMPFIRE, CAMPFIRE_BP and STATUE spell
        /// out.
        /// </summary>
        internal const string CAMPFIRE_GRP = "Campfire";
        internal const string CAMPFIRE = "Campfire Food";
        internal const string CAMPFIRE_BP = "Campfire Backpack";
        /// <summary>
        /// Contains no group prefix, so Parent gives Global, not Gloom; the Gloom nest tab is the
        /// separate name "Gloom Nest".
        /// </summary>
        internal const string NEST = "NestCaldera";
        internal const string MESA = "Mesa";
        internal const string GLOOM = "Gloom";
        internal const string EARLYWORM = "Gloom Early Worm";
        internal const string CATTAIL = "Gloom Cattail";
        internal const string DYNAMITE = "Mesa Dynamite";

        /// <summary>
        /// Used both as a luggage kind and by OfLuggage for cursed luggage, so both paths always
        /// yield the same "Luggage Ancient" tab.
        /// </summary>
        private const string KIND_ANCIENT = "Ancient";
        internal const string VINES = "Vines";

        /// <summary>
        /// Read only through KindsOf, where it makes Shore a group. BuildAll does not loop over it;
        /// the same full names come from the CONCH and PLANECRASH constants, so the two must keep
        /// matching.
        /// </summary>
        internal static readonly string[] ShoreKinds     = { "Conch", "Plane Crash" };
        internal static readonly string[] CampfireKinds  = { "Food", "Backpack", "Statue" };
        internal static readonly string[] MesaKinds      = { "Cactus", "Dynamite", "Idol", "Aloe Vera" };
        internal static readonly string[] GloomKinds     = { "Cattail", "Early Worm", "Nest" };
        /// <summary>
        /// Each kind becomes "Shore Plane Crash " plus the kind. Those names must equal the values
        /// in ByVanillaPrefab, which build the same strings.
        /// </summary>
        internal static readonly string[] PlaneCrashKinds = { "Binoculars", "Bugle", "Compass", "Flare", "Frisbee", "Guidebook", "Lantern", "Backpack", "Bing Bong" };
        internal static readonly string[] WallKinds       = { "Shelf Shroom", "Puff Shroom", "Warp Fungus", "Magic Bean" };
        internal static readonly string[] GuidePageKinds  = { "Beach", "Tropics", "Alpine", "Scroll" };

        /// The tab vanilla puts a given prefab on.
        internal static readonly Dictionary<string, string> ByVanillaPrefab = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            // single-item tabs
            { "Winterberry Yellow", CAPY }, { "AncientIdol", IDOL }, { "Beehive", BEEHIVE },
            { "Shell Big", CONCH },
            { "Binoculars", PLANECRASH + " Binoculars" }, { "Bugle", PLANECRASH + " Bugle" }, { "Compass", PLANECRASH + " Compass" },
            { "Frisbee", PLANECRASH + " Frisbee" }, { "Guidebook", PLANECRASH + " Guidebook" }, { "Lantern", PLANECRASH + " Lantern" },
            { "Backpack", PLANECRASH + " Backpack" }, { "BingBong", PLANECRASH + " Bing Bong" },
            { "BingBong_Prop Variant", PLANECRASH + " Bing Bong" }, { "Flare", PLANECRASH + " Flare" },
            { "GuidebookPageScroll Variant", GUIDEPAGES + " Scroll" },
            { "ShelfShroom", WALLOBJ + " Shelf Shroom" }, { "HealingPuffShroom", WALLOBJ + " Puff Shroom" },
            { "WarpFungus", WALLOBJ + " Warp Fungus" }, { "MagicBean", WALLOBJ + " Magic Bean" },
            { "EarlyWorm", EARLYWORM }, { "Glizzy_CattailVariant", CATTAIL },
            { "AloeVera", ALOE }, { "Dynamite", DYNAMITE },
            { "NestEgg_Raven", "Gloom Nest" },
            { "NestEgg", NEST },
        };

        /// Name hints for spawners sitting on a capybara.
        internal static readonly string[] CapyNameHints = { "Capy" };

        /// Instance IDs of every spawner found under a campfire root.
        internal static readonly HashSet<int> AtCampfireIds = new HashSet<int>();
        /// Bag prefabs that count as the campfire backpack when they sit at a campfire.
        internal static readonly HashSet<string> CampfireBagPrefabs = new HashSet<string>(
            System.StringComparer.OrdinalIgnoreCase) { "Backpack", "Fannypack" };

        /// Luggage kinds, matched against the luggage object's name.
        internal static readonly string[] LuggageKinds = { "Small", "Big", "Epic", KIND_ANCIENT, "Clown", "Trick" };

        /// <summary>
        /// Only "Spiky" gets its own text in Describe; any other vine kind gets the jungle
        /// description.
        /// </summary>
        internal static readonly string[] VineKinds     = { "Jungle", "Spiky" };

        /// The groups that have sub-categories.
        internal static readonly string[] GroupNames = { LUGGAGE, VINES, PLANECRASH, WALLOBJ, GUIDEPAGES, MESA, GLOOM, CAMPFIRE_GRP, SHORE };

        /// <summary>
        /// Static initializers run in the order they are written. Every kinds array BuildAll reads
        /// must therefore be declared above this line, or it is still null here and the foreach
        /// throws while the class initializes.
        /// </summary>
        internal static readonly string[] All = BuildAll();

        /// <summary>
        /// Builds the full tab list: each group name comes before its sub-tabs, written as group, a
        /// space, then the kind. ChildrenOf returns descendants in this same order.
        /// </summary>
        private static string[] BuildAll()
        {
            // "Trees", "Bushes" and "Mushroom Clusters" have no constants. OfPool and Describe
            // must use exactly the same spelling for them.
            var list = new List<string> { GLOBAL, "Trees", "Bushes", "Mushroom Clusters", VINES };
            foreach (string k in VineKinds) list.Add(VINES + " " + k);
            list.Add(LUGGAGE);
            foreach (string k in LuggageKinds) list.Add(LUGGAGE + " " + k);
            list.Add(CAPY);
            list.Add(BEEHIVE);
            list.Add(FLAREBOX);
            // The shore kinds are added as whole names rather than from ShoreKinds, so "Shore
            // Conch" and "Shore Plane Crash" each appear only once.
            list.Add(SHORE);
            list.Add(CONCH);
            list.Add(PLANECRASH);
            foreach (string k in PlaneCrashKinds) list.Add(PLANECRASH + " " + k);
            list.Add(WALLOBJ);
            foreach (string k in WallKinds) list.Add(WALLOBJ + " " + k);
            list.Add(GUIDEPAGES);
            foreach (string k in GuidePageKinds) list.Add(GUIDEPAGES + " " + k);
            list.Add(MESA);
            foreach (string k in MesaKinds) list.Add(MESA + " " + k);
            list.Add(GLOOM);
            foreach (string k in GloomKinds) list.Add(GLOOM + " " + k);
            list.Add(CAMPFIRE_GRP);
            foreach (string k in CampfireKinds) list.Add(CAMPFIRE_GRP + " " + k);
            // Top-level, listed after the groups; see NEST.
            list.Add(NEST);
            list.Add(OTHER);
            return list.ToArray();
        }

        // ---- Vanilla categories ----
        // Categories that are set to vanilla.
        internal static readonly HashSet<string> VanillaCats = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// On means the category uses its own values, Off means it is set to vanilla, and Partial
        /// means a group with a mixed state. StateOf is the only code that produces these values.
        /// </summary>
        internal enum VanState { On, Off, Partial }

        /// Default values for tabs that can't be filled yet, applied once the item names are known.
        internal static readonly Dictionary<string, int> PendingDef = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        /// Categories that carry their own weights.
        internal static readonly HashSet<string> Custom = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// Own weights per category, item name to weight.
        internal static readonly Dictionary<string, Dictionary<string, int>> W = new Dictionary<string, Dictionary<string, int>>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tooltip text for a tab. C# string switches compare exactly and with case, so a name that
        /// differs only in case falls into the default branch.
        /// </summary>
        internal static string Describe(string cat)
        {
            switch (cat)
            {
                case GLOBAL:        return "the master list - changing anything here overwrites every tab";
                case "Trees":       return "coconut, willow, winterberry and redwood trees";
                case "Bushes":      return "berry bushes on the beach and in the jungle";
                case VINES:         return "all vines without an own list - open the tab for the kinds";
                case "Mushroom Clusters": return "ground mushroom clusters";
                case LUGGAGE:       return "all luggage kinds that have no own list - open the tab for the kinds";
                case STATUE:        return "the revive statue at the campfire (RespawnChest)";
                case CAPY:          return "the item on a capybara's head";
                case FLAREBOX:      return "the wooden box at the Peak - eight flare spots share it";
                case IDOL:          return "the AncientIdol in the Tomb";
                case CACTUS:        return "the spawn spots on cacti - vanilla only grows prickleberries there";
                case MESA:          return "what stands in Mesa - cacti and dynamite";
                case GLOOM:         return "what stands in Gloom - the cattail glizzy and the early worm";
                case BEEHIVE:       return "the beehives hanging in the world";
                case CONCH:         return "the big shell among the sea shells";
                case PLANECRASH:    return "the crashed plane on the starting shore - nine fixed spots";
                case WALLOBJ:       return "the things growing on the rock face - four fixed spots";
                case GUIDEPAGES:    return "the guidebook pages placed in the level, one tab per biome";
                case EARLYWORM:     return "the early worm on its cattail";
                case CATTAIL:       return "the glizzy in the cattail bunch";
                case ALOE:          return "the aloe vera on the slope";
                case DYNAMITE:      return "the dynamite - three fixed spots";
                case CAMPFIRE:      return "what the campfire puts out - vanilla: glizzy and marshmallow";
                case CAMPFIRE_BP:   return "the one backpack lying at the campfire (not the one at the plane)";
                case NEST:          return "the nest that holds NestEgg in vanilla (Caldera)";
                case "Gloom Nest":  return "the nest that holds NestEgg_Raven in vanilla (Gloom)";
                case OTHER:         return "the catch-all. Empty by design since v2.42.0 - anything a future PEAK update adds shows up here first";
                // Sub-tabs without a case are handled by their parent. The kind is cut out after
                // the group name and its space: "Luggage Epic" gives "Epic". Children of any other
                // group, and unknown names, get the empty string.
                default:
                    if (Parent(cat) == LUGGAGE)
                        return "luggage of kind '" + cat.Substring(LUGGAGE.Length + 1) + "' - matched by object name";
                    if (Parent(cat) == VINES)
                        return cat.Substring(VINES.Length + 1) == "Spiky" ? "spiky vines (the ones that hurt to climb)" : "the ordinary jungle vines";
                    return "";
            }
        }

        /// <summary>
        /// A category is a group when it is Global or when KindsOf knows kinds for it. Plain single
        /// tabs such as Capybara or Beehive are not groups.
        /// </summary>
        internal static bool IsGroup(string cat)
        {
            if (cat == null) return false;
            if (string.Equals(cat, GLOBAL, System.StringComparison.OrdinalIgnoreCase)) return true;
            return KindsOf(cat) != null;
        }

        /// Name of the current map segment, or "?" when it can't be read.
        internal static string CurrentSegment()
        {
            // Any exception from the map handler, including one thrown before the scene has it, is
            // answered with "?" instead of being passed on.
            try
            {
                MapHandler mh = Singleton<MapHandler>.Instance;
                if (mh == null) return "?";
                return mh.GetCurrentSegment().ToString();
            }
            catch { return "?"; }
        }

        /// Remembers every spawner under a campfire root.
        internal static void NoteAtCampfire(GameObject campfireRoot)
        {
            try
            {
                if (campfireRoot == null) return;
                // The true argument also collects spawners on inactive children, so spawners that
                // are switched off at the time of the call are still noted.
                ISpawner[] all = campfireRoot.GetComponentsInChildren<ISpawner>(true);
                if (all == null) return;
                for (int i = 0; i < all.Length; i++)
                {
                    // A spawner that is not a Component has no instance ID and is skipped.
                    Component c = all[i] as Component;
                    if (c != null) AtCampfireIds.Add(c.GetInstanceID());
                }
            }
            catch { }
        }

        /// Noted under a campfire root, or has a Campfire among its parents.
        internal static bool IsAtCampfire(Component c)
        {
            try
            {
                if (c == null) return false;
                // The cheap set lookup runs first. GetComponentInParent also checks the object
                // itself, so a spawner on the campfire object counts as well.
                if (AtCampfireIds.Contains(c.GetInstanceID())) return true;
                return c.GetComponentInParent<Campfire>() != null;
            }
            catch { return false; }
        }

        /// A campfire bag prefab at a campfire goes to "Campfire Backpack"; anything else gets null.
        internal static string CampfireBagCat(Component c, string prefabName)
        {
            // Both conditions must hold. A "Fannypack" at a campfire gives "Campfire Backpack"; a
            // "Backpack" anywhere else gives null, so the caller has to choose another tab.
            if (prefabName == null || !CampfireBagPrefabs.Contains(prefabName)) return null;
            if (!IsAtCampfire(c)) return null;
            return CAMPFIRE_BP;
        }

        /// <summary>
        /// Records a prefab no tab claims. The set ignores case-insensitive duplicates and stops
        /// growing after 60 names; later names are dropped without notice.
        /// </summary>
        internal static void NoteOther(string what)
        {
            try { if (!string.IsNullOrEmpty(what) && SeenOther.Count < 60) SeenOther.Add(what); }
            catch { }
        }

        /// Prefabs no tab claims, at most 60 of them.
        internal static readonly SortedSet<string> SeenOther = new SortedSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// Name parts of nest objects. The raven names are checked first, because
        /// "EggNestRaven" also contains "EggNest".
        internal static readonly string[] NestRavenNames = { "EggNestRaven", "RavenNest" };
        internal static readonly string[] NestNormalNames = { "EggNest", "BirdNest" };

        /// <summary>
        /// Looks at the spawner's own transform and at most three parents. At each level the raven
        /// names are tried first, so a name containing both patterns resolves to "Gloom Nest".
        /// Empty names are skipped. The result is null when nothing matches within those four
        /// levels or when an exception occurs.
        /// </summary>
        internal static string NestCatOf(Spawner s)
        {
            try
            {
                if (s == null) return null;
                Transform t = s.transform;
                for (int up = 0; up < 4 && t != null; up++, t = t.parent)
                {
                    string nm = t.name;
                    if (string.IsNullOrEmpty(nm)) continue;
                    for (int k = 0; k < NestRavenNames.Length; k++)
                        if (nm.IndexOf(NestRavenNames[k], System.StringComparison.OrdinalIgnoreCase) >= 0) return "Gloom Nest";
                    for (int k = 0; k < NestNormalNames.Length; k++)
                        if (nm.IndexOf(NestNormalNames[k], System.StringComparison.OrdinalIgnoreCase) >= 0) return NEST;
                }
            }
            catch { }
            return null;
        }

        /// A group's "(all)" label: "Luggages (all)", "Vines (all)", else the group
        /// name followed by " (all)".
        internal static string GroupAllLabel(string group)
        {
            // Only Luggage and Vines get custom labels; for example Mesa becomes "Mesa (all)".
            if (string.Equals(group, LUGGAGE, System.StringComparison.OrdinalIgnoreCase)) return "Luggages (all)";
            if (string.Equals(group, VINES, System.StringComparison.OrdinalIgnoreCase)) return "Vines (all)";
            return group + " (all)";
        }

        /// The sub-categories a group contains, or null for a plain category.
        internal static string[] KindsOf(string group)
        {
            // Case-insensitive match on the exact group name. Both "mesa" and "Mesa" return
            // MesaKinds, while a sub-tab such as "Mesa Idol" returns null.
            if (string.Equals(group, LUGGAGE, System.StringComparison.OrdinalIgnoreCase)) return LuggageKinds;
            if (string.Equals(group, VINES, System.StringComparison.OrdinalIgnoreCase)) return VineKinds;
            if (string.Equals(group, PLANECRASH, System.StringComparison.OrdinalIgnoreCase)) return PlaneCrashKinds;
            if (string.Equals(group, WALLOBJ, System.StringComparison.OrdinalIgnoreCase)) return WallKinds;
            if (string.Equals(group, GUIDEPAGES, System.StringComparison.OrdinalIgnoreCase)) return GuidePageKinds;
            if (string.Equals(group, MESA, System.StringComparison.OrdinalIgnoreCase)) return MesaKinds;
            if (string.Equals(group, GLOOM, System.StringComparison.OrdinalIgnoreCase)) return GloomKinds;
            if (string.Equals(group, CAMPFIRE_GRP, System.StringComparison.OrdinalIgnoreCase)) return CampfireKinds;
            if (string.Equals(group, SHORE, System.StringComparison.OrdinalIgnoreCase)) return ShoreKinds;
            return null;
        }

        /// Which group a category belongs to, or null if it is top-level.
        /// The LONGEST matching group name wins - otherwise "Shore Plane Crash" was
        /// claimed by "Shore" first, which then owned every plane crash row.
        internal static string Parent(string cat)
        {
            // This check is case-sensitive, so only the exact "Global" is treated as the root.
            if (cat == null || cat == GLOBAL) return null;
            string best = null;
            for (int i = 0; i < GroupNames.Length; i++)
            {
                string g = GroupNames[i];
                // A group is never its own parent; the group name itself is matched only when
                // followed by a space.
                if (string.Equals(cat, g, System.StringComparison.OrdinalIgnoreCase)) continue;
                // Trace for "Shore Plane Crash Compass": both "Shore " and "Shore Plane Crash "
                // match, and the longer one wins. Walking up from there gives Shore Plane Crash,
                // then Shore, then Global, then null.
                if (cat.StartsWith(g + " ", System.StringComparison.OrdinalIgnoreCase))
                    if (best == null || g.Length > best.Length) best = g;
            }
            // A category matching no group, such as "Trees" or "Capybara", gets Global and never
            // null. Lookups therefore always end at Global.
            return best ?? GLOBAL;
        }

        /// Whether the category itself is set to vanilla.
        internal static bool IsVanilla(string cat) { return cat != null && VanillaCats.Contains(cat); }

        /// Whether a tab gets its own spot count.
        internal static bool HasSpots(string cat)
        {
            // A tab gets no spot count when it is a single-item tab, any Luggage tab, or the
            // Statue.
            if (cat == null) return false;
            // One fixed item, one fixed card - a spot count has nothing to act on.
            if (IsSingleItemTab(cat)) return false;
            // The comparison with == works because Parent returns the constant from GroupNames and
            // not the caller's spelling.
            if (string.Equals(cat, LUGGAGE, System.StringComparison.OrdinalIgnoreCase) || Parent(cat) == LUGGAGE) return false;
            if (string.Equals(cat, STATUE, System.StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// Tabs with fixed spots, each holding one fixed item.
        internal static bool IsSingleItemTab(string cat)
        {
            if (cat == null) return false;
            if (string.Equals(cat, CAPY, System.StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(cat, FLAREBOX, System.StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(cat, BEEHIVE, System.StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(cat, IDOL, System.StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(cat, CONCH, System.StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(cat, ALOE, System.StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(cat, DYNAMITE, System.StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(cat, EARLYWORM, System.StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(cat, CATTAIL, System.StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(cat, CAMPFIRE_BP, System.StringComparison.OrdinalIgnoreCase)) return true;
            // Shore itself counts as single-item, although its sub-tabs Conch and Plane Crash are
            // tested separately.
            if (string.Equals(cat, SHORE, System.StringComparison.OrdinalIgnoreCase)) return true;
            // Plane crash tab has nine fixed spots - a spot slider on its subs says nothing.
            if (string.Equals(cat, PLANECRASH, System.StringComparison.OrdinalIgnoreCase) || Parent(cat) == PLANECRASH) return true;
            // The rock-face group works the same way - one fixed card per kind.
            if (string.Equals(cat, WALLOBJ, System.StringComparison.OrdinalIgnoreCase) || Parent(cat) == WALLOBJ) return true;
            return false;
        }

        /// Sets a category to vanilla or back; a group takes all its children along.
        internal static void SetVanilla(string cat, bool vanilla)
        {
            // A group also flags or unflags every descendant, not just its direct kinds. For
            // Global this means every entry in All.
            if (cat == null) return;
            if (vanilla) VanillaCats.Add(cat); else VanillaCats.Remove(cat);
            if (!IsGroup(cat)) return;
            foreach (string child in ChildrenOf(cat))
            {
                if (vanilla) VanillaCats.Add(child); else VanillaCats.Remove(child);
            }
        }

        /// Saves before format 2 only stored the group itself: tick all its children,
        /// unless the saved set already holds one of them.
        internal static void ExpandVanillaGroups(int formatVersion, HashSet<string> seen)
        {
            // Format 2 and later saves already list children, so they are left unchanged.
            if (formatVersion >= 2) return;
            // Groups are gathered into a separate list first, because adding children to
            // VanillaCats while looping over it would throw an exception.
            var groups = new List<string>();
            foreach (string c in VanillaCats)
                if (IsGroup(c)) groups.Add(c);
            foreach (string g in groups)
            {
                var kids = ChildrenOf(g);
                bool real = false;
                // If the save lists even one child of the group, the saved children are taken as
                // they are and the group is not expanded.
                if (seen != null) foreach (string k in kids) if (seen.Contains(k)) { real = true; break; }
                if (real) continue;
                foreach (string k in kids) VanillaCats.Add(k);
            }
        }

        /// Vanilla tri-state. A plain category is On or Off; a group is Off when it and
        /// all its children are vanilla, On when none are, else Partial.
        internal static VanState StateOf(string cat)
        {
            // A null name reads as On, meaning not vanilla.
            if (cat == null) return VanState.On;
            bool parentVan = VanillaCats.Contains(cat);
            // Global has no kinds, so it gets only On or Off here, based on its own flag.
            if (KindsOf(cat) == null) return parentVan ? VanState.Off : VanState.On;
            int on = 0, total = 0;
            // Counts descendants at any depth. Shore, for example, covers its 2 own tabs plus the
            // 9 plane crash kinds, so total is 11.
            foreach (string ch in ChildrenOf(cat)) { total++; if (VanillaCats.Contains(ch)) on++; }
            if (total == 0) return parentVan ? VanState.Off : VanState.On;
            // Off requires the group itself and every child to be flagged. With Mesa flagged and 2
            // of its 4 kinds flagged, neither test holds, and the result is Partial.
            if (on == total && parentVan) return VanState.Off;
            if (on == 0 && !parentVan) return VanState.On;
            return VanState.Partial;
        }

        // The ceiling for weights, shared by every path that clamps them.
        internal const int MAX_WEIGHT = 20;
        /// <summary>
        /// Makes a tab custom and fills it with a clamped default: 25 becomes 20, and -3 becomes 0.
        /// Items that already have a value keep it, so calling this again changes nothing for them.
        /// </summary>
        internal static void ApplyDefaultTo(string cat, int def)
        {
            def = Mathf.Clamp(def, 0, MAX_WEIGHT);
            Custom.Add(cat);
            Dictionary<string, int> dict;
            if (!W.TryGetValue(cat, out dict)) { dict = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase); W[cat] = dict; }
            // Every known item on that tab gets the default unless it already has a value.
            foreach (string p in Core.NameOfId.Values)
                if (!dict.ContainsKey(p)) dict[p] = def;
        }

        /// Applies the deferred tab defaults once the item names are known.
        internal static void FlushPendingDefaults()
        {
            // Pending defaults stay queued until some item names are known. Calling this early
            // therefore does nothing and loses nothing.
            if (PendingDef.Count == 0 || Core.NameOfId.Count == 0) return;
            // Work on a copy and clear first, so a re-entrant call can't modify the
            // dictionary while it is being walked.
            var done = new List<KeyValuePair<string,int>>(PendingDef);
            PendingDef.Clear();
            foreach (var kv in done) ApplyDefaultTo(kv.Key, kv.Value);
            // Logs only the number of defaults applied, not the tab names.
            Plugin.Log.LogInfo("[ELTATEC] " + done.Count + " deferred tab default(s) applied.");
        }

        /// The pool a spawner holds at runtime, read through GetSpawnPool when the game
        /// has it, else the serialized field.
        internal static SpawnPool PoolOfSpawner(Spawner s)
        {
            // A null spawner gives pool value 0, which OfPool sends to Other.
            if (s == null) return (SpawnPool)0;
            try
            {
                // The reflection lookup runs only once. The flag is kept separately from the
                // result, so a missing method is not searched for again on every call.
                if (!_getSpawnPoolTried)
                {
                    _getSpawnPoolTried = true;
                    _getSpawnPool = typeof(Spawner).GetMethod(
                        "GetSpawnPool", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                // If the call throws, the catch below lets the code fall through to the serialized
                // field.
                if (_getSpawnPool != null) return (SpawnPool)_getSpawnPool.Invoke(s, null);
            }
            catch { }
            return s.spawnPool;
        }

        /// <summary>
        /// The cached GetSpawnPool method, or null when the spawner type has none.
        /// </summary>
        private static MethodInfo _getSpawnPool;
        /// <summary>
        /// Set on the first PoolOfSpawner call, even if that lookup finds nothing.
        /// </summary>
        private static bool _getSpawnPoolTried;

        /// The tab a spawn pool belongs to.
        internal static string OfPool(SpawnPool p)
        {
            // Each listed pool value maps to one tab. Any value not listed, including 0, lands on
            // Other. Luggage pools return the group, and OfLuggage picks the kind.
            switch (p)
            {
                case (SpawnPool)64: case (SpawnPool)128: case (SpawnPool)512: case (SpawnPool)8388608: return "Trees";
                case (SpawnPool)8: case (SpawnPool)16: return "Bushes";
                case (SpawnPool)256: return "Vines Jungle";
                case (SpawnPool)32: return "Vines Spiky";
                // pool 4 is not a vine - it is the ground mushrooms.
                case (SpawnPool)4: return "Mushroom Clusters";
                case (SpawnPool)1024: case (SpawnPool)2048: case (SpawnPool)4096: case (SpawnPool)8192:
                case (SpawnPool)16384: case (SpawnPool)32768: case (SpawnPool)65536:
                case (SpawnPool)16777216: case (SpawnPool)67108864: case (SpawnPool)268435456:
                case (SpawnPool)536870912: case (SpawnPool)1073741824: return LUGGAGE;
                case (SpawnPool)131072: return STATUE;
                case (SpawnPool)4194304: return CACTUS;
                case (SpawnPool)33554432: return CAMPFIRE;
                case (SpawnPool)262144: return NEST;
                case (SpawnPool)524288: return "Guidebook-Pages Beach";
                case (SpawnPool)1048576: return "Guidebook-Pages Tropics";
                case (SpawnPool)2097152: return "Guidebook-Pages Alpine";
                default: return OTHER;
            }
        }

        /// One card per KIND of luggage instead of one per luggage OBJECT.
        /// The object tells us its kind by name.
        internal static string OfLuggage(Luggage l)
        {
            try
            {
                // A null luggage gives the group tab; so does any exception and any name without a
                // known kind.
                if (l == null) return LUGGAGE;
                // RespawnChest is checked before the name, so the revive chest always goes to the
                // Statue tab.
                if (l is RespawnChest) return STATUE;
                if (l is LuggageCursed) return "Luggage " + KIND_ANCIENT; // cursed luggage counts as ancient, whatever its name
                string nm = l.gameObject != null ? l.gameObject.name : null;
                if (!string.IsNullOrEmpty(nm))
                    foreach (string k in LuggageKinds)
                        if (nm.IndexOf(LUGGAGE + k, System.StringComparison.OrdinalIgnoreCase) >= 0) return LUGGAGE + " " + k;
            }
            catch { }
            return LUGGAGE;
        }

        /// A spawner sits on a capybara when a Capybara is among its parents, or when
        /// one of its first four transforms carries a capybara name hint.
        internal static bool IsCapybara(Spawner s)
        {
            try
            {
                if (s == null) return false;
                // A Capybara component on the spawner or any parent settles the question before
                // the names are checked.
                if (s.GetComponentInParent<Capybara>() != null) return true;
                Transform t = s.transform;
                // The name check covers the spawner's own transform and three parents. A hint such
                // as "Capy" matches anywhere in a name, ignoring case.
                for (int up = 0; up < 4 && t != null; up++, t = t.parent)
                    foreach (string h in CapyNameHints)
                        if (t.name.IndexOf(h, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            } catch { }
            return false;
        }

        /// The effective weight of an item on a tab.
        internal static int Of(string cat, string item)
        {
            // A category's OWN value wins, then the parent group's - a group value only lands on children
            // that have NO own value.
            for (string c = cat; c != null; c = Parent(c))
            {
                Dictionary<string, int> dict;
                int v;
                // The first tab in the chain that is custom and holds the item decides. A tab that
                // is custom but lacks the item lets the search continue to its parent.
                if (Custom.Contains(c) && W.TryGetValue(c, out dict) && dict.TryGetValue(item, out v))
                    // A blocked item stays at 0, even on a custom tab.
                    return Weights.IsBlocked(item) ? 0 : v;
            }
            // No tab on the chain holds the item, so the value comes from Weights with 1 as its
            // fallback argument.
            return Weights.Of(item, 1);
        }

        /// Amount per prefab. Same own-then-parent lookup as Of.
        internal static float AmountOf(string cat)
        {
            float v;
            // The chain ends at Global, so a Global entry is found here too. The Amount
            // initializer gives Luggage 3, so "Luggage Big" with no own entry reads 3.
            for (string c = cat; c != null; c = Parent(c))
                if (Amount.TryGetValue(c, out v)) return Mathf.Clamp(v, 0.5f, SPOTS_MAX);
            if (Amount.TryGetValue(GLOBAL, out v)) return Mathf.Clamp(v, 0.5f, SPOTS_MAX);
            // Used when no amount is stored on the chain at all.
            return 1f;
        }

        /// Scales a raw vanilla weight onto the 0 to MAX_WEIGHT range.
        internal static int ScaleVanilla(int raw)
        {
            // Thresholds are checked from the top down, so the first bound met decides: raw 40
            // gives 8, raw 5 gives 1, raw 150 gives 20, and zero or negative gives 0.
            if (raw >= 100) return MAX_WEIGHT;
            if (raw >= 50) return 12;
            if (raw >= 35) return 8;
            if (raw >= 20) return 5;
            if (raw >= 15) return 4;
            if (raw >= 6) return 2;
            if (raw >= 1) return 1;
            return 0;
        }

        /// On "Global" the value goes to the user weights and every tab's own value for
        /// that item is dropped. On a group, the children's own values for it are dropped.
        internal static void Set(string cat, string item, int v)
        {
            // The value is clamped first, so 30 is stored as 20 and -1 as 0.
            v = Mathf.Clamp(v, 0, MAX_WEIGHT);
            // Global writes to the user weights and removes the item from every tab's dictionary,
            // custom or not. The early return keeps Global out of Custom.
            if (cat == GLOBAL) { Weights.User[item] = v; foreach (var kv in W) kv.Value.Remove(item); return; }
            // A group value has to reach every child, so the children lose their own value for this item.
            if (IsGroup(cat))
                foreach (string child in ChildrenOf(cat)) { Dictionary<string, int> ck; if (W.TryGetValue(child, out ck)) ck.Remove(item); }
            // Marking the tab custom is required; without it, Of would skip this tab's entry.
            Custom.Add(cat);
            Dictionary<string, int> dict;
            if (!W.TryGetValue(cat, out dict)) { dict = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase); W[cat] = dict; }
            dict[item] = v;
        }

        /// <summary>
        /// Returns every descendant in All order, never the group itself. For Global this is every
        /// other entry, whether or not it has a parent.
        /// </summary>
        private static List<string> ChildrenOf(string group)
        {
            var res = new List<string>();
            foreach (string c in All)
            {
                // Skips the entry exactly equal to the group; this comparison is case-sensitive.
                if (c == group) continue;
                if (group == GLOBAL) { res.Add(c); continue; }
                // Walks the whole parent chain, so grandchildren count too: "Shore Plane Crash
                // Compass" is a child of Shore.
                for (string p = Parent(c); p != null; p = Parent(p))
                    if (string.Equals(p, group, System.StringComparison.OrdinalIgnoreCase)) { res.Add(c); break; }
            }
            return res;
        }

        // ---- Spot count ----
        //
        // One value per category. Steps of 0.25 below 1, 0.5 from there on,
        // between SPOTS_MIN and SPOTS_MAX.

        internal static readonly Dictionary<string, float> Spots = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);

        // Amount per category: own value, else the nearest ancestor's, else Global, else 1.
        // Luggage starts at 3.
        internal static readonly Dictionary<string, float> Amount = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase) { { LUGGAGE, 3f } };
        /// <summary>
        /// The lowest spot value; it is also the step size below 1.
        /// </summary>
        internal const float SPOTS_MIN = 0.25f;
        /// <summary>
        /// The highest value for both spot counts and amounts.
        /// </summary>
        internal const float SPOTS_MAX = 10f;
        /// <summary>
        /// Shows up to two decimals with no trailing zeros: 0.25 prints as "0.25", 1.5 as "1.5",
        /// and 2 as "2".
        /// </summary>
        internal const string SPOTS_FMT = "0.##";

        /// <summary>
        /// Snaps to quarters below 1 and to halves from 1 on, then clamps the result. 0.6 becomes
        /// 0.5, 2.3 becomes 2.5, 0.1 becomes 0 and is then clamped to 0.25, and 12 becomes 10.
        /// </summary>
        internal static float SnapSpots(float v)
        {
            v = v < 1f ? Mathf.Round(v * 4f) / 4f : Mathf.Round(v * 2f) / 2f;
            return Mathf.Clamp(v, SPOTS_MIN, SPOTS_MAX);
        }

        /// One step up or down: 0.25 below 1, else 0.5.
        internal static float SpotsStep(float v, int dir)
        {
            // At exactly 1, a step down uses the quarter step (1 becomes 0.75), while a step up
            // uses the half step (1 becomes 1.5). Both ends stop at the clamp.
            if (dir < 0) return SnapSpots(v <= 1f ? v - SPOTS_MIN : v - 0.5f);
            return SnapSpots(v < 1f ? v + SPOTS_MIN : v + 0.5f);
        }

        /// <summary>
        /// Own value, then the nearest ancestor's, then Global, and finally the plugin's CountMul
        /// setting. All are clamped to the spot range, and 1 is used if reading the setting throws.
        /// </summary>
        internal static float SpotsOf(string cat)
        {
            float v;
            for (string c = cat; c != null; c = Parent(c))
                if (Spots.TryGetValue(c, out v)) return Mathf.Clamp(v, SPOTS_MIN, SPOTS_MAX);
            if (Spots.TryGetValue(GLOBAL, out v)) return Mathf.Clamp(v, SPOTS_MIN, SPOTS_MAX);
            try { return Mathf.Clamp(Plugin.CountMul.Value, SPOTS_MIN, SPOTS_MAX); } catch { return 1f; }
        }

        internal static void SetSpots(string cat, float v)
        {
            // The value is snapped before storing, so stored spot counts always lie on the step
            // grid.
            v = SnapSpots(v);
            // A group's own value has to land on every child, so the children lose theirs.
            if (IsGroup(cat))
                foreach (string child in ChildrenOf(cat)) Spots.Remove(child);
            Spots[cat] = v;
            // Global is also written back to CountMul, so SpotsOf's last fallback agrees with it.
            if (cat == GLOBAL) { try { Plugin.CountMul.Value = v; } catch { } }
        }

        internal static void SetAmount(string cat, float v)
        {
            // Rounds to half steps and clamps: 2.3 becomes 2.5, and 0.2 becomes 0, then 0.5. As
            // with spots, a group clears its descendants' own amounts.
            v = Mathf.Clamp(Mathf.Round(v * 2f) / 2f, 0.5f, SPOTS_MAX);
            if (IsGroup(cat))
                foreach (string child in ChildrenOf(cat)) Amount.Remove(child);
            Amount[cat] = v;
        }

        // ---- Renames / migration ----
        //
        // One map of old category names to new ones. Loaders run their categories
        // through Migrate.
        internal static readonly Dictionary<string, string> RenamedCats = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Revive-Statue",   "Campfire Statue" },
            { "Revive Statue",   "Campfire Statue" },
            { "Ancient Idol",    "Mesa Idol" },
            { "Aloe Vera",       "Mesa Aloe Vera" },
            { "Conch",           "Shore Conch" },
            { "Nest",            "NestCaldera" },
            { "Flare-Box",       "Flare Box" },
            { "Rest",            "Other" },
            { "Spiky Vines",     "Vines Spiky" },
            { "Backpack",        "Shore Plane Crash Backpack" },
            { "Bing Bong",       "Shore Plane Crash Bing Bong" },
            { "Wall-Objects",            "Wall Object" },
            { "Wall-Objects Shelf Shroom", "Wall Object Shelf Shroom" },
            { "Wall-Objects Puff Shroom",  "Wall Object Puff Shroom" },
            { "Wall-Objects Warp Fungus", "Wall Object Warp Fungus" },
            { "Wall-Objects Magic Bean",  "Wall Object Magic Bean" },
            { "Cactus",          "Mesa Cactus" },
            { "Dynamite",        "Mesa Dynamite" },
            { "Early Worm",      "Gloom Early Worm" },
            { "Cattail",         "Gloom Cattail" },
            { "CF Backpack",     "Campfire Backpack" },
        };

        /// Renamed name prefixes: "Plane Crash" became "Shore Plane Crash". The first
        /// match wins, and the suffix is kept ("Plane Crash Compass" -> "Shore Plane Crash Compass").
        internal static readonly string[][] RenamedPrefixes = { new[] { "Plane Crash", "Shore Plane Crash" } };

        /// <summary>
        /// Runs a single pass and never migrates its own result again. An exact old name is tried
        /// first, then a renamed prefix; an unknown or current name comes back unchanged.
        /// </summary>
        internal static string Migrate(string cat)
        {
            if (cat == null) return null;
            string renamed;
            // Exact renames come first, so the old top-level "Backpack" tab becomes the plane
            // crash Backpack and not a campfire tab.
            if (RenamedCats.TryGetValue(cat, out renamed)) return renamed;
            foreach (string[] pair in RenamedPrefixes)
            {
                if (string.Equals(cat, pair[0], System.StringComparison.OrdinalIgnoreCase)) return pair[1];
                // The suffix keeps its leading space: "Plane Crash Compass" becomes "Shore Plane
                // Crash" plus " Compass". A name already starting with "Shore Plane Crash" does
                // not match and stays as it is.
                if (cat.StartsWith(pair[0] + " ", System.StringComparison.OrdinalIgnoreCase)) return pair[1] + cat.Substring(pair[0].Length);
            }
            return cat;
        }
    }
}
