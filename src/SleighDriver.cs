using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PeakWinterEvent
{
    /// The winter Scoutmaster in his Santa coat and hat, seated at the sleigh's controls.
    /// A copy of the Scoutmaster is posed once, its legs tucked to the seat, and baked into
    /// a static mesh; his eyes, the outfit and the hat are placed beside it.
    internal static class SleighDriver
    {
        private static Mesh driver;
        private static Mesh coat;
        private static Material[] uniform;
        private static Vector3 bodyOffset, crown;
        private static Quaternion bodyRotation;
        private static readonly List<Eye> eyes = new List<Eye>(2);

        private struct Eye
        {
            internal Mesh mesh; internal Material material; internal Vector3 position, scale; internal Quaternion rotation;
        }

        /// <summary>
        /// Model units to sleigh units: 1 unit on the body becomes 0.098 on the sleigh.
        /// </summary>
        private const float Scale = 0.098f;
        /// <summary>
        /// The sleigh-local point the hip lands on.
        /// </summary>
        private static readonly Vector3 seat = new Vector3(0.0f, 0.65f, 0.9f);

        internal static bool Prepare(Transform original)
        {
            // A disposable wardrobe: the running scout must not be posed or re-dressed,
            // only an inactive copy of it.
            var wardrobe = new GameObject("Scoutmaster wardrobe");
            // The copy is instantiated under an inactive parent, so its components never wake
            // while it is posed and baked.
            wardrobe.SetActive(false);
            try
            {
                var instance = Object.Instantiate(original.gameObject, wardrobe.transform, false);
                Vector3 hip;
                var body = instance.transform;
                // The copy sits at the body origin with unit scale, so the body-local values below
                // are in the model's own units.
                body.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                body.localScale = Vector3.one;
                var skinned = instance.GetComponentInChildren<SkinnedMeshRenderer>(true);
                var bones = skinned.bones;
                Transform Bone(string name) => Array.Find(bones, bone => bone && bone.name == name);
                // Where the hat sits, held in the head's frame so it follows the seated pose.
                var head = Bone("Head");
                // Measured on the unposed copy, before the clip is sampled.
                var headCrown = head.InverseTransformPoint(body.TransformPoint(new Vector3(0f, 30.15f, 2.3f)));
                var landing = Array.Find(instance.GetComponent<Animator>().runtimeAnimatorController.animationClips,
                    clip => clip.name == "A_Scoutmaster_PlaneLand");
                // World point onto a given seat's crop.
                Vector3 FromSeat(Vector3 world) => seat + (body.InverseTransformPoint(world) - hip) * Scale;
                // Without the landing clip there is no seated pose. The finally block still
                // destroys the copy.
                if (!landing) return false;
                landing.SampleAnimation(instance, 0f);
                // Measured after sampling. FromSeat maps this hip exactly onto seat.
                hip = body.InverseTransformPoint(Bone("Hip").position);
                foreach (string side in new[] { "L", "R" })
                {
                    // Each foot is planted beside the seat, a little out to its side and forward.
                    float x = (side == "L" ? -1f : 1f);
                    var footOut = seat + new Vector3(x * 0.47f, -0.52f, 0.07f);
                    // The seat offsets divided by Scale give the ankle in body units: (±0.47,
                    // -0.52, 0.07) / 0.098 ≈ (±4.80, -5.31, 0.71) from the hip. The bend (±1, 0,
                    // 0.61) points each knee outward and forward.
                    TuckLeg(Bone("Leg_" + side), Bone("Knee_" + side), Bone("Foot_" + side),
                        body.TransformPoint(hip + (footOut - seat) / Scale),
                        body.TransformDirection(new Vector3(x, 0f, 0.61f)));
                }
                // Renderer pose relative to the body. Seat places the baked mesh with these
                // values.
                bodyOffset = FromSeat(skinned.transform.position);
                bodyRotation = Quaternion.Inverse(body.rotation) * skinned.transform.rotation;
                crown = FromSeat(head.TransformPoint(headCrown));
                // Cleared so a repeated Prepare does not seat extra eyes.
                eyes.Clear();
                // Eyes are separate mesh objects under the head. They are found by material name
                // and stored in sleigh space.
                foreach (var filter in head.GetComponentsInChildren<MeshFilter>(true))
                    if (filter.TryGetComponent(out MeshRenderer meshRenderer) && meshRenderer.sharedMaterial &&
                        meshRenderer.sharedMaterial.name == "M_scout_eyes_Scoutmaster")
                        eyes.Add(new Eye
                        {
                            mesh = filter.sharedMesh,
                            material = meshRenderer.sharedMaterial,
                            position = FromSeat(filter.transform.position),
                            rotation = Quaternion.Inverse(body.rotation) * filter.transform.rotation,
                            scale = filter.transform.lossyScale * Scale
                        });
                uniform = skinned.sharedMaterials;

                // The Santa outfit is baked from the posed body; with the coat on, the body
                // switches to its under-coat mesh and winter material slots.
                // A repeated Prepare frees the meshes it baked before.
                if (coat) Object.Destroy(coat);
                coat = ScoutmasterOutfit.Bake(skinned);
                // The body is swapped only when a coat was baked and the body has three material
                // slots. Otherwise the original mesh and materials stay.
                var undercoat = coat != null && uniform.Length == 3
                    ? ScoutmasterOutfit.UnderCoat(skinned.sharedMesh) : null;
                if (undercoat != null)
                {
                    // This changes the copy only. The bake below must come after it to capture the
                    // under-coat geometry.
                    skinned.sharedMesh = undercoat;
                    uniform = ScoutmasterOutfit.WinterSlots(uniform);
                }
                if (driver) Object.Destroy(driver);
                driver = new Mesh { name = "Seated Scoutmaster" };
                // With useScale false the renderer's scale is left out; Seat applies Scale
                // instead.
                skinned.BakeMesh(driver, false);
                driver.UploadMeshData(true); // no longer readable from script once uploaded
                return true;
            }
            finally
            {
                // Runs on both returns. Destroy is deferred, so the copy lives until the end of
                // the frame.
                Object.Destroy(wardrobe);
            }
        }

        // Skinned geometry still reads the bind pose; two-bone solve to the footmark.
        private static void TuckLeg(Transform thigh, Transform knee, Transform foot, Vector3 ankle, Vector3 bend)
        {
            // The foot's world rotation is kept so turning the thigh and knee does not swing it.
            var footRotation = foot.rotation;
            var toAnkle = ankle - thigh.position;
            var dir = toAnkle.normalized;
            float upper = Vector3.Distance(thigh.position, knee.position);
            float lower = Vector3.Distance(knee.position, foot.position);
            // Law of cosines: the distance along the hip-ankle line to the knee's projection. With
            // upper 4, lower 3 and reach 5: along = (16 - 9 + 25) / 10 = 3.2, across = 2.4.
            float along = (upper * upper - lower * lower + toAnkle.sqrMagnitude) / (2f * toAnkle.magnitude);
            // Clamped at 0 when the ankle is out of reach, so the leg straightens instead of
            // producing NaN.
            float across = Mathf.Sqrt(Mathf.Max(0f, upper * upper - along * along));
            // The knee side comes from bend, with its component along the leg removed.
            var wanted = dir * along + Vector3.ProjectOnPlane(bend, dir).normalized * across;
            // Thigh first: the knee's new position feeds the lower bone's rotation.
            thigh.rotation = Quaternion.FromToRotation(knee.position - thigh.position, wanted) * thigh.rotation;
            knee.rotation = Quaternion.FromToRotation(foot.position - knee.position, ankle - knee.position) * knee.rotation;
            foot.rotation = footRotation;
        }

        internal static void Seat(Transform sleigh, int layer)
        {
            // There is nothing to seat before Prepare succeeds or after Release.
            if (!driver) return;
            var body = new GameObject("Scoutmaster", typeof(MeshFilter), typeof(MeshRenderer))
            {
                layer = layer
            };
            body.transform.SetParent(sleigh, false);
            body.transform.SetLocalPositionAndRotation(bodyOffset, bodyRotation);
            body.transform.localScale = Vector3.one * Scale;
            body.GetComponent<MeshFilter>().sharedMesh = driver;
            body.GetComponent<MeshRenderer>().sharedMaterials = uniform;
            for (int i = 0; i < eyes.Count; i++)
            {
                var eye = new GameObject("Scoutmaster eye", typeof(MeshFilter), typeof(MeshRenderer))
                {
                    layer = layer
                };
                // Eyes hang off the sleigh, not the body, because their position and scale already
                // include Scale.
                eye.transform.SetParent(sleigh, false);
                eye.transform.SetLocalPositionAndRotation(eyes[i].position, eyes[i].rotation);
                eye.transform.localScale = eyes[i].scale;
                eye.GetComponent<MeshFilter>().sharedMesh = eyes[i].mesh;
                eye.GetComponent<MeshRenderer>().sharedMaterial = eyes[i].material;
            }
            // A child mesh object keeps the body renderer off the generated coat material.
            if (coat)
            {
                var clothes = new GameObject("Scoutmaster Santa outfit", typeof(MeshFilter), typeof(MeshRenderer))
                {
                    layer = layer
                };
                // As a child it inherits the body's offset, rotation and Scale.
                clothes.transform.SetParent(body.transform, false);
                clothes.GetComponent<MeshFilter>().sharedMesh = coat;
                clothes.GetComponent<MeshRenderer>().sharedMaterial = ScoutmasterOutfit.Fabric;
            }

            var hat = new GameObject("Driver's Santa hat", typeof(MeshFilter), typeof(MeshRenderer))
            {
                layer = layer
            };
            hat.transform.SetParent(sleigh, false);
            // The hat sits 0.15 above the crown with a fixed turn and size, independent of the
            // head's rotation.
            hat.transform.SetLocalPositionAndRotation(
                crown + Vector3.up * 0.15f, Quaternion.Euler(-91f, 2f, -5f));
            hat.transform.localScale = Vector3.one * 0.29f;
            hat.GetComponent<MeshFilter>().sharedMesh = WinterAssets.Load<Mesh>("items.hat");
            hat.GetComponent<MeshRenderer>().sharedMaterial = HolidayItemSkins.MaterialFor("items.mat-plush");
        }

        // Frees the baked meshes and the captured pose data.
        internal static void Release()
        {
            if (driver) Object.Destroy(driver);
            if (coat) Object.Destroy(coat);
            driver = null;
            coat = null;
            uniform = null;
            eyes.Clear();
        }
    }

    sealed class SleighEndingShot
    {
        readonly Transform sleigh, climbingHead;
        readonly Camera boarding, passengers;
        readonly PeakHandler ending;
        readonly SleighBoardingHead boarder;
        Camera moved;
        Vector3 previousPosition;
        Quaternion previousRotation;

        /// <summary>
        /// Subscribes to the render pipeline's static camera events. Release must run to
        /// unsubscribe and to put a moved camera back.
        /// </summary>
        internal SleighEndingShot(PeakHandler peak, Transform rig)
        {
            sleigh = rig;
            var director = peak.endCutsceneAnimator.transform;
            boarding = director.Find("MainCamera")?.GetComponent<Camera>();
            passengers = director.Find("MainCamera (1)")?.GetComponent<Camera>();
            ending = peak;
            climbingHead = Array.Find(peak.firstCutsceneScout
                .GetComponentsInChildren<Transform>(true), bone => bone.name == "Head");
            // The head-size helper is added only when both the boarding camera and the head exist.
            if (boarding && climbingHead)
            {
                boarder = peak.firstCutsceneScout.gameObject.AddComponent<SleighBoardingHead>();
                boarder.Shot = boarding;
                boarder.Head = climbingHead;
            }

            RenderPipelineManager.beginCameraRendering += Frame;
            RenderPipelineManager.endCameraRendering += Restore;
        }

        /// <summary>
        /// In the guard, &amp;&amp; binds before ||: any other camera is skipped, and so is every
        /// camera once the sleigh is gone or hidden.
        /// </summary>
        void Frame(ScriptableRenderContext context, Camera camera)
        {
            // Only these two director cameras, and only while the sleigh is shown.
            if (camera != boarding && camera != passengers ||
                sleigh == null || !sleigh.gameObject.activeInHierarchy) return;
            var pose = camera.transform;
            // Fully reframed within 4 m of the sleigh, fading back to the original view by 13 m.
            float distance = sleigh.InverseTransformPoint(pose.position).magnitude;
            float blend = 1f - Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(4f,13f,distance));
            // Past 13 nothing is saved, so moved stays null and Restore leaves the camera alone.
            if (blend <= 0f) return;

            // Both views are placed in the sleigh's own frame.
            Vector3 cameraSpot, lookAt;
            if (camera == boarding && climbingHead)
            {
                // Look at the climbing scout's head, pulled a little toward a fixed point
                // in the sleigh, from a camera spot beside it.
                lookAt = Vector3.Lerp(sleigh.InverseTransformPoint(climbingHead.position),
                    new Vector3(-1.6f, 0.7f, 0f), 0.22f);
                // The camera sits 1.06 above the look point's height, so it looks down at the
                // head.
                cameraSpot = new Vector3(-5.2f, lookAt.y + 1.06f, 3.25f);
            }
            else
            {
                // Only the sideways x is averaged. With no visible scouts, the look point falls on
                // the sleigh's centre line.
                float cx = 0f; int count = 0;
                foreach (var reference in ending.cutsceneScoutRefs)
                    if (reference && reference.gameObject.activeInHierarchy)
                    { cx += sleigh.InverseTransformPoint(reference.transform.position).x; count++; }
                // Look across at the average sideways position of the visible scouts.
                lookAt = new Vector3(count > 0 ? cx / count : 0f, 1.25f, -0.94f);
                // Here too, cameraSpot is where the camera stands and lookAt is the point it looks at.
                cameraSpot = new Vector3(3.05f, 2.30f, 2.75f);
            }

            // The animated pose is saved before moving. Restore puts it back after this camera
            // renders.
            previousPosition = pose.position;
            previousRotation = pose.rotation;
            moved = camera;
            Vector3 externalPosition = sleigh.TransformPoint(cameraSpot);
            // Up follows the sleigh, so the framing tilts with it.
            Quaternion externalRotation = Quaternion.LookRotation(
                sleigh.TransformPoint(lookAt) - externalPosition, sleigh.up);

            // Restored after rendering, so the animated pose stays untouched.
            pose.SetPositionAndRotation(
                Vector3.Lerp(previousPosition,externalPosition,blend),
                Quaternion.Slerp(previousRotation,externalRotation,blend));
        }

        void Restore(ScriptableRenderContext context, Camera camera)
        {
            // The !moved check also catches a camera destroyed since Frame.
            if (camera != moved || !moved) return;
            moved.transform.SetPositionAndRotation(previousPosition,
                previousRotation);
            moved = null;
        }

        internal void Release()
        {
            // A camera still moved, as when released mid-render, is put back before unsubscribing.
            if (moved) Restore(default, moved);
            if (boarder)
            {
                // Disabled first so OnDisable puts the head scale back now. Destroy only happens
                // at the end of the frame.
                boarder.enabled = false;
                Object.Destroy(boarder);
            }
            RenderPipelineManager.beginCameraRendering -= Frame;
            RenderPipelineManager.endCameraRendering -= Restore;
        }
    }

    /// Keeps the climbing scout's head at full size while the boarding camera is live,
    /// and puts back the animated scale at the next update or when disabled.
    sealed class SleighBoardingHead : MonoBehaviour
    {
        internal Camera Shot;
        internal Transform Head;
        Vector3 animatedScale;
        bool changed;

        /// <summary>
        /// Each frame starts from the animated scale, before LateUpdate may override it again.
        /// </summary>
        void Update() => RestorePose();
        void OnDisable() => RestorePose();

        // Runs after the animator has written the head's scale for this frame.
        void LateUpdate()
        {
            // Acts only while the boarding camera is active and enabled.
            if (!Head || !Shot || !Shot.isActiveAndEnabled) return;
            animatedScale = Head.localScale;
            // Already full size: there is nothing to restore, and changed stays false.
            if (animatedScale == Vector3.one) return;
            Head.localScale = Vector3.one;
            changed = true;
        }

        void RestorePose()
        {
            if (changed && Head) Head.localScale = animatedScale;
            changed = false;
        }
    }
}
