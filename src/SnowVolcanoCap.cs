/*
 * Puts a snow-cap mesh beside a mountain model and keeps the cap's visibility in step with the
 * mountain's renderer. Create returns null if the model has no MeshRenderer or the mesh or
 * material fail to load. Sync can be called again to copy the mountain's active, enabled and
 * forceRenderingOff state onto the cap.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace PeakWinterEvent;

internal sealed class SnowVolcanoCap : MonoBehaviour
{
    MeshRenderer mountain;
    MeshRenderer coating;
    Boolean trackEnabled;

    internal static SnowVolcanoCap Create(Transform model)
    {
        if (!model.TryGetComponent(out MeshRenderer source)) return null;
        Mesh mesh = WinterAssets.Load<Mesh>("snow.cap-mesh");
        Material material = SnowSurfaces.TerrainMaterial("cap-material");
        if (!mesh || !material) return null;

        GameObject go = new(
            "Winter Event distant snow cap",
            typeof(MeshFilter),
            typeof(MeshRenderer)
        )
        { layer = model.gameObject.layer };
        // Shares the model's parent and layer at local position zero, with a fixed local rotation
        // and scale.
        go.transform.SetParent(model.parent, false);
        go.transform.localRotation = new(-0.49999994F, 0.5000001F, 0.5000002F, 0.49999967F);
        go.transform.localScale = new(0.7436801F, 0.7436802F, 0.7436802F);
        go.GetComponent<MeshFilter>().sharedMesh = mesh;

        SnowVolcanoCap result = go.AddComponent<SnowVolcanoCap>();
        result.mountain = source;
        // The enabled flag is followed only if the mountain renderer was enabled when the cap was
        // created.
        result.trackEnabled = source.enabled;
        result.coating = go.GetComponent<MeshRenderer>();
        result.coating.sharedMaterial = material;
        result.Sync();
        return result;
    }

    internal void Sync()
    {
        if (!mountain || !coating) return;
        // The mountain renderer can be disabled without deactivating its
        // object, so its enabled state is followed too.
        Boolean shown = mountain.gameObject.activeInHierarchy && (!trackEnabled || mountain.enabled);
        // Writes only on change.
        if (coating.enabled != shown) coating.enabled = shown;
        if (coating.forceRenderingOff != mountain.forceRenderingOff)
            coating.forceRenderingOff = mountain.forceRenderingOff;
    }

    internal void Release()
    {
        // Deactivating first hides the cap at once, since Destroy takes effect later in the frame.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }
}
