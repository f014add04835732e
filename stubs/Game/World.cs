// Stand-in for the game's map, weather, run state and world objects, written from the plugin's calls: not the game.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

/// <summary>
/// Models the map, weather, run state and interactive world objects, coordinated mostly through
/// static instance fields set in Awake. MapHandler holds the current segment, and SetSegment
/// switches the VoidBiome on only for Segment.Peak; Quicksave writes the run id, the active scene
/// name and that segment as one byte. Each frame, WindChillZone records whether the local and
/// observed characters are inside its bounds, and FogConfig, StormVisual and DayNightManager's
/// snowstorm factor all follow the observed-character flag. Only the master client counts down the
/// wind timer, then broadcasts the next on or off state, direction and duration by RPC so every
/// client switches together. Interaction picks the nearest interactible within reach each frame,
/// and ScoutStatue sends amulets to the master, which fills a free slot and syncs the array to all.
/// </summary>
public enum Segment : byte { Beach, Alpine, Desert, Volcano, Caldera = Volcano, Kiln, Peak, TheSummit }

public class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Roots, Alpine, Mesa, Desert, Caldera, Gloom, Thermalia }
    public BiomeType biomeType;
}

public class MapHandler : Singleton<MapHandler>
{
    [Serializable] public class MapSegment
    {
        public Biome.BiomeType _biome;
        public GameObject _segmentParent, _segmentCampfire;
        public Transform reconnectSpawnPos;
        public Biome.BiomeType biome => _biome;
        public GameObject segmentParent => _segmentParent;
        public GameObject segmentCampfire => _segmentCampfire;
    }
    public MapSegment[] segments = new MapSegment[0];
    public List<Biome.BiomeType> biomes = new();
    public Transform respawnThePeak;
    public bool inNadir;
    public Segment currentSegment;
    public static bool ExistsAndInitialized => Instance && Instance.segments.Length > 0;
    public static Segment CurrentSegmentNumber => Instance ? Instance.currentSegment : Segment.Beach;
    public static MapSegment CurrentMapSegment => Instance && (int)Instance.currentSegment < Instance.segments.Length ? Instance.segments[(int)Instance.currentSegment] : null;
    public bool BiomeIsPresent(Biome.BiomeType biome)
    {
        if (biomes.Contains(biome)) return true;
        foreach (var s in segments) if (s != null && s.biome == biome) return true;
        return false;
    }
    internal void SetSegment(Segment segment)
    {
        currentSegment = segment;
        if (Peak.VoidBiome.instance) Peak.VoidBiome.instance.isActive = segment == Segment.Peak;
    }
    public static void JumpToSegment(Segment segment)
    {
        var map = Instance;
        if (!map) return;
        map.SetSegment(segment);
        if (CurrentMapSegment?.reconnectSpawnPos && Character.localCharacter)
            Character.localCharacter.transform.position = CurrentMapSegment.reconnectSpawnPos.position;
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager Instance;
    public Guid RunId = Guid.NewGuid();
    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }
}

public static class RunSettings
{
    public enum SETTINGTYPE { Clouds, Hunger, Items }
    public static bool IsCustomRun;
    public static Dictionary<SETTINGTYPE, int> values = new();
    public static int GetValue(SETTINGTYPE setting) => values.TryGetValue(setting, out int v) ? v : 1;
}

public static class Quicksave
{
    public static FileInfo SaveFile => new(Path.Combine(Application.persistentDataPath, "quicksave.sav"));
    public static bool Exists => SaveFile.Exists;
    public static void SaveNow()
    {
        var run = RunManager.Instance;
        using var w = new BinaryWriter(File.Create(SaveFile.FullName));
        w.Write(run ? run.RunId.ToString("N") : Guid.Empty.ToString("N"));
        w.Write(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? "");
        w.Write((byte)MapHandler.CurrentSegmentNumber);
    }
}

public static class GlobalEvents
{
    public static Action<Item> OnItemThrown;
}

