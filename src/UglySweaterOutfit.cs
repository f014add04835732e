using System.Collections.Generic;
using UnityEngine;

namespace PeakWinterEvent;

/// <summary>
/// Players need second, live clones because their body mesh is skinned and animated. This is therefore
/// instantiated per player, not per item, and changes no stock mesh.
/// </summary>
internal sealed class UglySweaterOutfit : MonoBehaviour
{
    SkinnedMeshRenderer body, knit;
    Mesh fittedBody;
    CharacterBackpackHandler pack;
    MeshRenderer[] belt;
    bool[] originalRenderingOff;

    internal void Fit(SkinnedMeshRenderer scout, BackpackOnBackVisuals visual)
    {
        body = scout;
        pack = GetComponent<CharacterBackpackHandler>();
        // Hide the worn belt meshes, and restore exactly the flags they had when the sweater comes off.
        belt = BeltMeshes(visual);
        originalRenderingOff = new bool[belt.Length];
        for (int i = 0; i < belt.Length; i++)
        {
            // Stores each flag so that Restore puts back exactly what was there.
            originalRenderingOff[i] = belt[i].forceRenderingOff;
            belt[i].forceRenderingOff = true;
        }
    }

    static MeshRenderer[] BeltMeshes(BackpackOnBackVisuals visual)
    {
        var meshes = new List<MeshRenderer>();
        foreach (MeshRenderer renderer in visual.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Renderers under an Item are left alone. Only the other renderers are hidden.
            if (!renderer.GetComponentInParent<Item>())
                meshes.Add(renderer);
        }
        return meshes.ToArray();
    }

    internal void Show(Character scout)
    {
        if (!body)
            return;
        // A new body mesh needs a new knit, because bones and bindposes come from that mesh.
        if (fittedBody != body.sharedMesh)
        {
            fittedBody = body.sharedMesh;
            if (knit)
            {
                // Disabled first because Destroy waits until the end of the frame. This keeps the
                // old knit from drawing meanwhile.
                knit.enabled = false;
                Destroy(knit.gameObject);
            }
            knit = fittedBody ? UglySweaterArt.Wear(body) : null;
        }
        if (!knit)
            return;

        // Hidden in the local first-person view and for the local player carrying this scout.
        bool localScout = scout.IsLocal && !scout.data.fullyPassedOut
            && !scout.data.dead && !MainCameraMovement.IsSpectating;
        bool carriedScout = !scout.IsLocal && scout.data.carrier && scout.data.carrier.IsLocal;
        // Follows the body's own visibility and shadow mode.
        knit.enabled = !localScout && !carriedScout && body.enabled && !body.forceRenderingOff && !WrappedScouts.IsWrapped(scout);
        knit.shadowCastingMode = body.shadowCastingMode;
    }

    internal void Remove()
    {
        Restore();
        Destroy(this);
    }

    void OnDestroy()
    {
        // Also covers destruction without Remove. Restore can run twice, because knit and belt are
        // cleared after use.
        Restore();
        UglyChristmasSweater.Forget(pack, this);
    }

    void Restore()
    {
        if (knit)
        {
            knit.enabled = false;
            Destroy(knit.gameObject);
            knit = null;
        }
        if (belt == null)
            return;
        for (int i = 0; i < belt.Length; i++)
        {
            if (belt[i])
                belt[i].forceRenderingOff = originalRenderingOff[i];
        }
        belt = null;
    }
}
