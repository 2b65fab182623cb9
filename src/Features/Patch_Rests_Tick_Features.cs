/*
 * Multiplies the dt passed to Rests.Tick by TranceSpeed while Trance is on. Prepare skips the
 * patch when no Tick(float) overload exists.
 */
using HarmonyLib;
using FennoTia.Core;

namespace FennoTia.Features {
[HarmonyPatch(typeof(Rests), "Tick")]
internal static class Patch_Rests_Tick_Features {
    static bool Prepare() => AccessTools.Method(typeof(Rests), "Tick", new[] { typeof(float) }) != null;
    static void Prefix(ref float dt) { if(FeatureState.R != null && FeatureState.Trance) dt *= FeatureCfg.TranceSpeed.Value; }
}
}