public static class HelperFunctions
{
    public enum LayerType { AllPhysical, TerrainMap, Terrain, Map, AllPhysicalExceptCharacter, CharacterAndDefault, Default }
    internal static readonly System.Random Rng = new();
    public const int MapLayer = 10, CharacterLayer = 12, TerrainLayer = 20;
    public static LayerMask terrainMapMask = (1 << TerrainLayer) | (1 << MapLayer);
    public static LayerMask AllPhysical = 1 | (1 << TerrainLayer) | (1 << MapLayer) | (1 << CharacterLayer);
    public static LayerMask GetMask(LayerType type) => type switch
    {
        LayerType.TerrainMap => terrainMapMask,
        LayerType.Terrain => 1 << TerrainLayer,
        LayerType.Map => 1 << MapLayer,
        LayerType.Default => 1,
        LayerType.AllPhysicalExceptCharacter => AllPhysical & ~(1 << CharacterLayer),
        _ => AllPhysical,
    };
    // The nearest hit along the line that is not part of the item, or default.
    public static RaycastHit LineCheckIgnoreItem(Vector3 from, Vector3 to, LayerType layerType, RaycastHit[] hits, Item item)
    {
        Vector3 d = to - from;
        int n = Physics.RaycastNonAlloc(from, d.normalized, hits, d.magnitude, GetMask(layerType), QueryTriggerInteraction.Collide);
        RaycastHit best = default;
        for (int i = 0; i < n; i++)
            if ((!item || !hits[i].collider.transform.IsChildOf(item.transform)) && (!best.collider || hits[i].distance < best.distance)) best = hits[i];
        return best;
    }
}

public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;
    public float snowstormWindFactor, rainstormWindFactor, specialDaySkyBlend;
    void Awake() => instance = this;
}

public class FogConfig : MonoBehaviour
{
    public static FogConfig currentFog;
    // The fog of the storm the observed scout stands in is the current one.
    void Update() { var zone = GetComponentInParent<WindChillZone>(); if (!zone || zone.observedCharacterInsideBounds) currentFog = this; }
}

public class BakedVolumeLight : MonoBehaviour
{
    public enum LightModes { Point, Spot }
    public LightModes mode;
    public Color color = Color.white;
    public float intensity = 1, radius = 5, falloff = 1, coneFalloff, coneSize;
}

public class WindHeightEffect : MonoBehaviour { public float fromHeight, toHeight; }

public class WindChillZone : MonoBehaviourPun
{
    public static WindChillZone instance;
    public Bounds windZoneBounds;
    public bool windActive, localCharacterInsideBounds, observedCharacterInsideBounds;
    public Vector3 currentWindDirection;
    public float windForce = 10, statusApplicationPerSecond = 0.02f, windPlayerFactor, untilSwitch = 30, hasBeenActiveFor, currentForceMult;
    public Vector2 windTimeRangeOn = new(20, 40), windTimeRangeOff = new(30, 60);
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Cold;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update()
    {
        HandleTime();
        currentForceMult = Mathf.MoveTowards(currentForceMult, windActive ? 1f : 0f, Time.deltaTime);
        Character local = Character.localCharacter, observed = Character.observedCharacter;
        localCharacterInsideBounds = local && windZoneBounds.Contains(local.Center);
        observedCharacterInsideBounds = observed && windZoneBounds.Contains(observed.Center);
        if (DayNightManager.instance) DayNightManager.instance.snowstormWindFactor = observedCharacterInsideBounds ? currentForceMult : 0f;
        if (!windActive) { windPlayerFactor = 0; return; }
        foreach (var c in Character.AllCharacters)
        {
            if (!c || !windZoneBounds.Contains(c.Center)) continue;
            AddWindForceToCharacter(c, currentForceMult);
            if (c.IsLocal) ApplyStatus(c);
        }
    }
    public void HandleTime()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        untilSwitch -= Time.deltaTime;
        if (windActive) hasBeenActiveFor += Time.deltaTime;
        if (untilSwitch > 0) return;
        bool next = !windActive;
        photonView.RPC("RPCA_ToggleWind", RpcTarget.All, next, RandomWindDirection(), GetNextWindTime(next));
    }
    public float GetNextWindTime(bool windActive) { Vector2 r = windActive ? windTimeRangeOn : windTimeRangeOff; return Mathf.Lerp(r.x, r.y, (float)HelperFunctions.Rng.NextDouble()); }
    public Vector3 RandomWindDirection() => Vector3.Lerp(Vector3.right * (HelperFunctions.Rng.Next(2) == 0 ? 1 : -1), Vector3.forward, 0.2f).normalized;
    [PunRPC] public void RPCA_ToggleWind(bool set, Vector3 windDir, float untilSwitch)
    {
        windActive = set;
        currentWindDirection = windDir;
        this.untilSwitch = untilSwitch;
        hasBeenActiveFor = 0;
    }
    public void AddWindForceToCharacter(Character character, float mult)
    {
        character.AddForce(currentWindDirection * windForce * mult);
    }
    public void ApplyStatus(Character character)
    {
        windPlayerFactor = currentForceMult;
        character.refs.afflictions.AddStatus(statusType, statusApplicationPerSecond * windPlayerFactor * Time.deltaTime);
    }
}

