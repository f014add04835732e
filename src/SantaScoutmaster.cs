/*
 * Puts Santa outfits on Scoutmaster bodies in one scene, tracked by scene handle, and keys each
 * outfit by its renderer so no body is dressed twice. Apply switches scenes, resetting and then
 * dressing roaming Scoutmasters plus the airport's or the active final cutscene's. The Harmony
 * patches dress Scoutmasters enabled later, strip a Scoutmaster on disable and dress the cutscene
 * body when the ending plays.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PeakWinterEvent;

// Dresses the Scoutmaster in a Santa outfit for the active scene; every outfit is removed on reset.
internal static class SantaScoutmaster
{
    private static int sceneId = -1;
    private static readonly System.Collections.Generic.Dictionary<
        SkinnedMeshRenderer, GameObject> outfits = new();

    internal static void Apply(Scene scene, bool on)
    {
        // A repeat call for the same scene returns early. So does a turn-off call when nothing is
        // applied, since both leave sceneId unchanged.
        if (sceneId == (on ? (int)scene.handle : -1)) return;
        Reset();
        if (!on) return;
        sceneId = (int)scene.handle;
        // When the Scoutmaster list is null, the scene is searched instead.
        var roaming = Scoutmaster.AllScoutmasters
            ?? Object.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None);
        foreach (var master in roaming) DressRoaming(master);
        if (scene.name == "Airport")
        {
            foreach (var root in scene.GetRootGameObjects())
                if (root.name == "scoutmaster Myres")
                    Dress(root.transform.Find("Legs"));
        }
        else
        {
            var peak = Singleton<PeakHandler>.Instance;
            if (peak && peak.endCutsceneFinal && peak.endCutsceneFinal.activeInHierarchy)
                DressEnding(peak);
        }
    }

    private static void Dress(Transform body)
    {
        if (!body || !body.TryGetComponent(out SkinnedMeshRenderer renderer) ||
            outfits.ContainsKey(renderer)) return;
        try
        {
            var outfit = ScoutmasterOutfit.Wear(renderer);
            if (outfit) outfits.Add(renderer, outfit);
        }
        catch (System.Exception failure)
        {
            // A failure is logged, so it does not stop the remaining bodies from being dressed.
            WinterPlugin.Log.LogError(failure);
        }
    }

    private static void DressRoaming(Scoutmaster master)
    {
        // After Reset, sceneId is -1, so no Scoutmaster matches it and the patches dress nothing.
        if (master.gameObject.scene.handle == (SceneHandle)sceneId)
            Dress(master.transform.Find("ScoutMaster/Body"));
    }

    private static void DressEnding(PeakHandler peak)
    {
        const string path = "CutsceneFinalEnding/Scout_WakeUp/ScoutMaster/Body";
        if (peak.gameObject.scene.handle == (SceneHandle)sceneId && peak.endCutsceneFinal)
            Dress(peak.endCutsceneFinal.transform.Find(path));
    }

    private static void Remove(GameObject outfit)
    {
        if (!outfit) return;
        outfit.SetActive(false); // Destroy is deferred until the end of the frame
        if (outfit.TryGetComponent(out ScoutmasterWardrobe wardrobe)) wardrobe.Remove();
        Object.Destroy(outfit);
    }

    internal static void Reset()
    {
        sceneId = -1;
        foreach (var outfit in outfits.Values) Remove(outfit);
        outfits.Clear();
    }

    [HarmonyPatch(typeof(Scoutmaster), "OnEnable")]
    private static class Spawn
    {
        private static void Postfix(Scoutmaster __instance) => DressRoaming(__instance);
    }

    [HarmonyPatch(typeof(Scoutmaster), "OnDisable")]
    private static class Despawn
    {
        private static void Prefix(Scoutmaster __instance)
        {
            // This returns early when no outfit exists.
            if (outfits.Count == 0) return;
            var body = __instance.transform.Find("ScoutMaster/Body");
            // The outfit is taken out of the dictionary before removal, so Reset will not handle
            // it a second time.
            if (body && body.TryGetComponent(out SkinnedMeshRenderer renderer) &&
                outfits.Remove(renderer, out var outfit)) Remove(outfit);
        }
    }

    [HarmonyPatch(typeof(PeakHandler), "EndCutsceneFinal")]
    private static class WakeUp
    {
        private static void Postfix(PeakHandler __instance) => DressEnding(__instance);
    }
}
