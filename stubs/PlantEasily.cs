// Stand-in for the Plant Easily plugin (GUID advize.PlantEasily), which Planting Tools replaces. It hooks the
// cultivator's placement as such a plugin would and says so each time, so that its switching off can be seen.
// The example loads it only when asked (--plant-easily).
using BepInEx;
using HarmonyLib;

namespace PlantEasily;

[BepInPlugin("advize.PlantEasily", "PlantEasily", "2.0.0")]
public class PlantEasilyPlugin : BaseUnityPlugin
{
    void Awake() => new Harmony(Info.Metadata.GUID).CreateClassProcessor(typeof(PlantEasilyPlugin)).Patch();

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece)), HarmonyPostfix]
    static void Placed() => UnityEngine.Debug.Log("Plant Easily: planting its own grid");
}