public class RootsWind : MonoBehaviour
{
    public static RootsWind instance;
    public WindChillZone windZone;
    void Awake() { instance = this; windZone ??= GetComponentInChildren<WindChillZone>(true); }
}

public class StormVisual : MonoBehaviour
{
    public Material quadMat;
    public WindChillZone zone;
    public float visualStrength;
    void Awake() => zone ??= GetComponentInParent<WindChillZone>();
    void LateUpdate()
    {
        if (!zone) return;
        visualStrength = zone.observedCharacterInsideBounds ? zone.currentForceMult : 0f;
        if (quadMat) quadMat.SetFloat("_Strength", visualStrength);
        var audio = Character.observedCharacter ? Character.observedCharacter.refs.animations?.stormAudio : null;
        if (audio && visualStrength > 0) audio.stormVisual = this;
    }
}

public class StormAudio : MonoBehaviour
{
    public StormVisual stormVisual;
    public AudioSource loopStorm;
}

public class Campfire : MonoBehaviourPun, IInteractible
{
    public enum FireState { Off, Lit, Spent }
    public static List<Campfire> ALL_CAMPFIRES = new();
    public FireState state;
    void Awake() { if (!ALL_CAMPFIRES.Contains(this)) ALL_CAMPFIRES.Add(this); }
    void OnDestroy() => ALL_CAMPFIRES.Remove(this);
    public bool IsInteractible(Character interactor) => state == FireState.Off;
    public void Interact(Character interactor) { }
    public Vector3 Center() => transform.position;
}

public class WaterZone : MonoBehaviour
{
    public Bounds zoneBounds;
    void Awake() { var c = GetComponent<Collider>(); if (c) zoneBounds = c.bounds; }
}

public class Lava : MonoBehaviour {}
public class LavaRising : MonoBehaviour
{
    public enum RisingFieldType { RiverDeathMountain, Kiln }
    public RisingFieldType risingFieldType;
    public GameObject lava;
    public Transform topTransform;
}
public class LavaTides : MonoBehaviour { }
public class SpineCheck : MonoBehaviour { }
public class SingleItemSpawner : MonoBehaviour {}

