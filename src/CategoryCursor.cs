using System;
using UnityEngine;
using HarmonyLib;

namespace SeldaVel
{
    // ============================================================
    //  MENUE UND MAUSZEIGER
    // ============================================================

    /// <summary>Gibt den Mauszeiger frei, solange das Menue Eingaben abfaengt und das
    /// Spielfenster den Fokus hat.</summary>
    internal static class MenuCursorPatch
    {
        public static void Postfix()
        {
            try
            {
                if (Plugin.Instance == null || !Plugin.Instance.MenuCapturesInput()) return;
                // Without focus, the cursor stays as the game set it, so it is not freed while the
                // window is in the background.
                if (!Application.isFocused) return;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            catch { }
        }
    }

    /// <summary>Sperrt Bewegung, Interaktion und Emotes des Spielers, solange das Menue
    /// Eingaben abfaengt.</summary>
    internal static class MenuInputPatch
    {
        /// <summary>
        /// Runs before the original, so the original sees movement switched off while the menu
        /// captures input.
        /// </summary>
        public static void Prefix(ref bool playerMovementActive)
        {
            try
            {
                if (Plugin.Instance != null && Plugin.Instance.MenuCapturesInput())
                    playerMovementActive = false;
            }
            catch { }
        }

        public static void Postfix(CharacterInput __instance)
        {
            try
            {
                if (__instance == null) return;
                if (Plugin.Instance == null || !Plugin.Instance.MenuCapturesInput()) return;
                // Cleared after the original has filled these fields, so later readers see no
                // interaction or emote press.
                __instance.interactWasPressed = false;
                __instance.interactIsPressed = false;
                __instance.interactWasReleased = false;
                __instance.emoteIsPressed = false;
            }
            catch { }
        }
    }

    /// <summary>Pro Aufruf gueltige Daten der Spawn-Patches.</summary>
    internal static class Ctx
    {
        /// <summary>
        /// ThreadStatic: every thread has its own copy, and a value set on one thread is not seen
        /// on another.
        /// </summary>
        [ThreadStatic] internal static string Cat;
        [ThreadStatic] internal static string MixCat;   // Kategorie fuer den Mix-Wuerfel
        [ThreadStatic] internal static string MixFixed; // fest gewuerfeltes Prefab fuer den Aufruf
        [ThreadStatic] internal static int MixFrame;    // Frame, in dem MixCat gesetzt wurde
    }
}
