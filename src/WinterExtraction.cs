/*
 * Replaces the helicopter extraction with a sleigh. It hides the original renderers, mounts sleigh
 * rigs, swaps helicopter audio clips for bells, recolours the rescue rope and ties its start to a
 * boarding cleat. Every original value is recorded so that Restore can undo the changes. Apply is
 * called for each scene with an on/off flag and resets everything when either one changes. Fit
 * runs from Harmony prefixes on the helicopter methods, or from Apply when the helicopter is
 * already out. Rope patches wrap the rope when it is spawned or attached. All of this static state
 * belongs to the scene whose handle is in sceneId.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent
{
    internal static class WinterExtraction
    {
        /// <summary>
        /// Handle of the scene the state belongs to; -1 means none.
        /// </summary>
        private static int sceneId = -1;
        private static bool enabled;
        /// <summary>
        /// The PeakHandler currently dressed; Fit skips it when it is asked again.
        /// </summary>
        private static PeakHandler fitted;
        private static LineRenderer filmRope;
        private static Material oldLine;
        private static LineTextureMode lineMode;
        private static RopeBoneVisualizer liveRope;
        private static Material oldFinish;
        private static Material ropeFinish;
        private static Transform hangingPoint;
        private static Transform cleat;
        private static Transform originalRopeTip;
        private static Vector3 oldPoint;
        private static SleighEndingShot ending;
        private static readonly List<GameObject> rigs = [];
        /// <summary>
        /// Each hidden renderer, mapped to its forceRenderingOff value from before it was first
        /// hidden.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> hidden = [];
        /// <summary>
        /// Each swapped audio source, with the clip it had before.
        /// </summary>
        private static readonly List<(AudioSource Source, AudioClip Clip)> sounds = [];
        /// <summary>
        /// The last helicopter rope attached, and the active scene handle at that moment, so a
        /// later Apply can wrap it.
        /// </summary>
        private static Rope rescueRope;
        private static int ropeScene;

        internal static void Apply(Scene scene, bool on)
        {
            // A change of scene or flag first restores everything done for the old state.
            if (sceneId != (int)scene.handle || enabled != on)
                Reset();
            enabled = on;
            sceneId = (int)scene.handle;
            // A remembered rope from another scene is dropped.
            if (ropeScene != sceneId)
                rescueRope = null;
            if (on && rescueRope != null)
                Wrap(rescueRope);
            // Dressing happens only while on, when nothing is fitted yet, and in scenes named
            // Level_* or WilIsland.
            if (!on || fitted != null || (!scene.name.StartsWith("Level_", StringComparison.Ordinal) && scene.name != "WilIsland"))
                return;
            PeakHandler peak = PeakHandler.Instance;
            // Dress at once only when the helicopter is already summoned or a cinematic is
            // playing; otherwise the Flight prefix does it later.
            if (peak != null && peak.gameObject.scene == scene && (peak.summonedHelicopter || peak.isPlayingCinematic))
                Fit(peak);
        }

        [HarmonyPatch]
        private static class Flight
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(PeakHandler), "SummonHelicopter");
                yield return AccessTools.Method(typeof(PeakHandler), "EndCutscene");
                yield return AccessTools.Method(typeof(PeakHandler), "EndCutsceneFinal");
            }

            /// <summary>
            /// The prefix runs before each of the three target methods, so the sleigh is in place
            /// before they execute.
            /// </summary>
            private static void Prefix(PeakHandler __instance)
            {
                Fit(__instance);
            }
        }

        [HarmonyPatch(typeof(PeakSequence), "SetRopeToClients")]
        private static class RopeDropped
        {
            private static void Postfix(PeakSequence __instance)
            {
                // The rope is wrapped only while on and only in the tracked scene.
                if (!enabled || __instance.gameObject.scene.handle != (SceneHandle)sceneId || __instance.ropeInstance == null)
                    return;
                Wrap(__instance.ropeInstance);
            }
        }

        [HarmonyPatch(typeof(Rope), "AttachToAnchor_Rpc")]
        private static class Attached
        {
            private static void Postfix(Rope __instance)
            {
                if (!__instance.isHelicopterRope)
                    return;
                rescueRope = __instance;
                // The scene recorded is the active scene at attach time, not the rope's own scene.
                ropeScene = (int)SceneManager.GetActiveScene().handle;
                if (enabled && sceneId == ropeScene)
                    Wrap(__instance);
            }
        }

        private static void Fit(PeakHandler peak)
        {
            // Fitting the same peak twice is a no-op.
            if (!enabled || peak.gameObject.scene.handle != (SceneHandle)sceneId || fitted == peak)
                return;
            // Fitting a different peak first undoes the previous one.
            if (fitted != null)
                Restore();
            try
            {
                PeakSequence sequence = peak.peakSequence.GetComponent<PeakSequence>();
                Transform live = sequence.ropeSpawnPoint.parent.Find("Helicopter");
                Transform finish = peak.firstCutsceneScout.transform.parent;
                Transform filmCraft = peak.endCutsceneFinal.transform.Find("CutsceneFinalEnding/Helicopter");
                Transform driver = finish.Find("Others/ScoutMaster/ScoutMaster Sit");
                // The scout master is hidden only when SleighDriver.Prepare accepts it.
                if (driver != null && SleighDriver.Prepare(driver))
                    foreach (Renderer model in driver.GetComponentsInChildren<Renderer>(true))
                        Hide(model);
                // The live helicopter is dressed with cabin false, so the renderers under every
                // child are hidden.
                GameObject liveCraft = Dress(live, false);
                if (liveCraft != null)
                {
                    // An empty transform at SleighArt.BoardingCleat on the live rig; the rope
                    // start and spawn point are aligned to it. It is destroyed along with the rig.
                    cleat = new GameObject("Boarding cleat").transform;
                    cleat.SetParent(liveCraft.transform, false);
                    cleat.localPosition = SleighArt.BoardingCleat;
                }
                // The spawn point is moved only while no rope exists. It is set so the anchor
                // point lands on the cleat: spawn = cleat − (anchorPoint − anchor root). With the
                // anchor point 0.5 above the root and the cleat at height 20, the spawn point goes
                // to height 19.5.
                if (liveCraft != null && sequence.ropeInstance == null)
                {
                    RopeAnchor anchor = sequence.ropeAnchorWithRopePref.GetComponent<RopeAnchor>();
                    if (anchor != null && anchor.anchorPoint != null)
                    {
                        hangingPoint = sequence.ropeSpawnPoint;
                        oldPoint = hangingPoint.localPosition;
                        Vector3 offset = anchor.anchorPoint.position - anchor.transform.position;
                        hangingPoint.position = cleat.position - offset;
                    }
                }
                // The end cutscene hull is dressed with cabin true, so only the Meshes, Door (…,
                // Guidebook… and Item children are hidden; other children keep rendering.
                GameObject finishCraft = Dress(finish, true);
                if (finishCraft != null)
                {
                    ending = new SleighEndingShot(peak, finishCraft.transform);
                    SleighBoardingRope.Add(peak, finishCraft.transform);
                }
                if (filmCraft != null)
                {
                    Dress(filmCraft.Find("Helicopter"), false);
                    Transform filmRope = filmCraft.Find("Rope");
                    if (filmRope != null && filmRope.TryGetComponent(out LineRenderer line))
                        WrapCutsceneRope(line);
                }
                SwapHeliSounds(peak.peakSequence);
                SwapHeliSounds(peak.endCutscene);
                SwapHeliSounds(peak.endCutsceneFinal);
                // fitted is set only after all dressing succeeds. A throw goes to the catch, which
                // undoes the partial work through Restore and leaves fitted null, so a later
                // trigger tries again.
                fitted = peak;
                // A rope that already exists is wrapped now, since its spawn patch has already
                // run.
                if (sequence.ropeInstance != null)
                    Wrap(sequence.ropeInstance);
            }
            catch (Exception error)
            {
                Restore();
                WinterPlugin.Log.LogError(error);
            }
        }

        private static GameObject Dress(Transform hull, bool cabin)
        {
            if (hull == null)
                return null;
            // The rig takes the layer of the last renderer hidden, or the hull's own layer when
            // nothing was hidden.
            int layer = hull.gameObject.layer;
            foreach (Transform part in hull)
            {
                if (!cabin || part.name == "Meshes"
                    || part.name.StartsWith("Door (", StringComparison.Ordinal)
                    || part.name.StartsWith("Guidebook", StringComparison.Ordinal)
                    || part.name == "Item")
                {
                    foreach (Renderer model in part.GetComponentsInChildren<Renderer>(true))
                    {
                        Hide(model);
                        layer = model.gameObject.layer;
                    }
                }
            }
            GameObject rig = SleighArt.Mount(hull, layer);
            rigs.Add(rig);
            SleighDriver.Seat(rig.transform, layer);
            return rig;
        }

        private static void Hide(Renderer part)
        {
            // The first recorded state wins, so hiding a renderer twice cannot replace its
            // original value with true.
            if (hidden.ContainsKey(part))
                return;
            hidden.Add(part, part.forceRenderingOff);
            part.forceRenderingOff = true;
        }

        private static void SwapHeliSounds(GameObject stage)
        {
            foreach (AudioSource source in stage.GetComponentsInChildren<AudioSource>(true))
            {
                AudioClip clip = source.clip;
                // Only clips whose name starts with "Au_Heli", ignoring case, are swapped.
                if (clip == null || !clip.name.StartsWith("Au_Heli", StringComparison.OrdinalIgnoreCase))
                    continue;
                sounds.Add((source, clip));
                SetClip(source, SleighArt.Bells);
            }
        }

        private static void SetClip(AudioSource source, AudioClip clip)
        {
            // A source that was playing is started again after the swap, from the start of the new
            // clip.
            bool playing = source.isPlaying;
            source.clip = clip;
            if (playing)
                source.Play();
        }

        private static void WrapCutsceneRope(LineRenderer line)
        {
            // Only one cutscene rope is tracked; its material and texture mode are kept for
            // Restore.
            filmRope = line;
            oldLine = line.sharedMaterial;
            lineMode = line.textureMode;
            line.sharedMaterial = SleighArt.PaperLine;
            line.textureMode = LineTextureMode.Tile;
        }

        /// <summary>
        /// A failure here rolls back only the rope, not the sleigh.
        /// </summary>
        private static void Wrap(Rope rope)
        {
            try
            {
                DressRope(rope);
            }
            catch (Exception error)
            {
                RestoreRope();
                WinterPlugin.Log.LogError(error);
            }
        }

        private static void DressRope(Rope rope)
        {
            RopeBoneVisualizer visualizer = rope.GetComponent<RopeBoneVisualizer>();
            if (visualizer == null || visualizer.ropeMaterial == null)
                return;
            // For a rope that is already wrapped, only the tip is re-pointed, because the cleat
            // may have been created after the first wrap.
            if (visualizer == liveRope)
            {
                AttachRopeTip();
                return;
            }
            RestoreRope();
            liveRope = visualizer;
            ropeFinish = visualizer.ropeMaterial;
            // The live material is recoloured in place, so this copy keeps its original properties
            // for RestoreRope to copy back.
            oldFinish = new Material(ropeFinish);
            WrappingPaperAppearance.ColorRope(ropeFinish);
            AttachRopeTip();
            RopeAnchor anchor = rope.attachedToAnchor;
            // The anchor's meshes are hidden as well.
            if (anchor != null)
                foreach (MeshRenderer model in anchor.GetComponentsInChildren<MeshRenderer>(true))
                    Hide(model);
        }

        private static void AttachRopeTip()
        {
            // Without a cleat, for example when no live sleigh was mounted, the rope keeps its own
            // start.
            if (cleat == null || liveRope.StartTransform == cleat)
                return;
            originalRopeTip = liveRope.StartTransform;
            liveRope.StartTransform = cleat;
        }

        private static void RestoreRope()
        {
            // The tip is put back only if it still points at the cleat.
            if (liveRope != null && cleat != null && liveRope.StartTransform == cleat)
                liveRope.StartTransform = originalRopeTip;
            originalRopeTip = null;
            if (oldFinish != null)
            {
                if (ropeFinish != null)
                    ropeFinish.CopyPropertiesFromMaterial(oldFinish);
                // The copy is destroyed once its properties have been copied back.
                UnityEngine.Object.Destroy(oldFinish);
            }
            ropeFinish = null;
            oldFinish = null;
            liveRope = null;
        }

        /// <summary>
        /// Each step checks for objects that Unity has already destroyed. Clearing fitted lets a
        /// later Fit dress again.
        /// </summary>
        private static void Restore()
        {
            ending?.Release();
            ending = null;
            if (hangingPoint != null)
                hangingPoint.localPosition = oldPoint;
            hangingPoint = null;
            foreach (GameObject rig in rigs)
            {
                if (rig != null)
                {
                    // Deactivation hides the rig at once, since Destroy is deferred to the end of
                    // the frame.
                    rig.SetActive(false);
                    UnityEngine.Object.Destroy(rig);
                }
            }
            rigs.Clear();
            foreach (KeyValuePair<Renderer, bool> item in hidden)
                if (item.Key != null)
                    item.Key.forceRenderingOff = item.Value;
            hidden.Clear();
            foreach ((AudioSource source, AudioClip clip) in sounds)
                if (source != null)
                    SetClip(source, clip);
            sounds.Clear();
            if (filmRope != null)
            {
                filmRope.sharedMaterial = oldLine;
                filmRope.textureMode = lineMode;
            }
            filmRope = null;
            oldLine = null;
            RestoreRope();
            cleat = null;
            SleighDriver.Release();
            fitted = null;
        }

        /// <summary>
        /// Clearing enabled and sceneId makes the next Apply count as a change.
        /// </summary>
        internal static void Reset()
        {
            Restore();
            enabled = false;
            sceneId = -1;
        }
    }
}
