/*
 * Applies winter looks to native items without touching shared stock assets. HolidayItemSkins
 * finds each renderer by path, then a HolidayItemAppearance on the item records and swaps that
 * renderer's shared mesh and materials, hides hardware renderers and parents extra accessory
 * objects. Release puts back only the values that still hold the winter state. The static active
 * map pairs each target with its appearance, and Release removes that pair through Forget.
 * HolidayItemIcons patches icon lookup so it returns cached embedded portraits while the matching
 * winter feature flags are active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PeakWinterEvent;

/// <summary>Presentation state for an existing native item. Removing ownership restores shared stock assets.</summary>
internal sealed class HolidayItemAppearance : MonoBehaviour
{
    /// <summary>
    /// Component the appearance was applied for; it is the key in HolidayItemSkins.active and the
    /// argument passed to WinterDecor.Refresh.
    /// </summary>
    internal Component Target;

    /// <summary>
    /// Before and after state of one renderer, so Release can tell whether the winter mesh and
    /// materials are still in place.
    /// </summary>
    private sealed class MeshSwap
    {
        internal MeshFilter Filter;
        internal SkinnedMeshRenderer Skin;
        internal Renderer Renderer;
        internal Mesh Original;
        internal Mesh Winter;
        internal Material[] PreviousMaterials;
        internal Material[] WinterMaterials;

        /// <summary>
        /// Reads and writes the skinned renderer's mesh when there is one, otherwise the
        /// MeshFilter's; Replace refuses renderers that have neither.
        /// </summary>
        internal Mesh Mesh
        {
            get => Skin ? Skin.sharedMesh : Filter.sharedMesh;
            set
            {
                if (Skin)
                    Skin.sharedMesh = value;
                else
                    Filter.sharedMesh = value;
            }
        }
    }

    /// <summary>
    /// Swaps, hidden renderers and attachments are undone by Release in that order.
    /// </summary>
    private readonly List<MeshSwap> swaps = [];
    /// <summary>
    /// Each entry keeps the forceRenderingOff value from before Hide, not simply false.
    /// </summary>
    private readonly List<(Renderer renderer, bool disabled)> hidden = [];
    internal readonly List<GameObject> Attachments = [];

    /// <summary>
    /// Records the current materials before overwriting them. The swap is listed before any
    /// assignment, so a later failure in Apply still gets undone.
    /// </summary>
    internal void Replace(Renderer renderer, Mesh mesh, Material[] materials)
    {
        var swap = new MeshSwap
        {
            Filter = renderer.GetComponent<MeshFilter>(),
            Skin = renderer as SkinnedMeshRenderer,
            Renderer = renderer,
            PreviousMaterials = renderer.sharedMaterials,
            WinterMaterials = materials,
            Winter = mesh
        };
        // Throws before anything is recorded or changed.
        if (!swap.Filter && !swap.Skin)
            throw new InvalidOperationException("Missing mesh on " + renderer.name);
        swap.Original = swap.Mesh;
        swaps.Add(swap);
        // MeshFor can return the renderer's own stock mesh; in that case Original equals Winter
        // and Release leaves the mesh alone.
        if (swap.Original != mesh)
            swap.Mesh = mesh;
        renderer.sharedMaterials = materials;
    }

    internal void Hide(Renderer renderer)
    {
        hidden.Add((renderer, renderer.forceRenderingOff));
        renderer.forceRenderingOff = true;
    }

    /// <summary>
    /// Re-applies decor when the item is re-enabled. Target is still null during the AddComponent
    /// call in Apply, so that first enable does nothing.
    /// </summary>
    private void OnEnable()
    {
        if (Target)
            WinterDecor.Refresh(Target);
    }

    private void OnDestroy() => Release();

    /// <summary>
    /// Undoes every recorded change and can be called more than once, because each list is cleared
    /// at the end. Apply calls it on failure, Reset calls it, and destroying the item calls it.
    /// </summary>
    internal void Release()
    {
        if (Target is not null)
            HolidayItemSkins.Forget(Target);
        foreach (var swap in swaps)
        {
            if (swap.Renderer)
            {
                // Puts the stock mesh back only if the renderer still shows the winter mesh, so a
                // mesh set later by other code survives.
                if (swap.Original != swap.Winter
                    && (swap.Filter || swap.Skin)
                    && swap.Mesh == swap.Winter)
                    swap.Mesh = swap.Original;
                // Slots are compared one by one against the winter array. If every slot still
                // matches, the whole previous array is restored, even if it has a different
                // length. Otherwise only matching slots get the previous material. Example: winter
                // [A,B], current [A,X], previous [P,Q] gives [P,X]. If the lengths differ, the
                // materials are left untouched.
                var current = swap.Renderer.sharedMaterials;
                if (current.Length == swap.WinterMaterials.Length)
                {
                    var matches = true;
                    for (var i = 0; i < current.Length; i++)
                        if (current[i] != swap.WinterMaterials[i])
                            matches = false;
                        else if (i < swap.PreviousMaterials.Length)
                            current[i] = swap.PreviousMaterials[i];
                    swap.Renderer.sharedMaterials = matches ? swap.PreviousMaterials : current;
                }
            }
        }
        foreach (var (renderer, state) in hidden)
            if (renderer)
                renderer.forceRenderingOff = state;
        foreach (var attachment in Attachments)
            if (attachment)
            {
                // Destroy only takes effect later in the frame, so the object is deactivated first
                // to stop it rendering right away.
                attachment.SetActive(false);
                Destroy(attachment);
            }
        Attachments.Clear();
        swaps.Clear();
        hidden.Clear();
    }
}

/// <summary>Uses embedded winter inventory portraits while their winter features are active.</summary>
[HarmonyPatch]
internal static class HolidayItemIcons
{
    /// <summary>
    /// Decoded portraits keyed by resource name, kept until Unload.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> icons = new();

    /// <summary>
    /// Maps an item's display name to a resource key, but only while that item's feature flag is
    /// set; null means the stock icon stays.
    /// </summary>
    private static string Portrait(string name, WinterFeatures flags)
    {
        return name switch
        {
            "Bing Bong" when (flags & WinterFeatures.BingBongHat) != 0 => "BingBong",
            "Ancient Idol" when (flags & WinterFeatures.IdolHat) != 0 => "AncientIdol",
            "Marshmallow" when (flags & WinterFeatures.WinterReskins) != 0 => "Marshmallow",
            "Chain Launcher" when (flags & WinterFeatures.WinterReskins) != 0 => "ChainLauncher",
            _ => null
        };
    }

    [HarmonyPatch(typeof(Item.ItemUIData), nameof(Item.ItemUIData.GetIcon))]
    [HarmonyPostfix]
    private static void DisplayIcon(Item.ItemUIData __instance, ref Texture2D __result)
    {
        // Only the default icon is replaced, so a different icon returned by the original method
        // is kept.
        if (__result != __instance.icon)
            return;
        var key = Portrait(__instance.itemName, WinterDecor.ActiveFeatures);
        if (key == null)
            return;
        if (!icons.TryGetValue(key, out var icon))
        {
            using var source = typeof(HolidayItemIcons).Assembly.GetManifestResourceStream("PeakWinterEvent.HolidayIcons." + key);
            // A missing resource leaves the stock icon.
            if (source == null)
                return;
            using var data = new MemoryStream();
            source.CopyTo(data);
            // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
            // image.
            icon = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = "Winter " + key + " icon",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            // A failed decode is not cached, so the next call tries again.
            if (!icon.LoadImage(data.ToArray(), true))
            {
                Object.Destroy(icon);
                return;
            }
            icons.Add(key, icon);
        }
        __result = icon;
    }

    [HarmonyPatch(typeof(InventoryItemUI), nameof(InventoryItemUI.SetItem))]
    [HarmonyPostfix]
    private static void RefreshSlot(InventoryItemUI __instance, ItemSlot slot)
    {
        // Calling Portrait with every flag limits this to item names that can ever have a winter
        // portrait; GetIcon then applies the flags that are active now.
        if (__instance.isBackpack || !__instance.icon || slot == null || !slot.prefab
            || Portrait(slot.prefab.UIData.itemName, WinterFeatures.All) == null)
            return;
        var icon = slot.prefab.UIData.GetIcon();
        if (__instance.icon.texture != icon)
            __instance.icon.texture = icon;
    }

    internal static void Unload()
    {
        foreach (var icon in icons.Values)
            if (icon)
                Object.Destroy(icon);
        icons.Clear();
    }
}

/// <summary>Winter item reskins. Shared originals stay untouched; meshes and materials are swapped per item.</summary>
internal static class HolidayItemSkins
{
    /// <summary>
    /// One appearance per target, added only after Apply succeeds.
    /// </summary>
    private static readonly Dictionary<Component, HolidayItemAppearance> active = new();
    /// <summary>
    /// Built materials keyed by asset key; Part.Materials and Unload depend on it.
    /// </summary>
    private static readonly Dictionary<string, Material> materials = new(StringComparer.Ordinal);

    /// <summary>
    /// Describes one renderer to reskin: its path under the root, its winter mesh key, its material
    /// keys, and optionally a stock-mesh fingerprint.
    /// </summary>
    private sealed class Part
    {
        internal readonly string Path;
        private readonly string meshKey;
        private readonly string[] materialKeys;
        private readonly string nativeName;
        private readonly int nativeVertices;
        private readonly uint nativeIndices;
        private Material[] resolved;

        internal Part(string path, string mesh, params string[] materials) : this(path, mesh, null, 0, 0, materials)
        {
        }

        internal Part(string path, string mesh, string stockMesh, int vertices, uint indices, params string[] materials)
        {
            Path = path;
            meshKey = "items." + mesh;
            nativeName = stockMesh;
            nativeVertices = vertices;
            nativeIndices = indices;
            // Material keys get a prefix, so "plush" becomes "items.mat-plush".
            materialKeys = Array.ConvertAll(materials, key => "items.mat-" + key);
        }

        /// <summary>
        /// Loaded through WinterAssets on each access, not stored here.
        /// </summary>
        internal Mesh Mesh => WinterAssets.Load<Mesh>(meshKey);

        /// <summary>
        /// Parts with a stock fingerprint skip preloading the winter mesh; their materials are
        /// always preloaded.
        /// </summary>
        internal void Preload()
        {
            if (nativeName == null)
                WinterAssets.Preload<Mesh>(meshKey);
            foreach (var key in materialKeys)
                WinterAssets.Preload<Material>(key);
        }

        internal Material[] Materials
        {
            get
            {
                // The cached array is rebuilt when the dictionary no longer holds the same first
                // material, for example after Unload cleared it.
                if (resolved == null || !materials.TryGetValue(materialKeys[0], out var current) || current != resolved[0])
                    resolved = Array.ConvertAll(materialKeys, MaterialFor);
                return resolved;
            }
        }

        /// <summary>
        /// Keeps the renderer's current mesh when its name, vertex count, single submesh and index
        /// count all match the fingerprint. Example: a "BingBong" mesh with 38089 vertices and
        /// 110016 indices is kept and only gets new materials; any other mesh gets the winter mesh.
        /// </summary>
        internal Mesh MeshFor(Renderer renderer)
        {
            if (nativeName == null)
                return Mesh;
            var source = renderer is SkinnedMeshRenderer skin ? skin.sharedMesh
                : renderer.TryGetComponent<MeshFilter>(out var filter) ? filter.sharedMesh
                : null;
            return source && source.vertexCount == nativeVertices && source.subMeshCount == 1
                && source.GetIndexCount(0) == nativeIndices && source.name == nativeName
                ? source : Mesh;
        }
    }

    private static readonly Part[] plush =
    [
        new("Cube", "plush-body", "BingBong", 38089, 110016, "plush"),
        new("Lip Top", "plush-upper-lip", "Lip Top", 152, 576, "plush"),
        new("Lip Bottom", "plush-lower-lip", "Lip Bottom", 152, 576, "plush")
    ];

    private static readonly Part[] idol =
    [
        new("Cube", "idol-body", "gold", "crystal-a", "crystal-b")
    ];

    /// <summary>
    /// Renderer name prefixes hidden on luggage whose gift has HideHardware set.
    /// </summary>
    private static readonly string[] hardware = ["brackets", "Divider", "Handle", "Clasps"];
    private static readonly Part hat = new("Cube", "hat", "plush");

    /// <summary>
    /// Builds a runtime copy of the bundled material that uses the shader from a stock item prefab.
    /// The result is cached per key and destroyed by Unload.
    /// </summary>
    internal static Material MaterialFor(string key)
    {
        if (materials.TryGetValue(key, out var material))
            return material;
        var source = WinterAssets.Load<Material>(key);
        // Materials using the W/Character shader take their shader from the Bing Bong prefab; all
        // others take it from the Ancient Idol prefab.
        var character = source.shader.name == "W/Character";
        var model = character ? "0_Items/BingBong_Prop Variant" : "0_Items/AncientIdol";
        var stock = UnityEngine.Resources.Load<GameObject>(model)
            .transform.Find(character ? "Holder/Bing Bong Plush/Cube" : "Bing Bong statue/Cube")
            .GetComponent<Renderer>().sharedMaterial.shader;
        // Throws when the prefab's shader name differs from the bundled one, so a wrong shader is
        // never used.
        if (stock.name != source.shader.name)
            throw new InvalidOperationException("Missing installed item shader " + source.shader.name);
        material = new Material(source)
        {
            shader = stock,
            name = source.name,
            shaderKeywords = source.shaderKeywords
        };
        materials.Add(key, material);
        return material;
    }

    internal static bool IsApplied(Component owner) => active.ContainsKey(owner);

    internal static void Forget(Component component) => active.Remove(component);

    internal static void PreloadAncientCase()
    {
        var gift = gifts["LuggageAncient"];
        foreach (var part in gift.Parts)
            part.Preload();
        gift.Bow.Preload();
    }

    /// <summary>
    /// Reuses an existing appearance or adds one. Each part's renderer is looked up, where an empty
    /// path means the root itself. The finish callback then adds the accessories. Any missing
    /// renderer or other exception undoes everything done so far through Release and is rethrown;
    /// only a full success is registered in active.
    /// </summary>
    private static void Apply(Component target, Transform root, Part[] parts, Action<HolidayItemAppearance> finish)
    {
        var owner = target.GetComponent<HolidayItemAppearance>();
        if (!owner)
            owner = target.gameObject.AddComponent<HolidayItemAppearance>();
        owner.Target = target;
        try
        {
            foreach (var part in parts)
            {
                var transform = part.Path.Length == 0 ? root : root.Find(part.Path);
                if (!transform || !transform.TryGetComponent(out Renderer renderer))
                    throw new InvalidOperationException("Missing item renderer " + root.name + "/" + part.Path);
                owner.Replace(renderer, part.MeshFor(renderer), part.Materials);
            }
            finish(owner);
            active.Add(target, owner);
        }
        catch
        {
            owner.Release();
            throw;
        }
    }

    /// <summary>Accessories are children of the item object only.</summary>
    private static void Attach(HolidayItemAppearance owner, string name, Transform parent, Renderer body, Part part,
        Vector3 position, Quaternion rotation, float scale)
    {
        // Assets load before the GameObject exists, so a failed load leaves nothing behind.
        var mesh = part.Mesh;
        var materials = part.Materials;
        var accessory = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer), typeof(WinterMeshLifetime));
        // Listed right after creation so Release removes the object even if a later step throws.
        owner.Attachments.Add(accessory);
        accessory.transform.SetParent(parent, false);
        accessory.transform.SetLocalPositionAndRotation(position, rotation);
        accessory.transform.localScale = Vector3.one * scale;
        accessory.layer = body.gameObject.layer;
        accessory.GetComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = accessory.GetComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        // Starts with the body's visibility, culling flag and shadow mode; the last argument tells
        // Bind whether the accessory is parented to the body itself.
        renderer.enabled = body.enabled && body.gameObject.activeInHierarchy;
        renderer.forceRenderingOff = body.forceRenderingOff;
        renderer.shadowCastingMode = body.shadowCastingMode;
        accessory.GetComponent<WinterMeshLifetime>().Bind(body, renderer, parent == body.transform);
    }

    /// <summary>
    /// Returns silently when the plush or statue body is missing; problems after that point throw
    /// from Apply.
    /// </summary>
    internal static void ApplyHat(Item item, bool isIdol)
    {
        var root = item.transform.Find(isIdol ? "Bing Bong statue" : "Holder/Bing Bong Plush");
        var body = root ? root.Find("Cube")?.GetComponent<Renderer>() : null;
        if (!body)
            return;
        Apply(item, root, isIdol ? idol : plush, owner =>
        {
            Attach(owner, "Winter Santa hat", root, body, hat,
                new Vector3(-0.010f, 0.386f, 0.004f), new Quaternion(-0.72555673f, 0.040659305f, -0.043740865f, 0.6855663f), 0.2842573f);
        });
    }

    private sealed class Gift
    {
        internal readonly Part[] Parts;
        internal readonly Part Bow;
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;
        internal readonly float Scale;
        internal readonly bool HideHardware;

        /// <summary>
        /// Every bow uses the wrapping material.
        /// </summary>
        internal Gift(Part[] parts, string bow, Vector3 position, Quaternion rotation, float scale = 1, bool hideHardware = true)
        {
            Parts = parts;
            Bow = new Part("Lid", bow, "wrapping");
            Position = position;
            Rotation = rotation;
            Scale = scale;
            HideHardware = hideHardware;
        }
    }

    /// <summary>
    /// Keyed by luggage prefab name. The ancient case keeps its hardware visible and reskins its
    /// brackets, chains, hearts, handle and clasps as parts instead.
    /// </summary>
    private static readonly Dictionary<string, Gift> gifts = new(StringComparer.Ordinal)
    {
        ["LuggageSmall"] = new Gift(
            [new Part("", "small-base", "wrapping"), new Part("Lid", "small-lid", "wrapping")],
            "small-bow", new Vector3(0, 0.7389964f, 0.4369983f), Quaternion.identity),
        ["LuggageBig"] = new Gift(
            [new Part("", "big-base", "wrapping"), new Part("Lid", "big-lid", "wrapping")],
            "big-bow", new Vector3(0, 0.736f, 0.557f), Quaternion.identity),
        ["LuggageEpic"] = new Gift(
            [new Part("", "epic-base", "Epic Luggage", 968, 2724, "epic"), new Part("Lid", "epic-lid", "wrapping")],
            "epic-bow", new Vector3(-0.038f, 0.78f, 0.483f), Quaternion.identity),
        ["LuggageAncient"] = new Gift(
            [new Part("", "ancient-base", "ancient"), new Part("Lid", "ancient-lid", "ancient"),
             new Part("brackets.003", "ancient-brackets", "ancient"),
             new Part("Armature/Chain.001", "ancient-chain", "Chain.001", 14024, 33024, "metal"),
             new Part("Armature (1)/Chain.001", "ancient-chain", "Chain.001", 14024, 33024, "metal"),
             new Part("Heart", "ancient-heart", "ancient", "crystal"),
             new Part("Heart (1)", "ancient-heart-alt", "ancient", "crystal"),
             new Part("Handle.003", "ancient-handle", "ancient"),
             new Part("Lid/Clasps (1)", "ancient-clasp-left", "ancient"),
             new Part("Lid/Clasps.001 (1)", "ancient-clasp-right", "ancient")],
            "ancient-bow", new Vector3(-0.913f, -0.871f, -0.457f), new Quaternion(-0.4374833f, 0.8992265f, 3E-07f, -7E-07f),
            0.6289206f, false)
    };

    /// <summary>
    /// Normalizes the object name before the lookup. Example: "LuggageBig (2)(Clone)" loses
    /// "(Clone)" (7 characters), misses the table, then " (2)" is checked as digits and stripped to
    /// "LuggageBig".
    /// </summary>
    internal static void ApplyLuggage(Component luggage, string kind = null)
    {
        kind ??= luggage.name;
        if (kind.EndsWith("(Clone)", StringComparison.Ordinal))
            kind = kind.Substring(0, kind.Length - 7);
        if (!gifts.TryGetValue(kind, out var gift))
        {
            var paren = kind.LastIndexOf(" (", StringComparison.Ordinal);
            // Rejects names that do not end in " (digits)", including " ()" with no digits.
            if (paren < 0 || kind[kind.Length - 1] != ')' || paren + 3 >= kind.Length)
                return;
            for (var i = paren + 2; i < kind.Length - 1; i++)
                if (kind[i] is < '0' or > '9')
                    return;
            if (!gifts.TryGetValue(kind.Substring(0, paren), out gift))
                return;
        }
        // The luggage/Lid renderer is needed as the ribbon's body; without it nothing is applied.
        var shell = luggage.transform.Find("luggage");
        var lid = shell ? shell.Find("Lid") : null;
        if (!lid || !lid.TryGetComponent(out Renderer upper))
            return;
        Apply(luggage, shell, gift.Parts, owner =>
        {
            if (gift.HideHardware)
                foreach (var renderer in shell.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var name = renderer.name;
                    foreach (var prefix in hardware)
                        if (name.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            owner.Hide(renderer);
                            break;
                        }
                }
            Attach(owner, "Winter gift ribbon", lid, upper, gift.Bow, gift.Position, gift.Rotation, gift.Scale);
        });
    }

    internal static void Reset()
    {
        // Iterates over a copy, because Release calls Forget, which removes entries from active.
        foreach (var appearance in new List<HolidayItemAppearance>(active.Values))
            if (appearance)
                appearance.Release();
        active.Clear();
    }

    internal static void Unload()
    {
        foreach (var material in materials.Values)
            if (material)
                Object.Destroy(material);
        materials.Clear();
    }
}
