// Stand-in for the optional final-ascent plugin, written from the plugin's calls: not that plugin.
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    // Each level it loads becomes a final-ascent run: a chain of stages above the map, shown one at a time.
    [BepInPlugin("com.DortaTra.peak.truefinalascent", "TrueFinalAscent", "1.0.0")]
    public class TrueFinalAscentPlugin : BaseUnityPlugin
    {
        void Awake() => SceneManager.sceneLoaded += Build;

        // The run ends with the plugin.
        void OnDestroy()
        {
            SceneManager.sceneLoaded -= Build;
            FinalAscentSegments.Stages.Clear();
            FinalAscentSegments.CurrentStage = null;
            FinalAscentBuilder.Done = TfaBiomes.IsFinalAscentRun = false;
        }

        // One stage per segment of the level's first three (shore, jungle, mesa or alpine): a copy of the segment
        // (terrain, campfire, luggage) raised 2000, 3000 and 4000 above it, hidden until the scout is on it.
        void Build(Scene scene, LoadSceneMode mode)
        {
            List<FinalAscentStage> stages = FinalAscentSegments.Stages;
            stages.Clear();
            FinalAscentSegments.CurrentStage = null;
            bool level = scene.name.StartsWith("Level_") && MapHandler.ExistsAndInitialized;
            for (int i = 0; level && i < 3; i++)
            {
                MapHandler.MapSegment segment = MapHandler.Instance.segments[i];
                string kind = segment.biome == Biome.BiomeType.Desert ? "Mesa" : segment.biome.ToString();
                var root = new GameObject($"Final Ascent stage {i} {kind}");
                root.SetActive(false);
                GameObject terrain = Instantiate(segment.segmentParent, root.transform, true);
                terrain.name = segment.segmentParent.name;
                root.transform.position = Vector3.up * (2000 + 1000 * i);
                stages.Add(new FinalAscentStage
                {
                    Kind = kind, Ordinal = i, SegmentIndex = i, Root = root, Terrain = terrain,
                    Campfire = terrain.transform.Find("Campfire").gameObject, Type = segment.biome, Offset = root.transform.position,
                });
            }
            if (level) FinalAscentSegments.BuildGeneration++;
            FinalAscentBuilder.Done = TfaBiomes.IsFinalAscentRun = level;
        }

        // The scout is on the highest stage whose base (its root) lies below it; only that stage is shown.
        void Update()
        {
            FinalAscentStage on = null;
            Character scout = Character.localCharacter;
            foreach (FinalAscentStage stage in FinalAscentSegments.Stages)
                if (scout && stage.Root && stage.Root.transform.position.y <= scout.transform.position.y &&
                    (on == null || stage.Root.transform.position.y > on.Root.transform.position.y)) on = stage;
            FinalAscentSegments.CurrentStage = on;
            foreach (FinalAscentStage stage in FinalAscentSegments.Stages)
                if (stage.Root) stage.Root.SetActive(stage == on);
        }
    }

    public class FinalAscentStage
    {
        public string Kind = "";
        public int Ordinal = -1, SegmentIndex, ChainIndex;
        public string Mod;
        public GameObject Root, Terrain, Campfire;
        public Biome.BiomeType Type;
        public Vector3 Offset { get; set; }
    }

    // The run's stage itinerary, rebuilt (BuildGeneration bumped) on each level load; CurrentStage is the scout's.
    public static class FinalAscentSegments
    {
        public static int BuildGeneration;
        public static readonly List<FinalAscentStage> Stages = new();
        public static FinalAscentStage CurrentStage { get; set; }
        public static IEnumerable AllStages() => Stages;
    }

    public static class FinalAscentWindStormQuiet { public static bool Hushed { get; set; } }
    public static class FinalAscentBuilder { public static bool Done { get; set; } }
}

namespace TrueFinalAscent.Api
{
    public static class TfaBiomes { public static bool IsFinalAscentRun { get; set; } }
}
