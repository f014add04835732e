// Stand-in for the optional final-ascent plugin, written from the plugin's calls: not that plugin.
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace TrueFinalAscent
{
    [BepInPlugin("com.DortaTra.peak.truefinalascent", "TrueFinalAscent", "1.0.0")]
    public class TrueFinalAscentPlugin : BaseUnityPlugin {}

    public class FinalAscentStage
    {
        public string Kind = "";
        public int Ordinal = -1, SegmentIndex, ChainIndex;
        public string Mod;
        public GameObject Root, Terrain, Campfire;
        public Biome.BiomeType Type;
        public Vector3 Offset { get; set; }
    }

    // The run's stage itinerary; a test or the start fills Stages and sets CurrentStage, bumping BuildGeneration on a rebuild.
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
