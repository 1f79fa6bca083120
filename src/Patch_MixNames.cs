using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SeldaVel;

/// <summary>
/// Tauscht in PhotonNetwork.InstantiateItemRoom den Prefab-Namen gegen ein Item
/// aus dem Pool der im selben Frame gesetzten Kategorie.
/// </summary>
[HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.InstantiateItemRoom))]
static class Patch_MixNames
{
    static void Prefix(ref string prefabName)
    {
        try
        {
            string mine = Ctx.MixCat;
            if (mine == null) return;
            // A category from an earlier frame is stale and is cleared together with any fixed
            // override.
            if (Ctx.MixFrame != Time.frameCount) { Ctx.MixCat = null; Ctx.MixFixed = null; return; }
            if (!Plugin.Active) return;
            if (Cats.IsVanilla(mine)) return;
            // Once a fixed prefab has been set for this frame, it replaces every spawn and no roll
            // is made.
            if (Ctx.MixFixed != null) { prefabName = Ctx.MixFixed; return; }
            GameObject mix = Core.RollOne(mine);      // genau ein Ziehen pro Spawn
            // When nothing can be drawn, the original prefab name stays as it is.
            if (mix == null) { Obs.Say("[ELTATEC-MIX?] " + mine + ": RollOne lieferte NICHTS fuer '" + prefabName + "' - Kandidaten=" + Core.CandidatesFor(mine).Count + " giga=" + Plugin.Giga.Value); return; }
            prefabName = mix.name;
        }
        catch { }
    }
}
