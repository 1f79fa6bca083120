using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace SeldaVel
{
    // ====================================================================
    //  EINZEL-Spawner: die Mix-Kategorie gilt pro Aufruf von TrySpawnItems.
    // ====================================================================

    /// <summary>Ein EINZEL-Spawn merkt sich die Mix-Kategorie PRO AUFRUF in seinem SingleState;
    /// Postfix und Finalizer stellen Kinematik und Aufstiegsgrenze wieder her.</summary>
    [HarmonyPatch(typeof(SingleItemSpawner), nameof(SingleItemSpawner.TrySpawnItems))]
    static class Patch_SingleItem
    {
        internal const string CAPY_VANILLA = "Winterberry Yellow";

        /// <summary>Kategorie eines EINZEL-Spawners: Signalfackel-Kiste, Capybara (am Tier oder
        /// ueber die Namen der naechsten Eltern), Lagerfeuer-Beutel oder bekanntes Vanilla-Prefab.</summary>
        internal static string CatOf(SingleItemSpawner s)
        {
            try
            {
                if (s == null) return "Other";
                if (s is Peak.EndgameFlareSpawner) return "Flare Box";
                if (s.GetComponentInParent<Capybara>() != null) return "Capybara";
                Transform dad = s.transform;
                // Checks the spawner and up to three parents, four transforms in all, for a
                // capybara name hint.
                for (int k = 0; dad != null && k < 4; k++, dad = dad.parent)
                    foreach (string h in Cats.CapyNameHints)
                        if (dad.name.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0) return "Capybara";
                if (s.prefab != null)
                {
                    string bag = Cats.CampfireBagCat(s, s.prefab.name);
                    if (bag != null) return bag;
                }
                if (s.prefab != null &&
                    Cats.ByVanillaPrefab.TryGetValue(s.prefab.name, out string c)) return c;
            }
            catch { }
            // Unknown sources and failures give "Other", which the Prefix leaves alone.
            return "Other";
        }

        private static readonly HashSet<string> _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>IDs der EINZEL-Spawner, die in diesem Level schon gelaufen sind
        /// (egal welche Kategorie).</summary>
        internal static readonly HashSet<int> Ran = new HashSet<int>();
        /// <summary>Prefabs, die nie angefasst werden.</summary>
        internal static readonly HashSet<string> NeverTouch =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Scorpion", "Frog" };
        /// <summary>Der Zustand eines EINZEL-Spawner-Aufrufs: die Kategorie des Aufrufs selbst (nicht
        /// eine im Objekt gespeicherte), die Kinematik und die belowAscentRequirement so wie sie vor
        /// dem Aufruf waren. Lebt nur, solange TrySpawnItems laeuft.</summary>
        internal sealed class SingleState
        {
            internal string Cat;
            internal bool HadKinematic;
            /// <summary>
            /// The Touched flags tell the Postfix which fields this call changed; untouched fields
            /// are never written back.
            /// </summary>
            internal bool TouchedKinematic;
            internal int HadAscent;
            internal bool TouchedAscent;
        }

        private static void Prefix(SingleItemSpawner __instance, out SingleState __state)
        {
            __state = null;
            try
            {
                if (__instance == null) return;
                // Erfasst ist erfasst - gleichgueltig, welche Kategorie hier laeuft.
                try { Ran.Add(__instance.GetInstanceID()); } catch { }
                if (!Plugin.Active || !Plugin.RandomizePools.Value) return;

                // Einmal je Objekt/Kategorie/Segment mitloggen; unbekannte Prefabs werden vermerkt.
                string cat = CatOf(__instance);
                try
                {
                    string nm = __instance.gameObject != null ? __instance.gameObject.name : "?";
                    Transform par = __instance.transform != null ? __instance.transform.parent : null;
                    if (cat == "Other" && __instance.prefab != null) Cats.NoteOther(__instance.prefab.name);
                    string seg = Cats.CurrentSegment();
                    string key = nm + "|" + cat + "|" + seg;
                    // The key goes into _seen only when the log budget allows, so a skipped line
                    // can still be logged on a later call.
                    if (!_seen.Contains(key) && Obs.BudgetRoute())
                    {
                        Obs.Raw("[ELTATEC-EINZEL] " + __instance.GetType().Name + " obj=" + nm +
                                " eltern=" + (par != null ? par.name : "-") +
                                " prefab=" + (__instance.prefab != null ? __instance.prefab.name : "-") +
                                " seg=" + seg + " y=" + __instance.transform.position.y.ToString("0") + " => " + cat);
                        _seen.Add(key);
                    }
                } catch { }

                // NeverTouch prefabs return before any state exists, so the Postfix does nothing
                // for them.
                if (__instance.prefab != null && NeverTouch.Contains(__instance.prefab.name)) return;
                if (cat == "Other") return;                       // fremde Einzel-Quellen: Vanilla
                if (Cats.IsVanilla(cat)) return;                  // vanilla => gar nicht anfassen

                // A fresh state for each call, so the category travels with the call and not with
                // the spawner object.
                __state = new SingleState { Cat = cat };
                Ctx.MixCat = cat;
                Ctx.MixFrame = Time.frameCount;

                // Forced kinematic only for the duration of the call; the Postfix puts the saved
                // value back.
                if (!__instance.isKinematic)
                {
                    __state.HadKinematic = __instance.isKinematic;
                    __state.TouchedKinematic = true;
                    __instance.isKinematic = true;
                }

                // Set to -1 for the call and restored afterwards; a spawner already at -1 is not
                // touched.
                if (__instance.belowAscentRequirement != -1)
                {
                    __state.HadAscent = __instance.belowAscentRequirement;
                    __state.TouchedAscent = true;
                    __instance.belowAscentRequirement = -1;
                }
            }
            catch { Ctx.MixCat = null; }
        }

        // Wirft der Aufruf, raeumt der Finalizer wie der Postfix auf.
        private static Exception Finalizer(Exception __exception, SingleItemSpawner __instance, SingleState __state)
        {
            // Only with a state, meaning only when the Prefix changed something.
            try { if (__exception != null && __state != null) Postfix(__instance, __state); } catch { }
            return __exception;
        }

        private static void Postfix(SingleItemSpawner __instance, SingleState __state)
        {
            // A null state means the Prefix changed nothing, so MixCat is left as it is.
            if (__state == null) return;
            Ctx.MixCat = null;
            try
            {
                if (__instance == null) return;
                if (__state.TouchedKinematic) __instance.isKinematic = __state.HadKinematic;
                if (__state.TouchedAscent) __instance.belowAscentRequirement = __state.HadAscent;
            }
            catch { }
        }
    }
}
