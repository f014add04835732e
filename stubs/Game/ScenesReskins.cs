// Stand-in for the game's Scoutmaster rigs and the rescue helicopter's parts, built in code from what the plugin looks for: not the game.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class GameHost
{
    // A Scoutmaster body under root: skinned to a hip, head and two legs, with his hat beside it.
    static SkinnedMeshRenderer ScoutmasterRig(Transform root, string body)
    {
        var r = At(root, body, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
        var hip = At(root, "Armature/Hip").transform;
        hip.localPosition = Vector3.up * 15;
        var head = At(hip, "Head").transform;
        head.localPosition = Vector3.up * 13;
        Model(head, "Eye", "M_scout_eyes_Scoutmaster", 1);
        Model(root, "Hat", "M_Scoutmaster", 1);
        var bones = new List<Transform> { hip, head };
        foreach (var side in new[] { "L", "R" })
        {
            var leg = At(hip, "Leg_" + side).transform;
            leg.localPosition = new Vector3(side == "L" ? -2 : 2, -1, 0);
            var knee = At(leg, "Knee_" + side).transform;
            knee.localPosition = Vector3.down * 6;
            var foot = At(knee, "Foot_" + side).transform;
            foot.localPosition = Vector3.down * 7;
            bones.AddRange(new[] { leg, knee, foot });
        }
        var mesh = Object.Instantiate(Box());
        mesh.name = "Scoutmaster";
        mesh.boneWeights = mesh.vertices.Select(_ => new BoneWeight { boneIndex0 = 0, weight0 = 1 }).ToArray();
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * r.transform.localToWorldMatrix).ToArray();
        r.sharedMesh = mesh;
        r.sharedMaterial = Mat("M_Scoutmaster");
        r.bones = bones.ToArray();
        r.rootBone = hip;
        return r;
    }

    // The ending's parts: the seated Scoutmaster with his landing clip, the cabin, the climbing scout's
    // hands and head, the helicopter's sound, the second camera and the film helicopter with its rope.
    static void RescueContent(PeakHandler ending, Transform scouts)
    {
        var sit = At(scouts, "Others/ScoutMaster/ScoutMaster Sit", typeof(Animator));
        ScoutmasterRig(sit.transform, "Body");
        var land = new AnimationClip { name = "A_Scoutmaster_PlaneLand" };
        land.SetCurve("Armature/Hip", typeof(Transform), "localPosition.y", new AnimationCurve(new Keyframe(0, 10, 0, 0)));
        sit.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { land } };
        Model(scouts, "Meshes", "M_Helicopter", 4);
        foreach (var part in new[] { "Scout/Head", "Scout/Hand_L", "Scout/Hand_R" }) At(scouts, part);
        var heli = ending.peakSequence.transform.Find("Heli/Helicopter").gameObject;
        heli.AddComponent<AudioSource>().clip = AudioClip.Create("Au_Heli_Loop", 22050, 1, 22050, false);
        At(ending.endCutsceneAnimator.transform, "MainCamera (1)", typeof(Camera));
        var film = ending.endCutsceneFinal.transform;
        Model(film, "CutsceneFinalEnding/Helicopter/Helicopter/Body", "M_Helicopter", 4);
        At(film, "CutsceneFinalEnding/Helicopter/Rope", typeof(LineRenderer)).GetComponent<LineRenderer>().sharedMaterial = Mat("M_Rope");
        ScoutmasterRig(At(film, "CutsceneFinalEnding/Scout_WakeUp/ScoutMaster").transform, "Body");
    }
}
