/*
 * Adds a shared, synchronized alpine wind storm to eligible map segments. Tick builds one wind
 * zone from a prefab, sized around the active segment's terrain. Harmony patches then replace that
 * zone's own timer with Clock, which the master client drives through a room property so every
 * client sees the same calm and wind phases. Characters near a campfire, or within a grace period
 * after spawning, are sheltered. Spawn times come from each player's own published property. Leave
 * restores the previous wind zone, fog and storm audio, and Reset also forgets the scene and spawn
 * tracking.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using HarmonyLib;

namespace PeakWinterEvent
{
    internal static class ExpandedAlpineWind
    {
        /// <summary>
        /// Room property array: phase scope, server-time start stamp, wind on, direction, phase
        /// length in seconds.
        /// </summary>
        internal const string RoomKey = "hiccup.winter.alpinewind.v1";
        /// <summary>
        /// Player property array: spawn scope, character view ID, server-time spawn stamp.
        /// </summary>
        private const string SpawnKey = "hiccup.winter.windspawn";
        private const int GraceMs = 30000;
        private static GameObject prefab;
        private static Scene scene;
        private static Guid runId;
        private static string phaseScope;
        private static WindChillZone zone, previous;
        private static StormVisual visual, previousAudio;
        private static StormAudio listener;
        private static FogConfig fog;
        /// <summary>
        /// -1 means no route or ascent stage is active.
        /// </summary>
        private static int route = -1, ascentStage = -1;
        private static float retryAt, nextPublish;
        private static bool havePhase, blowing, stormsAllowed;
        private static int started;
        private static float duration;
        private static Character spawned;
        private static Guid spawnRun;
        private static string spawnScope;
        private static int spawnTime;
        private static bool sendSpawn;
        private static float retrySpawn;

        /// <summary>
        /// Any disabled call or non-matching scene tears everything down. Repeated calls for the
        /// same scene keep the current state.
        /// </summary>
        internal static void Apply(Scene current, bool enabled)
        {
            if (!enabled || (current.name != "WilIsland"
                    && !current.name.StartsWith("Level_", StringComparison.Ordinal))) { Reset(); return; }
            if (scene == current) return;
            Reset();
            scene = current;
        }

        /// <summary>
        /// Only these route values get wind; -1, used when there is no active segment, is never
        /// eligible.
        /// </summary>
        internal static bool Eligible(int region) => region == 0 || region == 1 || region == 2
            || region == 5 || region == 7;

        internal static void Tick()
        {
            if (!scene.isLoaded || WinterAssets.Wind == null) return;
            if (FinalAscentCompat.OwnsWind) { if (route >= 0) Leave(); return; }
            MapHandler.MapSegment segment = PileRoutes.ActiveSegment(scene, out Segment real);
            int active = segment == null ? -1
                : PileRoutes.Resolve(real, segment.biome, true);
            RunManager run = RunManager.Instance;
            // Spawn tracking runs even on ineligible segments, so an arrival stamp is already
            // published when the wind starts.
            if (run && run.RunId != Guid.Empty && PhotonNetwork.InRoom) TrackSpawn(run.RunId);
            if (!Eligible(active) || !run || run.RunId == Guid.Empty || PhotonNetwork.CurrentRoom == null)
            { if (route >= 0) Leave(); return; }
            int staged = FinalAscentCompat.Stage?.Ordinal ?? -1;
            // A change of route, run or ascent stage rebuilds the zone under a new phase scope,
            // such as "<run id>/Level_1/2/1" for route 2 at stage 1. Older room clocks then stop
            // matching.
            if (active != route || runId != run.RunId || staged != ascentStage)
            {
                Leave();
                route = active;
                ascentStage = staged;
                runId = run.RunId;
                // A custom run with the cloud setting at 0 gets no storms.
                stormsAllowed = !RunSettings.IsCustomRun
                    || RunSettings.GetValue(RunSettings.SETTINGTYPE.Clouds) != 0;
                phaseScope = runId.ToString("N") + "/" + scene.name + "/" + route;
                if (staged >= 0) phaseScope += "/" + staged;
            }
            // Builds at most one zone, trying again at most every 10 seconds.
            if (!stormsAllowed || zone || Time.unscaledTime < retryAt) return;
            retryAt = Time.unscaledTime + 10f;
            if (!prefab && (prefab = WinterAssets.Wind.LoadAsset<GameObject>("assets/alpine-wind.prefab")) == null)
            { WinterPlugin.Log.LogWarning("Could not load the Alpine wind prefab."); return; }
            // Remembered so Leave can restore the game's own wind zone instance.
            previous = WindChillZone.instance;
            GameObject gust = UnityEngine.Object.Instantiate(prefab, segment.segmentParent.transform, false);
            gust.name = "Winter Alpine Wind";
            Collider[] colliders = segment.segmentParent.GetComponentsInChildren<Collider>();
            // The box starts as a 1-unit cube at the reconnect spawn. It grows over enabled solid
            // mesh colliders and the campfire. Expand then adds 24/48/24 to its size, which is 12
            // units per side horizontally and 24 vertically.
            Bounds bounds = new Bounds(segment.reconnectSpawnPos ? segment.reconnectSpawnPos.position
                : segment.segmentParent.transform.position, Vector3.one);
            foreach (Collider collider in colliders)
                if (collider.enabled && !collider.isTrigger
                    && collider is MeshCollider) bounds.Encapsulate(collider.bounds);
            if (segment.segmentCampfire) bounds.Encapsulate(segment.segmentCampfire.transform.position);
            bounds.Expand(new Vector3(24f, 48f, 24f));
            gust.transform.position = bounds.center;
            zone = gust.GetComponent<WindChillZone>();
            zone.windZoneBounds = bounds;
            WindHeightEffect mist = gust.GetComponent<WindHeightEffect>();
            float start = segment.reconnectSpawnPos ? segment.reconnectSpawnPos.position.y : bounds.min.y;
            float camp = segment.segmentCampfire ? segment.segmentCampfire.transform.position.y : bounds.max.y;
            // For example, start 100 and camp 300 give Lerp(100, 300, 0.35) = 170, so the mist
            // spans 170 to 210. With camp at 110, Max lifts it to 140 and the mist starts at 114.
            mist.fromHeight = Mathf.Lerp(start, Mathf.Max(start + 40f, camp), .35f);
            mist.toHeight = mist.fromHeight + 40f;
            visual = gust.GetComponentInChildren<StormVisual>(true);
            fog = gust.GetComponentInChildren<FogConfig>(true);
            gust.SetActive(true);
            // The zone starts calm until the shared clock sets a phase.
            zone.RPCA_ToggleWind(false, Vector3.zero, 1f);
        }

        /// <summary>
        /// A new local character records a fresh spawn stamp, except while it is warping or dead.
        /// Publishing is skipped offline and retried every second while SetCustomProperties returns
        /// false.
        /// </summary>
        private static void TrackSpawn(Guid id)
        {
            Character c = Character.localCharacter;
            if (!c || LoadingScreenHandler.loading) return;
            if (spawnRun != id) { spawnRun = id; spawnScope = id.ToString("N"); spawned = null; }
            if (spawned != c)
            {
                if (c.warping || c.data.dead) return;
                spawned = c; spawnTime = PhotonNetwork.ServerTimestamp;
                sendSpawn = !PhotonNetwork.OfflineMode; retrySpawn = 0f;
            }
            if (!sendSpawn || Time.unscaledTime < retrySpawn) return;
            Photon.Realtime.Player self = PhotonNetwork.LocalPlayer;
            sendSpawn = !self.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
            { [SpawnKey] = new object[] { spawnScope, c.photonView.ViewID, spawnTime } });
            retrySpawn = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Unchecked subtraction tolerates server-timestamp wraparound, and up to 1 second of
        /// negative skew is accepted. For example, a stamp 19,000 ms old is inside the 30,000 ms
        /// grace.
        /// </summary>
        private static bool JustSpawned(int stamp)
            => unchecked(PhotonNetwork.ServerTimestamp - stamp) is >= -1000 and < GraceMs;

        /// <summary>
        /// A character counts as sheltered in several cases: it is null; it is the local character
        /// while loading, dead, untracked or in its grace period; it is a remote non-bot whose
        /// published spawn matches this run and view and is still in grace. Otherwise it needs to
        /// be within 12 units vertically and 40 horizontally (40² = 1600) of a campfire in this
        /// scene.
        /// </summary>
        private static bool Sheltered(Character scout)
        {
            if (!scout) return true;
            if (scout == Character.localCharacter && (scout != spawned || LoadingScreenHandler.loading
                    || scout.data.dead || JustSpawned(spawnTime))) return true;
            if (scout != Character.localCharacter && !scout.isBot
                && scout.photonView.Owner?.CustomProperties[SpawnKey] is object[] shared
                && shared.Length == 3 && shared[0] as string == spawnScope
                && shared[1] is int view && view == scout.photonView.ViewID
                && shared[2] is int arrival && JustSpawned(arrival)) return true;
            Vector3 point = scout.Center;
            foreach (Campfire fire in Campfire.ALL_CAMPFIRES)
            {
                if (!fire || fire.gameObject.scene != scene) continue;
                Vector3 delta = point - fire.transform.position;
                if (Mathf.Abs(delta.y) <= 12f && delta.x * delta.x + delta.z * delta.z <= 1600f)
                    return true;
            }
            return false;
        }

        private static void Clock()
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || !PhotonNetwork.IsMessageQueueRunning) return;
            int now = PhotonNetwork.ServerTimestamp;
            // A room clock is accepted only if it is well-formed, uses this phase scope, starts
            // after the current phase and lasts 1 to 120 seconds.
            if (room.CustomProperties[RoomKey] is object[] clock && clock.Length == 5
                    && clock[0] as string == phaseScope && clock[1] is int stamp
                    && (!havePhase || unchecked(stamp - started) > 0) && clock[2] is bool on
                    && clock[3] is Vector3 axis && axis.sqrMagnitude < 1.1f
                    && clock[4] is float seconds && seconds >= 1f && seconds <= 120f)
                SetPhase(stamp, on, axis, seconds, now);
            float age = havePhase ? Mathf.Max(0f, unchecked(now - started) * .001f) : 0f;
            // The master client publishes at most once per second, and only when no phase is known
            // or the current one has expired. Phases alternate, and the very first one is calm for
            // 30 seconds.
            if (PhotonNetwork.IsMasterClient && (!havePhase || age >= duration)
                && Time.unscaledTime >= nextPublish)
            {
                nextPublish = Time.unscaledTime + 1f;
                bool wind = havePhase && !blowing;
                float next = havePhase ? zone.GetNextWindTime(wind) : 30f;
                Vector3 heading = zone.RandomWindDirection();
                // After a successful store, the master applies the phase locally right away
                // instead of waiting for the property echo.
                if (WinterRoom.Store(room, new ExitGames.Client.Photon.Hashtable
                    { [RoomKey] = new object[] { phaseScope, now, wind, heading, next } }))
                { SetPhase(now, wind, heading, next, now); age = 0f; }
            }
            if (!havePhase) return;
            // Feeds the zone's own countdown from the shared start time rather than from local
            // frame time.
            zone.untilSwitch = Mathf.Max(0f, duration - age);
            if (blowing) zone.hasBeenActiveFor = age;
        }

        /// <summary>
        /// When a client learns of a phase that is already at least 1 second old, for example after
        /// joining late, it sets the force multiplier straight to 1 or 0 instead of leaving it as
        /// the toggle set it.
        /// </summary>
        private static void SetPhase(int stamp, bool on, Vector3 dir, float seconds, int now)
        {
            havePhase = true; started = stamp; blowing = on; duration = seconds;
            zone.RPCA_ToggleWind(on, dir, seconds);
            if (Mathf.Max(0f, unchecked(now - stamp) * .001f) >= 1f)
                zone.currentForceMult = on ? 1f : 0f;
        }

        /// <summary>
        /// The listener's storm visual is handed back only if it still points at this zone's
        /// visual. With no previous visual, the storm loop is muted.
        /// </summary>
        private static void ReleaseAudio()
        {
            if (listener && listener.stormVisual == visual)
            {
                listener.stormVisual = previousAudio;
                if (!previousAudio && listener.loopStorm) listener.loopStorm.volume = 0f;
            }
            listener = null; previousAudio = null;
        }

        /// <summary>
        /// The zone is deactivated and its quad material destroyed before the object itself is
        /// destroyed. Shared fog, the snowstorm factor and the wind instance are cleared only where
        /// they still belong to this zone.
        /// </summary>
        private static void Leave()
        {
            ReleaseAudio();
            if (zone)
            {
                if (FogConfig.currentFog == fog) { FogConfig.currentFog = null; Shader.SetGlobalFloat("_WeatherBlend", 0f); }
                if (DayNightManager.instance) DayNightManager.instance.snowstormWindFactor = 0f;
                if (WindChillZone.instance == zone) WindChillZone.instance = previous;
                zone.gameObject.SetActive(false);
                if (visual && visual.quadMat) UnityEngine.Object.Destroy(visual.quadMat);
                UnityEngine.Object.Destroy(zone.gameObject);
            }
            zone = previous = null; visual = null; fog = null;
            havePhase = false; phaseScope = null; runId = Guid.Empty;
            retryAt = nextPublish = 0f; ascentStage = route = -1;
        }

        /// <summary>
        /// Clearing the scene makes the next Apply rebuild, even for the same scene.
        /// </summary>
        internal static void Reset()
        {
            Leave(); scene = default; spawned = null; spawnRun = Guid.Empty;
            spawnScope = null; sendSpawn = false;
        }

        /// <summary>
        /// Dropping the prefab forces it to be loaded again from the asset bundle.
        /// </summary>
        internal static void Unload() { Reset(); prefab = null; }

        /// <summary>
        /// Stops the Roots wind from pushing or chilling a character who is already exposed inside
        /// this zone's active gust, so the character is not hit by both.
        /// </summary>
        private static bool OverlappingRootsGust(WindChillZone other, Character scout)
        {
            return zone && zone.windActive && RootsWind.instance && other == RootsWind.instance.windZone
                && zone.windZoneBounds.Contains(scout.Center) && !Sheltered(scout);
        }

        [HarmonyPatch(typeof(Character), "ReviveCharacter")]
        private static class Revived
        {
            /// <summary>
            /// Clearing spawned makes TrackSpawn stamp a fresh grace period for the revived
            /// character.
            /// </summary>
            private static void Postfix(Character __instance)
            { if (__instance == spawned) spawned = null; }
        }

        [HarmonyPatch(typeof(Character), "TryCheckpoint")]
        private static class FlagRespawn
        {
            /// <summary>
            /// A successful checkpoint respawn restarts the grace period in the same way.
            /// </summary>
            private static void Postfix(Character __instance, bool __result)
            { if (__result && __instance == spawned) spawned = null; }
        }

        [HarmonyPatch(typeof(StormVisual), "LateUpdate")]
        private static class SpectatorAudio
        {
            /// <summary>
            /// Only acts for this zone's visual. A sheltered observed character is treated as
            /// outside the storm, and storm audio follows whichever character is being observed,
            /// remembering that character's earlier visual for restoration.
            /// </summary>
            private static void Prefix(StormVisual __instance)
            {
                if (__instance != visual) return;
                if (zone.observedCharacterInsideBounds && Sheltered(Character.observedCharacter))
                    zone.observedCharacterInsideBounds = false;
                StormAudio current = Character.observedCharacter?.refs?.animations?.stormAudio;
                if (current == listener) return;
                ReleaseAudio(); listener = current;
                if (current && current.stormVisual != visual) previousAudio = current.stormVisual;
            }
        }

        [HarmonyPatch(typeof(WindChillZone), "AddWindForceToCharacter")]
        private static class ScoutWind
        {
            /// <summary>
            /// Other zones lose only their overlapping Roots push. This zone pushes only while its
            /// wind is active and the character is unsheltered.
            /// </summary>
            private static bool Prefix(WindChillZone __instance, Character character)
            {
                if (__instance != zone) return !OverlappingRootsGust(__instance, character);
                return __instance.windActive && !Sheltered(character);
            }
        }

        [HarmonyPatch(typeof(WindChillZone), "ApplyStatus")]
        private static class ScoutChill
        {
            /// <summary>
            /// Sheltered characters skip the chill, and the zone's inside-bounds flag and player
            /// wind factor are zeroed.
            /// </summary>
            private static bool Prefix(WindChillZone __instance, Character character)
            {
                if (__instance != zone) return !OverlappingRootsGust(__instance, character);
                if (!Sheltered(character)) return true;
                __instance.localCharacterInsideBounds = false;
                __instance.windPlayerFactor = 0f;
                return false;
            }
        }

        [HarmonyPatch(typeof(WindChillZone), "HandleTime")]
        private static class SharedWeatherClock
        {
            /// <summary>
            /// This zone's timing comes entirely from the shared Clock, never from its own
            /// HandleTime.
            /// </summary>
            private static bool Prefix(WindChillZone __instance)
            {
                if (__instance != zone) return true;
                Clock(); return false;
            }
        }
    }
}
