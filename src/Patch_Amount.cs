/*
 * Adds extra loot to spawners according to per-category amounts, and widens or narrows the berry
 * and mushroom count ranges of nature spawners for a single call. For a Spawner.SpawnItems call,
 * Patch_AmountBase's Prefix picks the category for luggage, capybaras and nests. It stores that
 * category in __state and in the thread-static Ctx.MixCat, stamped with the frame. The Postfix
 * clears MixCat, arms Magic Beans and then instantiates extra items over the spawn spots through
 * Photon. Patch_AmountNature's Prefix saves the spawner's original Vector2 range in __state and
 * swaps in a scaled range, and the Postfix writes it back. Both patches use a Finalizer so that
 * Ctx is cleared even when the original method throws, because the Postfix does not run in that
 * case.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using HarmonyLib;

namespace SeldaVel
{
    // ====================================================================
    //  MENGE - zusaetzliche Items je Kategorie nach Spawner.SpawnItems.
    //  Die Kategorie fuer den Mix-Wuerfel wird im Prefix in Ctx gelegt
    //  und im Postfix/Finalizer wieder geleert.
    // ====================================================================
    [HarmonyPatch(typeof(Spawner), nameof(Spawner.SpawnItems))]
    static class Patch_AmountBase
    {
        /// <summary>
        /// Upper bound on extra items per SpawnItems call, whatever the amount or spot count.
        /// </summary>
        const int HARD_CAP = 60;
        /// <summary>
        /// Vertical clearance added to both the renderer top and the spot floor in TopOf.
        /// </summary>
        const float BEAN_CLEAR = 0.3f;
        /// <summary>
        /// Highest a bean may start above its spawn spot, so very tall bounds cannot place it far
        /// above the spawner.
        /// </summary>
        const float BEAN_CAP = 5f;
        /// <summary>
        /// SuperBeanCount is clamped into BEANS_MIN..BEANS_MAX before beans are placed.
        /// </summary>
        internal const int BEANS_MIN = 1;
        internal const int BEANS_MAX = 5;

        /// <summary>Kategorie eines Spawners: Gepaeck, Capybara, Lagerfeuer-Beutel, bekanntes
        /// Vanilla-Prefab oder sonst die Kategorie seines Pools.</summary>
        internal static string CatOfSpawner(Spawner s)
        {
            // Luggage is tested first, so a luggage spawner never reaches the capybara, bag or
            // pool checks.
            if (s is Luggage lg) return Cats.OfLuggage(lg);
            if (Cats.IsCapybara(s)) return "Capybara";
            try
            {
                if (s.spawnedObjectPrefab != null)
                {
                    // The campfire bag check runs before the vanilla prefab lookup, so a bag
                    // category wins over the prefab's usual category.
                    string bag = Cats.CampfireBagCat(s, s.spawnedObjectPrefab.name);
                    if (bag != null) return bag;
                }
                if (s.spawnedObjectPrefab != null &&
                    Cats.ByVanillaPrefab.TryGetValue(s.spawnedObjectPrefab.name, out string c)) return c;
            }
            catch { }
            // Also reached when one of the lookups above throws, because the catch swallows the
            // error and falls through to the pool category.
            return Cats.OfPool(Cats.PoolOfSpawner(s));
        }

        /// <summary>Beobachten: jeder NICHT erkannte Spawner gibt Name+Eltern+Segment her.
        /// Pro Spawner nur einmal je Segment.</summary>
        static readonly HashSet<string> _restSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The key is name|parent|segment, and HashSet.Add returns false for a repeat, so each
        /// combination is logged once while the set lives. The grandparent is logged but is not
        /// part of the key.
        /// </summary>
        static void NoteRest(Spawner s)
        {
            try
            {
                string name = s.gameObject != null ? s.gameObject.name : "?";
                Transform par = s.transform != null ? s.transform.parent : null;
                string parent = par != null ? par.name : "-";
                string gp = par != null && par.parent != null ? par.parent.name : "-";
                string seg = Cats.CurrentSegment();
                string key = name + "|" + parent + "|" + seg;
                if (!_restSeen.Add(key)) return;
                Obs.Say("[ELTATEC-REST] " + s.GetType().Name + " obj=" + name + " eltern=" + parent + " / " + gp + " seg=" + seg + " mode=" + s.spawnMode + " pool=" + s.spawnPool);
            }
            catch { }
        }

        /// <summary>Die OBERKANTE des Spawners (renderer.bounds.max.y) plus Abstand, begrenzt auf
        /// hoechstens BEAN_CAP ueber dem Spawnpunkt.</summary>
        static float TopOf(Spawner s, Transform spot)
        {
            try
            {
                // The true argument includes inactive children, so hidden meshes still widen the
                // bounds.
                var rs = s.GetComponentsInChildren<Renderer>(true);
                if (rs != null && rs.Length > 0)
                {
                    Bounds b = rs[0].bounds;
                    for (int i = 1; i < rs.Length; i++) if (rs[i] != null) b.Encapsulate(rs[i].bounds);
                    float top = b.max.y + BEAN_CLEAR;
                    float floor = spot.position.y + BEAN_CLEAR;
                    // Example: spot y=10 and bounds top 12 give 12.3, inside 10.3..15. A bounds
                    // top of 20 is clamped to 15.
                    return Mathf.Clamp(top, floor, spot.position.y + BEAN_CAP);
                }
            }
            catch { }
            // Used when there are no renderers or when reading the bounds throws.
            return spot.position.y + 0.9f;   // ohne Renderer: feste Schwebehoehe
        }

        /// <summary>
        /// True only for a non-RespawnChest Luggage with SuperBean enabled, when neither "Luggage"
        /// as a whole nor this luggage's own category is set to vanilla. Any exception yields
        /// false.
        /// </summary>
        internal static bool BeanModeApplies(Spawner s)
        {
            try
            {
                if (!Plugin.SuperBean.Value) return false;
                Luggage lg = s as Luggage;
                if (lg == null || lg is RespawnChest) return false;
                if (Cats.IsVanilla("Luggage")) return false;
                if (Cats.IsVanilla(Cats.OfLuggage(lg))) return false;  // dieser Gepaeck-Typ steht auf vanilla
                return true;
            }
            catch { return false; }
        }

        /// <summary>Eine Bohne scharf machen: als ruhend markieren, nicht-kinematisch setzen und
        /// mit einem zufaelligen Stoss nach oben anschieben.</summary>
        internal static bool ArmBean(PhotonView pv)
        {
            try
            {
                if (pv == null) return false;
                MagicBean bean = pv.GetComponent<MagicBean>();
                if (bean == null) return false;
                Item item = pv.GetComponent<Item>();
                if (item == null) return false;
                // The IsDormant flag is set, then the buffered RPC makes the item non-kinematic
                // for all current players and for players who join later.
                bean.GetData<OptionableBoolItemData>(DataEntryKey.IsDormant).HasData = true;
                pv.RPC("SetKinematicRPC", RpcTarget.AllBuffered,
                    false, item.transform.position, item.transform.rotation);
                // Y is fixed at 1.2 while x and z lie in -1..1, so the push always points upward.
                // Example: (1, 1.2, 1) normalizes to about (0.54, 0.65, 0.54).
                Vector3 dir = new Vector3(UnityEngine.Random.Range(-1f, 1f), 1.2f, UnityEngine.Random.Range(-1f, 1f)).normalized;
                // The force is clamped into 0..BEAN_FORCE_MAX, so a negative config value gives no
                // push.
                pv.RPC("ApplyForceRPC", RpcTarget.AllBuffered,
                    dir * Mathf.Clamp(Plugin.BeanForce.Value, 0f, Plugin.BEAN_FORCE_MAX),
                    UnityEngine.Random.onUnitSphere * 40f);
                return true;
            }
            catch { return false; }
        }


        /// <summary>
        /// First arms every bean already in the spawn result, then places up to SuperBeanCount new
        /// beans above the spawn spots. Any error is logged.
        /// </summary>
        private static void SuperBean(Spawner s, List<Transform> spawnSpots, List<PhotonView> spawned)
        {
            try
            {
                if (!BeanModeApplies(s)) return;

                // 1) Bohnen, die bereits aus dem Loot-Pool gezogen wurden:
                int fromLoot = 0;
                // ArmBean returns false for anything without MagicBean and Item components, so
                // only real beans are counted.
                for (int i = 0; i < spawned.Count; i++) if (ArmBean(spawned[i])) fromLoot++;

                // 2) Zusaetzliche Bohnen ueber den Spawnpunkten; der Mix-Wuerfel ist dabei ausgesetzt.
                int want = Mathf.Clamp(Plugin.SuperBeanCount.Value, BEANS_MIN, BEANS_MAX);
                int armed = 0;
                string cat = Ctx.MixCat;
                // MixCat is cleared while the beans are instantiated, and the finally block puts
                // the spawner's category back even if instantiation throws.
                Ctx.MixCat = null;
                try
                {
                    for (int i = 0; i < want; i++)
                    {
                        // The spots are used in turn via the modulo. Example: 3 spots and 5 beans
                        // use spots 0,1,2,0,1. With no spots the spawner's own transform is used.
                        Transform spot = (spawnSpots != null && spawnSpots.Count > 0)
                            ? spawnSpots[i % spawnSpots.Count] : s.transform;
                        if (spot == null) continue;
                        // X and z get ±0.25 of jitter, while the height comes from TopOf so the
                        // bean starts above the spawner's mesh.
                        Vector3 p = new Vector3(spot.position.x + UnityEngine.Random.Range(-0.25f, 0.25f),
                                                TopOf(s, spot),
                                                spot.position.z + UnityEngine.Random.Range(-0.25f, 0.25f));
                        var go = PhotonNetwork.InstantiateItemRoom("MagicBean", p, spot.rotation, true);
                        if (go == null) continue;
                        PhotonView pv = go.GetComponent<PhotonView>();
                        if (pv != null && ArmBean(pv)) armed++;
                    }
                }
                finally { Ctx.MixCat = cat; }

                if (armed > 0 || fromLoot > 0)
                {
                    Obs.Say("[ELTATEC-BEAN] " + armed + " Magic Bean(s) gelegt" +
                              (fromLoot > 0 ? " (+" + fromLoot + " aus dem Loot)" : "") + " bei " +
                              (s.gameObject != null ? s.gameObject.name : "?") + " - sie pflanzen sich beim Aufkommen.");
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[ELTATEC] SuperBean: " + e); }
        }

        /// <summary>
        /// __state carries the category to the Postfix and Finalizer. When it is null, this Prefix
        /// did not set MixCat.
        /// </summary>
        private static void Prefix(Spawner __instance, out string __state)
        {
            __state = null;
            try
            {
                if (!Plugin.Active || !Plugin.RandomizePools.Value) return;
                if (__instance == null) return;
                bool isCapy = Cats.IsCapybara(__instance);
                Luggage lug = __instance as Luggage;
                // Nester: nur fuer Spawner, die weder Capybara noch Gepaeck sind.
                string nest = (isCapy || lug != null) ? null : Cats.NestCatOf(__instance);
                if (nest == null)
                {
                    // When no nest matched, everything except capybaras and non-RespawnChest
                    // luggage leaves here.
                    if (!isCapy && (lug == null || lug is RespawnChest)) return;
                }
                string cat = nest != null ? nest : (isCapy ? "Capybara" : Cats.OfLuggage(lug));
                if (Cats.IsVanilla(cat)) return;        // vanilla: NIE anfassen
                // Luggage and capybara categories must also appear in Cats.Custom. Nest categories
                // skip this test.
                if (nest == null && !Cats.Custom.Contains(cat)) return;
                __state = cat;
                Ctx.MixCat = cat;
                Ctx.MixFrame = Time.frameCount;
            }
            catch { Ctx.MixCat = null; }
        }

        /// <summary>
        /// Runs only with a thrown exception in mind. Returning __exception unchanged lets Harmony
        /// rethrow it after MixCat is cleared.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Spawner __instance, string __state)
        {
            try { if (__exception != null && __state != null) Ctx.MixCat = null; } catch { }
            return __exception;
        }

        private static void Postfix(Spawner __instance, List<Transform> spawnSpots, List<PhotonView> __result, string __state)
        {
            // Cleared before any early return, so the category from the Prefix never outlives this
            // call.
            if (__state != null) Ctx.MixCat = null;
            try
            {
                if (!Plugin.Active || !Plugin.RandomizePools.Value) return;
                if (__instance == null) return;
                // This also rules out a modulo by zero in the loop below.
                if (spawnSpots == null || spawnSpots.Count == 0) return;     // nichts zum Streuen / leeres Modulo
                if (__result == null) return;

                // Beans are handled before the amount check, so they appear even when the category
                // amount is 1.
                SuperBean(__instance, spawnSpots, __result);

                // The category is derived again here, not taken from __state, so spawners the
                // Prefix skipped can still get extra items.
                string cat = CatOfSpawner(__instance);
                if (cat == "Other") { NoteRest(__instance); Cats.NoteOther(__instance.GetType().Name); }
                if (Cats.IsVanilla(cat)) return;
                float amt = Cats.AmountOf(cat);
                // Amounts of 1 or less add nothing. Amounts below 1 never remove items here.
                if (amt <= 1f)
                {
                    // Diagnose: Gepaeck, das trotz erhoehter Gepaeck-Menge ohne Zusatz bleibt.
                    if (__instance is Luggage && Cats.AmountOf("Luggage") > 1f)
                        Obs.Say("[ELTATEC-MENGE!] " + __instance.GetType().Name + " (\"" +
                                  (__instance.gameObject != null ? __instance.gameObject.name : "?") +
                                  "\") wurde als \"" + cat + "\" eingeordnet, Menge " + amt +
                                  " - obwohl Gepäck auf x" + Cats.AmountOf("Luggage") + " steht.");
                    return;
                }

                // Example: amt 2.5 with 4 spots gives round(1.5*4)=6 extras. Amt 1.1 with 5 spots
                // gives RoundToInt(0.5)=0, which returns at the next line.
                int extra = Mathf.Min(Mathf.RoundToInt((amt - 1f) * spawnSpots.Count), HARD_CAP);
                if (extra <= 0) return;

                int added = 0;
                // Prefab names of items already in the result (the "(Clone)" of an instance cut
                // off), compared case-insensitively, so extras prefer prefabs not yet present.
                HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each entry has its own try, so one broken item does not abort building the set.
                for (int i = 0; i < __result.Count; i++)
                    try { Item it = __result[i] != null ? __result[i].GetComponent<Item>() : null; if (it != null) have.Add(it.gameObject.name.Replace("(Clone)", "")); } catch { }

                for (int i = 0; i < extra; i++)
                {
                    Transform spot = spawnSpots[i % spawnSpots.Count];
                    if (spot == null) continue;
                    GameObject prefab = null;
                    // Rolls up to 6 times, stopping at null or at a name not yet present. After 6
                    // duplicates the last roll is used anyway.
                    for (int t = 0; t < 6; t++)
                    {
                        prefab = Core.RollOne(cat);
                        if (prefab == null || !have.Contains(prefab.name)) break;
                        // schon vorhanden: neu ziehen, aber hoechstens 6 Mal.
                    }
                    if (prefab == null) continue;
                    // The chosen name is recorded so that later extras in this loop also avoid it.
                    have.Add(prefab.name);
                    // The height rises by 0.10 for each full pass over the spots, using integer
                    // division. Example: with 4 spots, i=0..3 get 0.12 and i=4..7 get 0.22, so
                    // items sharing a spot are stacked in layers.
                    Vector3 p = spot.position + new Vector3(
                        UnityEngine.Random.Range(-0.35f, 0.35f),
                        0.12f + 0.10f * (i / Mathf.Max(1, spawnSpots.Count)),
                        UnityEngine.Random.Range(-0.35f, 0.35f));
                    var go = PhotonNetwork.InstantiateItemRoom(prefab.name, p, spot.rotation, true);
                    if (go == null) continue;
                    Item item = go.GetComponent<Item>();
                    if (item == null) continue;
                    PhotonView pv = go.GetComponent<PhotonView>();
                    if (pv == null) continue;
                    // Scharf gemachte Bohnen bleiben nicht-kinematisch.
                    bool wasBean = BeanModeApplies(__instance) && ArmBean(pv);
                    if (!wasBean)
                        pv.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, item.transform.position, item.transform.rotation);
                    // The extras are appended to the original result list, so the caller sees them
                    // along with the normal items.
                    __result.Add(pv);
                    added++;
                }
                if (added > 0)
                {
                    Obs.Say("[ELTATEC-MENGE] " + cat + ": " + added + " Item(s) zusaetzlich (x" + amt + ")");
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[ELTATEC] AmountBase: " + e); }
        }
    }

    // ====================================================================
    //  MENGE fuer Natur-Spawner (Beerenbusch, Ranke, Bodenspawner):
    //  die moeglichen Mengen werden fuer den Aufruf skaliert und danach
    //  wiederhergestellt.
    // ====================================================================
    [HarmonyPatch]
    static class Patch_AmountNature
    {
        /// <summary>
        /// Patches the List&lt;Transform&gt; overload of SpawnItems on each of the three nature
        /// spawner types.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(BerryBush), "SpawnItems", new Type[] { typeof(List<Transform>) });
            yield return AccessTools.Method(typeof(BerryVine), "SpawnItems", new Type[] { typeof(List<Transform>) });
            yield return AccessTools.Method(typeof(GroundPlaceSpawner), "SpawnItems", new Type[] { typeof(List<Transform>) });
        }

        /// <summary>
        /// (-1,-1) is a sentinel that means no range was saved. A real range is stored only when
        /// one of the three spawner types matched.
        /// </summary>
        private static void Prefix(Spawner __instance, out Vector2 __state)
        {
            __state = new Vector2(-1f, -1f);
            try
            {
                if (__instance == null) return;
                string cat = CatOf(__instance);
                if (Cats.IsVanilla(cat)) return;
                float amt = Cats.AmountOf(cat);
                bool single = false;
                // The spawn mode is compared by its enum name.
                try { single = string.Equals(__instance.spawnMode.ToString(), "SingleItem", StringComparison.Ordinal); } catch { }
                try { Ctx.MixCat = Plugin.Active && (Plugin.Giga.Value || single) ? cat : null; }
                catch { Ctx.MixCat = null; }
                Ctx.MixFrame = Time.frameCount;
                Ctx.MixFixed = null;
                try
                {
                    // Einzel-Modus ohne Giga: ein fester Wurf fuer den ganzen Aufruf.
                    if (Ctx.MixCat != null && single && !Plugin.Giga.Value)
                    {
                        GameObject fixedPrefab = Core.RollOne(cat);
                        if (fixedPrefab != null) Ctx.MixFixed = fixedPrefab.name;
                    }
                }
                catch { Ctx.MixFixed = null; }

                // The original range is saved even when it is not scaled, so the Postfix writes
                // back the same value it found.
                bool scale = Plugin.Active && amt != 1f;
                BerryBush bush = __instance as BerryBush;
                if (bush != null)
                {
                    __state = bush.possibleBerries;
                    if (scale) bush.possibleBerries = Scale(__state, amt);
                    return;
                }
                BerryVine vine = __instance as BerryVine;
                if (vine != null)
                {
                    __state = vine.possibleBerries;
                    if (scale) vine.possibleBerries = Scale(__state, amt);
                    return;
                }
                GroundPlaceSpawner ground = __instance as GroundPlaceSpawner;
                if (ground != null)
                {
                    __state = ground.possibleItems;
                    if (scale) ground.possibleItems = Scale(__state, amt);
                }
            }
            catch { }
        }

        /// <summary>
        /// On an exception, a saved range is restored through the Postfix, which also clears Ctx.
        /// Without a saved range only Ctx is cleared.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Spawner __instance, Vector2 __state)
        {
            try
            {
                if (__exception != null)
                {
                    if (__state.x >= 0f) Postfix(__instance, __state);
                    else { Ctx.MixCat = null; Ctx.MixFixed = null; }
                }
            }
            catch { }
            return __exception;
        }

        private static void Postfix(Spawner __instance, Vector2 __state)
        {
            // Cleared unconditionally, including after an early return in the Prefix.
            Ctx.MixCat = null;
            Ctx.MixFixed = null;
            try
            {
                // An x below zero means the Prefix saved nothing, so no field is written back.
                if (__instance == null || __state.x < 0f) return;
                BerryBush bush = __instance as BerryBush;
                if (bush != null) { bush.possibleBerries = __state; return; }
                BerryVine vine = __instance as BerryVine;
                if (vine != null) { vine.possibleBerries = __state; return; }
                GroundPlaceSpawner ground = __instance as GroundPlaceSpawner;
                if (ground != null) ground.possibleItems = __state;
            }
            catch { }
        }

        static Vector2 Scale(Vector2 v, float mul)
        {
            // Each bound is rounded and held at 1 or more. Example: (2,4)*1.5 gives (3,6), and
            // (1,2)*0.3 gives (0→1, 0.6→1), which is (1,1).
            return new Vector2(Mathf.Max(1f, Mathf.Round(v.x * mul)), Mathf.Max(1f, Mathf.Round(v.y * mul)));
        }

        /// <summary>
        /// Mushroom clusters and vines get fixed names, with vines split by spawnPool. A bush gets
        /// its nest category or else its pool category. Any other type, or an exception, gives
        /// "Global".
        /// </summary>
        internal static string CatOf(Spawner s)
        {
            try
            {
                if (s is GroundPlaceSpawner) return "Mushroom Clusters";
                if (s is BerryVine) return s.spawnPool == SpawnPool.SpikyVines ? "Vines Spiky" : "Vines Jungle";
                if (s is BerryBush)
                {
                    string nest = Cats.NestCatOf(s);
                    if (nest != null) return nest;
                    return Cats.OfPool(s.spawnPool);
                }
            }
            catch { }
            return "Global";
        }
    }
}