public class StatusEmitter : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Hot;
    public float amount = -0.05f, radius = 5, innerFade = 1, outerFade = 1;
    void Update()
    {
        Character c = Character.localCharacter;
        if (!c) return;
        float d = Vector3.Distance(c.Center, transform.position);
        if (d > radius + outerFade) return;
        float k = Mathf.Clamp01((radius + outerFade - d) / Mathf.Max(outerFade + innerFade, 1e-4f)) * amount * Time.deltaTime;
        if (k > 0) c.refs.afflictions.AddStatus(statusType, k); else c.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, -k);
    }
}
public class Capybara : MonoBehaviour { void OnEnable() { } }
public class ChildMaterialSwapper : MonoBehaviour
{
    public Material[] themes = new Material[0];
    public void ApplyRandomTheme()
    {
        if (themes.Length == 0) return;
        var m = themes[HelperFunctions.Rng.Next(themes.Length)];
        foreach (var r in GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterial = m;
    }
}

public struct ShaderVal {}

public class SpecialDayZone : MonoBehaviour
{
    public bool globalZone, overrideSun, useCustomSun, useCustomColorVals, overrideFog;
    public float daylLightIntensity, nightLightIntensity, fogDensity, blendSize;
    public Color specialSunColor, specialTopColor, specialMidColor, specialBottomColor;
    public Light specialLight;
    public ShaderVal[] globalShaderVals = new ShaderVal[0];
    public Bounds bounds, outerBounds;
    public float Blend(Vector3 point)
    {
        if (globalZone || bounds.Contains(point)) return 1f;
        if (!outerBounds.Contains(point) || blendSize <= 0) return 0f;
        return Mathf.Clamp01(1f - Mathf.Sqrt(bounds.SqrDistance(point)) / blendSize);
    }
}

public class SpecialDayManager : MonoBehaviour
{
    public static SpecialDayManager instance;
    public SpecialDayZone[] zones = new SpecialDayZone[0];
    void Awake() => instance = this;
    public void AddZone(SpecialDayZone zone) => zones = [.. zones, zone];
    void Update()
    {
        Vector3 p = Character.observedCharacter ? Character.observedCharacter.Center : Vector3.zero;
        float best = 0;
        foreach (var z in zones) if (z && z.isActiveAndEnabled) best = Mathf.Max(best, z.Blend(p));
        if (DayNightManager.instance) DayNightManager.instance.specialDaySkyBlend = best;
    }
}

public class PeakHandler : Singleton<PeakHandler>
{
    public GameObject endCutscene, endCutsceneFinal, peakSequence;
    public Animator endCutsceneAnimator;
    public Animator firstCutsceneScout;
    public Transform[] cutsceneScoutRefs = new Transform[0];
    public bool summonedHelicopter, isPlayingCinematic;
    public void SummonHelicopter()
    {
        if (summonedHelicopter) return;
        summonedHelicopter = true;
        if (peakSequence) { peakSequence.SetActive(true); peakSequence.GetComponent<PeakSequence>()?.SetRopeToClients(); }
    }
    public void EndCutscene()
    {
        isPlayingCinematic = true;
        if (endCutscene) endCutscene.SetActive(true);
    }
    public void EndCutsceneFinal()
    {
        if (endCutscene) endCutscene.SetActive(false);
        if (endCutsceneFinal) endCutsceneFinal.SetActive(true);
    }
}

public class PeakSequence : MonoBehaviourPun
{
    public GameObject ropeAnchorWithRopePref;
    public Transform ropeSpawnPoint;
    public Rope ropeInstance;
    public void SetRopeToClients()
    {
        if (!ropeAnchorWithRopePref || ropeInstance) return;
        Transform at = ropeSpawnPoint ? ropeSpawnPoint : transform;
        GameObject go = Instantiate(ropeAnchorWithRopePref, at.position, at.rotation);
        go.SetActive(true);
        ropeInstance = go.GetComponentInChildren<Rope>(true);
        if (ropeInstance) { ropeInstance.isHelicopterRope = true; ropeInstance.AttachToAnchor_Rpc(go.GetComponent<PhotonView>()); }
    }
}

public class Rope : MonoBehaviourPun
{
    public bool isHelicopterRope;
    public RopeAnchor attachedToAnchor;
    public List<RopeSegment> segments = new();
    [PunRPC] public void AttachToAnchor_Rpc(PhotonView anchorView)
    {
        attachedToAnchor = anchorView ? anchorView.GetComponent<RopeAnchor>() : null;
        if (segments.Count == 0) segments.AddRange(GetComponentsInChildren<RopeSegment>(true));
    }
}

public class RopeSegment : MonoBehaviour, IInteractible
{
    public Rope rope;
    public bool IsInteractible(Character interactor) => rope && rope.attachedToAnchor && !interactor.data.isRopeClimbing;
    public void Interact(Character interactor) { interactor.data.isRopeClimbing = true; }
    public Vector3 Center() => transform.position;
}

public class RopeAnchor : MonoBehaviour { public Transform anchorPoint; }

public class RopeBoneVisualizer : MonoBehaviour { public Material ropeMaterial; public Transform StartTransform; }

public class JungleVine : MonoBehaviourPun, IInteractible
{
    public Transform colliderRoot;
    public float colliderOffset;
    public Vector3 from, mid, to;
    public int boneCount = 20;
    public void ForceBuildVine()
    {
        if (!colliderRoot) { colliderRoot = new GameObject("Colliders").transform; colliderRoot.SetParent(transform, false); }
        for (int i = colliderRoot.childCount; i < boneCount; i++) new GameObject("Collider " + i, typeof(CapsuleCollider)).transform.SetParent(colliderRoot, false);
        for (int i = 0; i < boneCount; i++)
        {
            float t = (i + 0.5f) / boneCount;
            colliderRoot.GetChild(i).position = Vector3.Lerp(Vector3.Lerp(from, mid, t), Vector3.Lerp(mid, to, t), t) + Vector3.down * colliderOffset;
        }
    }
    public bool IsInteractible(Character interactor) => !interactor.data.isVineClimbing;
    public void Interact(Character interactor) { interactor.data.isVineClimbing = true; }
    public Vector3 Center() => transform.position;
}

public class VineShooter : ItemComponent
{
    public GameObject vinePrefab, disableOnFire;
    public override void Awake() => base.Awake();
}

public class SpawnedVine : MonoBehaviour { public MeshRenderer vineRenderer; }

public class ClimbHandle : MonoBehaviour, IInteractible
{
    public bool IsInteractible(Character interactor) => !interactor.data.currentClimbHandle;
    public void Interact(Character interactor) { interactor.data.currentClimbHandle = this; }
    public Vector3 Center() => transform.position;
}

public class Interaction : MonoBehaviour
{
    public static Interaction instance;
    public float distance = 2;
    public IInteractible currentHovered;
    void Awake() => instance = this;
    void Update()
    {
        Character c = Character.localCharacter;
        IInteractible best = null;
        float near = distance;
        if (c)
            foreach (var mb in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (mb is IInteractible i && !(mb is CharacterInteractible ci && ci.character == c) && i.IsInteractible(c))
                {
                    float d = Vector3.Distance(i.Center(), c.Center);
                    if (d <= near) { near = d; best = i; }
                }
        if (best != currentHovered) { currentHovered?.HoverExit(); best?.HoverEnter(); currentHovered = best; }
        if (c && c.refs.interactible) c.refs.interactible.hoveredCharacter = (best as CharacterInteractible)?.character;
    }
}

public class DrawPool { public Material material; }
public class SimpleDrawMesh : MonoBehaviour { public DrawPool[] drawPools = new DrawPool[0]; }

namespace Peak
{
    public class VoidBiome : MonoBehaviour
    {
        public static VoidBiome instance;
        public static bool VoidBiomeActive => instance && instance.isActive;
        public bool isActive;
        public MapHandler.MapSegment segment;
        public Transform[] spawnPoints = new Transform[0];
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
        public Transform GetSpawnPoint(int index) => spawnPoints.Length == 0 ? transform : spawnPoints[Math.Abs(index) % spawnPoints.Length];
    }

