/*
 * Turns an item's "TrailMix" child into a fruitcake by swapping its mesh, collider mesh and
 * material, and the item's UI icon, for assets from the WinterAssets.Fruitcake bundle and an
 * embedded image. The mesh, material and icon are built once, kept in static fields and shared by
 * every item configured later. Reset destroys the created material and icon and clears all three,
 * so the next Configure rebuilds them.
 */
using System;
using System.IO;
using UnityEngine;

namespace PeakWinterEvent;

internal static class FruitcakeArt
{
    private static Mesh? loaf;
    private static Material? crust;
    private static Texture2D? icon;

    internal static void Configure(Item item)
    {
        Transform trail = item.transform.Find("TrailMix");
        MeshRenderer renderer = trail.GetComponent<MeshRenderer>();
        if (!loaf)
            loaf = WinterAssets.Fruitcake.LoadAsset<Mesh>("loaf");
        if (!loaf)
            throw new InvalidDataException("Missing fruitcake mesh.");
        if (!crust)
        {
            var t = WinterAssets.Fruitcake.LoadAsset<Texture2D>("icing");
            if (!t)
                throw new InvalidDataException("Missing fruitcake texture.");
            // The material reuses the shader of the renderer on the first item configured, and the
            // property values below then apply to every later item too.
            crust = new Material(renderer.sharedMaterial.shader) { name = "Fruitcake crust", hideFlags = HideFlags.DontSave };
            crust.SetTexture("_BaseTexture", t);
            crust.SetFloat("_UseUV2", 0);
            crust.SetFloat("_VertexColorAmount", 0);
            crust.SetFloat("_HueStr1", 0);
            crust.SetFloat("_BaseSmooth", .18f);
            crust.SetFloat("_INTERACTABLE", 1);
            crust.EnableKeyword("_INTERACTABLE_ON");
        }
        if (!icon)
        {
            icon = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "Eternal Fruitcake",
                hideFlags = HideFlags.DontSave
            };
            // LoadImage resizes the 2x2 placeholder to the image's size, and passing true makes
            // the pixel data non-readable after upload.
            if (!icon.LoadImage(Resource("PeakWinterEvent.FruitcakeIcon"), true))
                throw new InvalidDataException("Invalid fruitcake icon.");
            icon.wrapMode = TextureWrapMode.Clamp;
        }
        trail.localPosition = new(0, .14f, .12f);
        trail.localRotation = Quaternion.identity;
        trail.localScale = Vector3.one;
        trail.GetComponent<MeshFilter>().sharedMesh = loaf;
        trail.GetComponent<MeshCollider>().sharedMesh = loaf;
        renderer.sharedMaterials = [crust];
        item.UIData.icon = icon;
        item.UIData.hasAltIcon = item.UIData.hasColorBlindIcon = false;
    }

    private static byte[] Resource(string name)
    {
        using Stream? stream = typeof(FruitcakeArt).Assembly.GetManifestResourceStream(name) ??
                               throw new InvalidDataException($"Missing embedded resource {name}");
        using var reader = new BinaryReader(stream);
        // With checked, a stream longer than int.MaxValue throws instead of wrapping to a wrong
        // length.
        return reader.ReadBytes(checked((int)stream.Length));
    }

    internal static void Reset()
    {
        if (crust) UnityEngine.Object.Destroy(crust);
        if (icon) UnityEngine.Object.Destroy(icon);
        crust = null;
        icon = null;
        loaf = null;
    }
}
