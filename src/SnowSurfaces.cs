/*
 * Swaps the game's materials for winter versions per region, caching each (material, region)
 * answer, null included, so every pair is resolved once. Get routes by region: summit plants and
 * Citadel stone become recolored clones, Caldera, Gloom and VoidShore go through ExtendedSurface,
 * and other regions map names to bundled terrain keys through Match and TerrainMaterial. Bundled
 * assets are preloaded by QueueTerrainAssets and polled by TerrainAssetsReady, while
 * CaptureInstalledShaders records the scene's own copies of three shaders so bundled materials can
 * be rebound to them. Reset destroys every material created here and clears all caches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakWinterEvent;

internal static class SnowSurfaces
{
	/// <summary>
	/// Null results are stored too, so a material with no winter version is not matched again.
	/// </summary>
	private static readonly Dictionary<(Material, SnowRegion), Material> replacements = new();
	private static readonly Dictionary<string, Material> terrainMaterials = new(StringComparer.Ordinal);
	/// <summary>
	/// Materials created by this class; Reset destroys them, while materials used straight from the
	/// bundle are never added.
	/// </summary>
	private static readonly List<Material> owned = new();
	private static readonly Dictionary<string, Shader> installedShaders = new(StringComparer.Ordinal);
	/// <summary>
	/// Lets each shader be inspected once across all renderers until Reset.
	/// </summary>
	private static readonly HashSet<Shader> seenShaders = new();
	/// <summary>
	/// Reused buffer for GetSharedMaterials, filled anew on each call.
	/// </summary>
	private static readonly List<Material> shaderSlots = new();
	/// <summary>
	/// Filled by TerrainMaterial and SnowyRock so TrackSlope can answer for winter materials.
	/// </summary>
	private static readonly Dictionary<Material, float> trackSlopes = new();

	internal static bool TryTrackContact(ref RaycastHit hit)
		=> TrackSurface.TryContact(ref hit, false);

	/// <summary>
	/// The cache is checked before nativeAlpine, so registered winter materials answer either way;
	/// native names are only read when nativeAlpine is set, and 2 is returned for null or unknown
	/// materials.
	/// </summary>
	internal static float TrackSlope(Material material, bool nativeAlpine)
	{
		if (!material) return 2f;
		if (trackSlopes.TryGetValue(material, out var slope)) return slope;
		if (!nativeAlpine) return 2f;
		var name = material.name;
		// Strips the 11-character " (Instance)" suffix, so "M_snow-UV (Instance)" matches
		// "M_snow-UV".
		if (name.EndsWith(" (Instance)", StringComparison.Ordinal)) name = name[..^11];
		return name switch
		{
			"M_snow-UV" => .5f,
			"M_Rock_ice" => TopSlope(material, .554f),
			"M_Rock_peak Snow" => TopSlope(material, .736f),
			_ => 2f,
		};
	}

	/// <summary>
	/// Averages the x and y of _TopSurfaceTightness and clamps to 0.5–1: x .4 and y .8 give .6,
	/// while .2 and .4 give .3, raised to .5; without the property the fallback is returned.
	/// </summary>
	private static float TopSlope(Material material, float fallback = .736f)
	{
		if (!material.HasProperty("_TopSurfaceTightness")) return fallback;
		var tight = material.GetVector("_TopSurfaceTightness");
		return Mathf.Clamp((tight.x + tight.y) * .5f, .5f, 1f);
	}

	/// <summary>
	/// Each key is prefixed with "snow." to form the asset name used by TerrainMaterial.
	/// </summary>
	private static readonly string[] climbMaterials =
	{
		"shore-rock", "shore-basalt", "tropics-rock", "forest-rock", "mesa-sand",
		"summit-rock", "cap-material", "plane", "bark", "bush", "cactus", "canopy",
		"fern", "mushroom", "palm", "palm-opaque", "pine", "thorns",
	};
	private static readonly List<AssetBundleRequest> terrainLoads = new();

	internal static void QueueTerrainAssets()
	{
		// Drops requests left from an earlier queue before starting new ones; loads that return
		// null are not tracked.
		terrainLoads.Clear();
		foreach (var key in climbMaterials)
		{
			var load = WinterAssets.Preload<Material>("snow." + key);
			if (load != null) terrainLoads.Add(load);
		}
		var cap = WinterAssets.Preload<Mesh>("snow.cap-mesh");
		if (cap != null) terrainLoads.Add(cap);
	}

	internal static bool TerrainAssetsReady()
	{
		// Finished requests are removed from the end so later polls skip them; the first
		// unfinished one returns false, and an empty list means ready.
		while (terrainLoads.Count > 0)
		{
			var last = terrainLoads.Count - 1;
			if (!terrainLoads[last].isDone) return false;
			terrainLoads.RemoveAt(last);
		}
		return true;
	}

	internal static void CaptureInstalledShaders(MeshRenderer renderer)
	{
		// The count can only reach 3 once all three wanted names are captured, so later renderers
		// are skipped.
		if (installedShaders.Count == 3) return;

		renderer.GetSharedMaterials(shaderSlots);
		foreach (var material in shaderSlots)
		{
			if (!material) continue;
			var shader = material.shader;
			// HashSet.Add returns false for a shader already seen, skipping it.
			if (!shader || !seenShaders.Add(shader)) continue;
			var name = shader.name;
			if (name == "W/Peak_Rock" || name == "GD/FoliageGD" || name == "GD/FoliageGD-Opaque")
				installedShaders[name] = shader;
		}
	}

	internal static Material TerrainMaterial(string key)
	{
		// Cached per key, so the bundle is loaded and any clone made only once.
		if (terrainMaterials.TryGetValue(key, out var material)) return material;
		var source = WinterAssets.Load<Material>("snow." + key);
		// When the scene holds a different shader object with the same name, the bundle material
		// is cloned onto the scene's shader; otherwise the bundle material is used as is.
		if (installedShaders.TryGetValue(source.shader.name, out var installed)
			&& installed != source.shader)
		{
			// Keeps the source name without the " (Winter)" suffix that Clone adds.
			material = new Material(source) { name = source.name, shader = installed };
			material.hideFlags = HideFlags.DontSave;
			owned.Add(material);
		}
		else material = source;
		terrainMaterials.Add(key, material);
		// Basalt falls back to .982 and the listed rocks to .736 when tightness is missing; other
		// keys get no slope entry.
		if (key == "shore-basalt") trackSlopes[material] = TopSlope(material, .982f);
		else if (key is "shore-rock" or "tropics-rock" or "forest-rock"
			or "mesa-sand" or "summit-rock")
			trackSlopes[material] = TopSlope(material);
		return material;
	}

	internal static Material Get(Material source, SnowRegion region)
	{
		var key = (source, region);
		if (replacements.TryGetValue(key, out var cached)) return cached;

		var name = source.name;
		if (name.EndsWith(" (Instance)", StringComparison.Ordinal)) name = name[..^11];

		// Summit and GloomPeak try plant recolors first and fall through to surface rules when the
		// name is not a known plant.
		if ((region == SnowRegion.Summit || region == SnowRegion.GloomPeak)
			&& SummitGarden(source, name, out cached))
		{
			replacements.Add(key, cached);
			return cached;
		}

		// GloomPeak reuses the Gloom surface rules.
		if (region == SnowRegion.GloomPeak)
			cached = ExtendedSurface(source, name, SnowRegion.Gloom);
		else if (region == SnowRegion.Citadel)
			cached = name == "M_temple_stone_Citadel" || name == "M_temple_stone_Dagger"
				? CitadelStone(source) : null;
		else if (region == SnowRegion.Caldera || region == SnowRegion.Gloom
			|| region == SnowRegion.VoidShore)
			cached = ExtendedSurface(source, name, region);
		else
		{
			var replacement = Match(name, region);
			// Regions without their own branch resolve a name to a bundled terrain key, or null
			// when none applies.
			cached = replacement == null ? null : TerrainMaterial(replacement);
		}
		replacements.Add(key, cached);
		return cached;
	}

	/// <summary>
	/// Clones the stone with fixed colors; the source is left unchanged.
	/// </summary>
	private static Material CitadelStone(Material source)
	{
		var material = Clone(source);
		material.SetColor("_Tint", new Color(.86f, .93f, .95f));
		material.SetColor("_BaseColor", new Color(.14f, .38f, .33f, .96f));
		material.SetColor("_Color1", new Color(.10f, .23f, .24f, 1));
		material.SetColor("_Color21", new Color(.30f, .12f, .12f, .72f));
		material.SetColor("_TopColor", new Color(.44f, .48f, .45f));
		return material;
	}

	/// <summary>
	/// The return relies on Unity's Material-to-bool conversion, true only when a clone was made.
	/// </summary>
	private static bool SummitGarden(Material source, string name, out Material plant)
	{
		plant = null;
		if (name == "M_Grass_GD 1")
		{
			plant = Clone(source);
			plant.SetColor("_Tint", new Color(.93f, .98f, 1));
			plant.SetColor("_TopColor", new Color(.52f, .70f, .69f));
			plant.SetColor("_TopColor1", new Color(.91f, .97f, 1, .83f));
			plant.SetColor("_TopColor2", new Color(.32f, .53f, .61f, .58f));
		}
		else if (name == "Wildflowers" || name == "M_Foliage Hibiscus 1")
		{
			plant = Clone(source);
			plant.SetColor("_BaseColor", new Color(.91f, .96f, 1, .98f));
			plant.SetColor("_Color1", new Color(.76f, .87f, .96f, .72f));
			plant.SetColor("_Color2", new Color(.41f, .59f, .68f, .62f));
			plant.SetColor("_Tint", new Color(.96f, .99f, 1));
			// Only Wildflowers whose _Shape is a Texture2D get their atlas recolored by
			// WinterWildflowers.
			if (name == "Wildflowers" && source.GetTexture("_Shape") is Texture2D shape)
				WinterWildflowers.ColorAtlas(plant, shape);
		}
		return plant;
	}

	private static Material ExtendedSurface(Material source, string name, SnowRegion region)
	{
		switch (region)
		{
			case SnowRegion.Caldera:
				// Only volcano rock changes in the Caldera, and it is swapped for the bundled
				// summit rock itself.
				return name == "M_Rock_Volcano" ? TerrainMaterial("summit-rock") : null;
			case SnowRegion.Gloom:
				return name switch
				{
					"M_Rock" or "M_Rock 1" or "M_Rock_peak" or "M_Rock_Volcano"
						=> SnowyRock(source, .78f),
					"M_temple_stone_Citadel" or "M_temple_stone_Dagger"
						=> SnowyRock(source, .65f, true),
					"M_SwampRock" or "M_SwampRock_Swampy" or "M_SwampRock_Swampy_1"
						or "M_SwampRock_Swampy_2" => SnowyRock(source),
					"M_Willow_Swamp" => FrostedLeaves(source, .6f),
					_ => null,
				};
			case SnowRegion.VoidShore:
				return name switch
				{
					"M_Petrified_Stone" or "M_Petrified_Stone 1"
						or "Petrified Salt Rock" => SnowyRock(source),
					"M_jungle_leaves Petrified" or "M_Foliage_Bush void"
						or "M_Foliage_Bush 4" => FrostedLeaves(source),
					_ => null,
				};
		}
		return null;
	}

	/// <summary>
	/// Returns null unless the source uses a shader named like summit-rock's and has
	/// _TopColorAmount, since top-layer values are copied by property.
	/// </summary>
	private static Material SnowyRock(Material source, float coverage = 1,
		bool keepPaving = false)
	{
		var summitRock = TerrainMaterial("summit-rock");
		var shader = source.shader;
		if (shader.name != summitRock.shader.name || !source.HasProperty("_TopColorAmount"))
			return null;

		var material = Clone(source);
		for (var i = 0; i < shader.GetPropertyCount(); i++)
		{
			var prop = shader.GetPropertyName(i);
			// Copies properties starting "_Top" except those starting "_TopDown", plus four named
			// extras: "_TopColor" and "_FlipTop1" are copied, "_TopDownTex" is not.
			if ((!prop.StartsWith("_Top", StringComparison.Ordinal)
					|| prop.StartsWith("_TopDown", StringComparison.Ordinal))
				&& prop != "_FlipTop1" && prop != "_UVTopColor"
				&& prop != "_UseLocalTopColor" && prop != "_LocalTopDirection")
				continue;
			// With keepPaving the source keeps its own top textures and UVs, so only colors and
			// amounts change.
			if (keepPaving && (prop == "_TopTex" || prop == "_TopTex2"
				|| prop == "_TopUV1" || prop == "_TopUV2"))
				continue;
			var id = shader.GetPropertyNameId(i);
			// Checked on summit-rock because matching shader names do not prove both materials
			// have the same properties.
			if (!summitRock.HasProperty(id)) continue;
			switch (shader.GetPropertyType(i))
			{
				case ShaderPropertyType.Color:
					material.SetColor(id, summitRock.GetColor(id)); break;
				case ShaderPropertyType.Vector:
					material.SetVector(id, summitRock.GetVector(id)); break;
				case ShaderPropertyType.Float:
				case ShaderPropertyType.Range:
					material.SetFloat(id, summitRock.GetFloat(id)); break;
				case ShaderPropertyType.Texture:
					material.SetTexture(id, summitRock.GetTexture(id));
					material.SetTextureScale(id, summitRock.GetTextureScale(id));
					material.SetTextureOffset(id, summitRock.GetTextureOffset(id));
					break;
			}
		}
		// Coverage overrides the copied amount: 1 by default, .78 for Gloom rock and .65 for
		// temple stone.
		material.SetFloat("_TopColorAmount", coverage);
		trackSlopes[material] = TopSlope(material);
		return material;
	}

	/// <summary>
	/// Moves base color and tint toward the canopy's by frost, keeping the source alpha: with frost
	/// .6, a red of .2 against canopy .7 becomes .2 + .6 × .5 = .5.
	/// </summary>
	private static Material FrostedLeaves(Material source, float frost = 1)
	{
		var canopy = TerrainMaterial("canopy");
		if (source.shader.name != canopy.shader.name) return null;
		var material = Clone(source);
		var a = source.GetColor("_BaseColor");
		var frozen = Color.Lerp(a, canopy.GetColor("_BaseColor"), frost);
		frozen.a = a.a;
		material.SetColor("_BaseColor", frozen);
		material.SetColor("_Tint",
			Color.Lerp(source.GetColor("_Tint"), canopy.GetColor("_Tint"), frost));
		return material;
	}

	/// <summary>
	/// Every clone is marked DontSave and tracked in owned so Reset can destroy it.
	/// </summary>
	private static Material Clone(Material source)
	{
		var material = new Material(source) { name = source.name + " (Winter)" };
		material.hideFlags = HideFlags.DontSave;
		owned.Add(material);
		return material;
	}

	/// <summary>
	/// Folds colour and numbered variants into one family name; any other name passes through
	/// unchanged.
	/// </summary>
	internal static string TerrainFamily(string name) => name switch
	{
		"M_Forest_rock_Bald" or "M_Forest_rock_purple" or "M_Forest_rock-yellow"
			=> "M_Forest_rock",
		"M_DesertSand_Variant 1" or "M_DesertSand_Variant 2"
			or "M_DesertSand_Variant 3" => "M_DesertSand",
		_ => name,
	};

	private static string Match(string name, SnowRegion region)
	{
		// SummitHold sends its three plain rocks to tropics-rock and otherwise follows Summit
		// rules.
		if (region == SnowRegion.SummitHold
			&& (name == "M_Rock" || name == "M_Rock_peak" || name == "M_Rock 1"))
			return "tropics-rock";
		if (region == SnowRegion.SummitHold) region = SnowRegion.Summit;
		// The first matching case wins, so order matters: "M_Foliage_Bush 3" in the Mesa becomes
		// palm-opaque before the bush case is reached.
		switch (TerrainFamily(name))
		{
			case "Plane" when region == SnowRegion.Summit:
				return "plane";
			case "M_SaltRock" when region == SnowRegion.Summit:
				return "shore-rock";
			case "M_Basalt" or "M_Basalt_Blue" or "M_Basalt_Red"
				when region == SnowRegion.Summit:
				return "shore-basalt";
			case "M_Rock" when region == SnowRegion.Tropics:
				return "tropics-rock";
			case "M_Thorns" or "M_Thorns_Ivy_1" or "M_Thorns_Ivy_2"
				when region == SnowRegion.Tropics:
				return "thorns";
			case "M_FoliagePack TreeLeaves 1" or "M_FoliagePack TreeLeaves 2"
				or "M_FoliagePack TreeLeaves 1_Opaque" or "M_FoliagePack TreeLeaves 1_Bomb"
				or "M_FoliagePack TreeLeaves 2_Bomb" or "M_FoliagePack TreeLeaves 1_Ivy"
				or "M_FoliagePack TreeLeaves 2_Ivy" when region == SnowRegion.Tropics:
				return "canopy";
			case "M_Foliage_Palmtree 5" or "M_Foliage_Palmtree_Ivy"
				or "M_Foliage_Palmtree_desert"
				when region == SnowRegion.Mesa:
				return "cactus";
			case "M_Foliage_Palmtree 5" or "M_Foliage_Palmtree_Ivy"
				or "M_Foliage_Palmtree_desert"
				when region == SnowRegion.Summit || region == SnowRegion.Tropics:
				return "palm";
			case "M_Foliage_PalmtreeLeaf_Ivy" or "M_Foliage_Palmtree 5_Opaque"
				when region == SnowRegion.Mesa:
				return "palm";
			case "M_Foliage_PalmtreeLeaf_Ivy" or "M_Foliage_Palmtree 5_Opaque"
				when region == SnowRegion.Summit || region == SnowRegion.Tropics:
				return "palm-opaque";
			case "M_Foliage_Bush_Ivy_2" or "M_Foliage_Bush 3"
				when region == SnowRegion.Mesa:
				return "palm-opaque";
			// Applies to every region reaching Match except Roots, after the Mesa case above.
			case "M_Foliage_Bush_Ivy_2" or "M_Foliage_Bush 3"
				when region != SnowRegion.Roots:
				return "bush";
			case "M_Foliage_Bush_Ivy_1" or "M_Foliage_Bush 2"
				when region != SnowRegion.Roots:
				return "bush";
			case "M_Forest_rock" when region == SnowRegion.Roots:
				return "forest-rock";
			case "M_Foliage Pine colony" or "M_Foliage Pine colony_purple"
				when region == SnowRegion.Roots:
				return "pine";
			case "RedWood_purple" or "RedWood" when region == SnowRegion.Roots:
				return "bark";
			case "M_Mushroom_tree_evil" or "M_Mushroom_tree"
				when region == SnowRegion.Roots:
				return "mushroom";
			case "Fern Dark purple" or "Fern" or "Fern Dark" or "Fern purple"
				when region == SnowRegion.Roots:
				return "fern";
			case "M_DesertSand" when region == SnowRegion.Mesa:
				return "mesa-sand";
			case "M_Rock 1" or "M_Rock_Volcano" or "M_Rock_peak"
				when region == SnowRegion.Summit:
				return "summit-rock";
			default: return null;
		}
	}

	/// <summary>
	/// Destroys owned clones and clears every cache, including the shader captures, so the next
	/// scene starts empty.
	/// </summary>
	internal static void Reset()
	{
		replacements.Clear();
		terrainMaterials.Clear();
		trackSlopes.Clear();
		TrackSurface.Clear();
		installedShaders.Clear();
		seenShaders.Clear();
		shaderSlots.Clear();
		foreach (var material in owned)
			if (material) UnityEngine.Object.Destroy(material);
		owned.Clear();
		WinterWildflowers.Reset();
	}
}