    public class ScoutStatue : MonoBehaviourPun, IInteractible
    {
        public int[] hasAmulets = { -1, -1, -1, -1 };
        public GameObject[] amuletObjects = new GameObject[4];
        public GameObject gemPrefab, spawnedGem_master;
        public Transform gemSpot;
        public bool IsInteractible(Character interactor) => true;
        public bool IsConstantlyInteractable(Character interactor) => HeldAmulet(interactor) is AmuletBase a && Array.IndexOf(hasAmulets, a.amuletIndex) < 0;
        static AmuletBase HeldAmulet(Character c) => c && c.data.currentItem ? c.data.currentItem.GetComponent<AmuletBase>() : null;
        public void Interact(Character interactor) { }
        public void Interact_CastFinished(Character interactor)
        {
            AmuletBase amulet = HeldAmulet(interactor);
            if (!amulet && interactor.data.currentItem && interactor.data.currentItem.GetComponent<Action_WarpToBiome>()) { photonView.RPC("RPC_InsertAmulet", RpcTarget.MasterClient, -2); return; }
            if (!amulet) return;
            photonView.RPC("RPC_InsertAmulet", RpcTarget.MasterClient, amulet.amuletIndex);
            interactor.data.currentItem.photonView.RPC("Consume", RpcTarget.All, interactor.photonView.ViewID);
        }
        [PunRPC] public void RPC_InsertAmulet(int amuletType)
        {
            int free = Array.IndexOf(hasAmulets, -1);
            if (amuletType >= 0 && free >= 0 && Array.IndexOf(hasAmulets, amuletType) < 0) hasAmulets[free] = amuletType;
            photonView.RPC("RPC_SyncAmulets", RpcTarget.All, hasAmulets);
        }
        [PunRPC] public void RPC_SyncAmulets(int[] amulets) { hasAmulets = (int[])amulets.Clone(); OnAmuletsChanged(); }
        public void OnAmuletsChanged()
        {
            for (int i = 0; i < amuletObjects.Length; i++)
                if (amuletObjects[i]) amuletObjects[i].SetActive(Array.IndexOf(hasAmulets, i) >= 0);
        }
        public void SpawnGem_Master()
        {
            if (spawnedGem_master || !gemPrefab) return;
            Transform at = gemSpot ? gemSpot : transform;
            spawnedGem_master = PhotonNetwork.InstantiateRoomObject("0_Items/" + gemPrefab.name, at.position, at.rotation, 0, null);
        }
        public string GetName() => "Scout statue";
        public string GetInteractionText() => "place amulet";
        public Vector3 Center() => transform.position;
    }
}

namespace Peak.Network { public static class _PeakNetwork { } }
namespace Peak.Afflictions { public static class _PeakAfflictions { } }

namespace Ashley.MeshSplitter { public class MeshSplitter : MonoBehaviour { } }
