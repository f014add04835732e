/*
 * Adds five winter items by cloning stock items into inactive, scene-persistent template roots,
 * configuring each clone, giving it English text and loot data, and registering it through
 * PEAKLib. Register builds whichever entries are still missing, Apply switches all of them into or
 * out of the luggage spawn tables, and Unload turns them off and destroys any template that never
 * reached the registry. Each Entry keeps its own template root, published flag and retry timer, so
 * a failed build is tried again no sooner than five seconds later. A small behaviour keeps an
 * attached renderer's visibility and layer in step with a source renderer.
 */
using BepInEx.Logging;
using PEAKLib.Core;
using PEAKLib.Items;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace PeakWinterEvent {
	internal static class WinterLuggageItems {
		internal static bool MistletoeEnabled => Sprig.Enabled;
		internal static bool FruitcakeEnabled => Cake.Enabled;
		internal static bool SweaterEnabled => Sweater.Enabled;

		internal static bool KeepSweaterArt => Sweater.Published;
		internal static bool KeepGlobeArt => Globe.Published;

		internal static bool IsMistletoe(Item item) => Sprig.Prefab && item && item.itemID == Sprig.Prefab.itemID;

		internal static bool IsFruitcake(Item item) => Cake.Prefab && item && item.itemID == Cake.Prefab.itemID;

		internal static bool IsSweater(Item item) => Sweater.Prefab && item && item.itemID == Sweater.Prefab.itemID;

		internal static void Register() {
			ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
			// Nothing is built until the item database and its lookup exist, so this can be called
			// again later; each Entry.Register returns early once its template exists.
			if (!database || database.itemLookup == null) return;

			Cookie.Register();
			Sprig.Register();
			if (Sprig.Prefab) MistletoeItem.Listen();
			// The fruitcake entry is only attempted once WinterAssets.Fruitcake is non-null.
			if (!(WinterAssets.Fruitcake is null)) Cake.Register();
			Sweater.Register();
			Globe.Register();
		}

		internal static void RegisterItem(Item item, out bool published) {
			if (item.UIData.mainInteractPrompt == null) item.UIData.mainInteractPrompt = string.Empty;
			if (item.UIData.secondaryInteractPrompt == null) item.UIData.secondaryInteractPrompt = string.Empty;
			ItemContent content = new ItemContent(item);
			// published is read in finally, so the caller learns whether the content reached the
			// registry even when Register throws.
			try {
				WinterPlugin.ContentOwner.Register(content);
			} finally {
				published = ContentRegistry.IsRegistered(content);
			}
		}

		internal static void Apply(bool enabled) {
			Cookie.SetEnabled(enabled);
			Sprig.SetEnabled(enabled);
			Cake.SetEnabled(enabled);
			Sweater.SetEnabled(enabled);
			Globe.SetEnabled(enabled);
		}

		internal static void AddText(string key, string text) {
			PEAKLib.UI.MenuAPI.CreateLocalization(key).AddLocalization(text, LocalizedText.Language.English);
		}

		/// <summary>
		/// Acts only on the exact instance the database holds for this itemID, so a replaced or
		/// unregistered template leaves the tables alone.
		/// </summary>
		internal static void SetLuggage(Item item, bool enabled) {
			ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
			if (!database || database.itemLookup == null ||
				!database.itemLookup.TryGetValue(item.itemID, out Item live) || live != item) return;

			LootData loot = item.GetComponent<LootData>();
			// Enabling sets the mask to the OR of all eight LuggagePools values; disabling leaves
			// it at 0.
			SpawnPool pool = 0;
			Dictionary<SpawnPool, Dictionary<ushort, int>> pools = LootData.AllSpawnWeightData;
			foreach (SpawnPool luggagePool in LuggagePools) {
				if (enabled) pool |= luggagePool;
				if (pools != null) {
					if (!pools.TryGetValue(luggagePool, out Dictionary<ushort, int> table)) {
						// A missing pool table is created only when enabling, since disabling has
						// nothing to remove from it.
						if (!enabled) continue;
						table = pools[luggagePool] = new Dictionary<ushort, int>();
					}
					if (enabled) {
						// The weight is looked up from the item's own Rarity, which Entry.Register
						// sets before calling this.
						table[item.itemID] = LootData.RarityWeights[loot.Rarity];
					} else {
						table.Remove(item.itemID);
					}
				}
			}
			loot.spawnLocations = pool;
		}

		internal static void Unload() {
			Cookie.Unload();
			Sprig.Unload();
			Cake.Unload();
			Sweater.Unload();
			Globe.Unload();
		}

		/// <summary>
		/// The same list drives both the spawnLocations mask and the per-pool weight tables.
		/// </summary>
		private static readonly SpawnPool[] LuggagePools = {
			(SpawnPool)1024, (SpawnPool)2048, (SpawnPool)67108864, (SpawnPool)4096,
			(SpawnPool)16777216, (SpawnPool)8192, (SpawnPool)268435456, (SpawnPool)536870912
		};

		private static readonly Entry Cookie = new Entry(
			"TrailMix", "HiccupWinterGingerbreadScout", "HICCUP_WINTER_GINGERBREAD_SCOUT",
			"Gingerbread Scout", "Freshly baked in a familiar shape.", Rarity.Uncommon);

		private static readonly Entry Sprig = new Entry(
			"Compass", "HiccupWinterMistletoe", "HICCUP_WINTER_MISTLETOE",
			"Mistletoe", "Hang it on a wall to heal up to two scouts beneath it.", Rarity.Rare);

		private static readonly Entry Cake = new Entry(
			"TrailMix", "HiccupWinterEternalFruitcake", "HICCUP_WINTER_ETERNAL_FRUITCAKE",
			"Eternal Fruitcake", "A little food. A lot to carry. Mind where you throw it.", Rarity.Uncommon);

		private static readonly Entry Sweater = new Entry(
			"Fannypack", "HiccupWinterUglySweater", "HICCUP_WINTER_SWEATER",
			"Ugly Christmas Sweater", "Two pockets, thick wool, and absolutely no restraint.", Rarity.Rare);

		private static readonly Entry Globe = new Entry(
			"Compass", "HiccupWinterSnowGlobe", "HICCUP_WINTER_SNOW_GLOBE",
			"Snow Globe", "Shake for a moment of shelter. Enough magic for two storms.", Rarity.Rare);

		/// <summary>
		/// One item definition: the stock item to clone, the names and English text to give it, and
		/// the state of its built template.
		/// </summary>
		private sealed class Entry {
			private readonly string stockName;
			private readonly string prefabName;
			private readonly string key;
			private readonly string title;
			private readonly string description;
			private readonly Rarity rarity;
			private GameObject root;
			internal Item Prefab { get; private set; }
			internal bool Enabled { get; private set; }
			internal bool Published;
			private float retryAt;

			internal Entry(string stockName, string prefabName, string key, string title,
				string description, Rarity rarity) {
				this.stockName = stockName;
				this.prefabName = prefabName;
				this.key = key;
				this.title = title;
				this.description = description;
				this.rarity = rarity;
			}

			internal void Register() {
				// Returns while a prefab or template root exists, or before retryAt has passed.
				if (Prefab || root || Time.unscaledTime < retryAt) return;
				// A missing stock item does not arm the retry timer, so the next call tries again
				// at once.
				if (!ItemDatabase.TryGetItem(stockName, out Item stock)) return;

				root = new GameObject(prefabName + " templates");
				// The inactive root keeps the clone out of play, and DontDestroyOnLoad keeps it
				// across scene loads.
				root.SetActive(false);
				Object.DontDestroyOnLoad(root);
				try {
					Item item = Object.Instantiate(stock, root.transform, false);
					item.name = prefabName;
					item.UIData.itemName = key;
					// Reference comparison with the static entries picks the item-specific setup;
					// anything that is not one of the first four is set up as the snow globe.
					if (this == Cookie) {
						GingerbreadScout.Configure(item);
					} else if (this == Sprig) {
						MistletoeItem.Configure(item, root.transform);
					} else if (this == Cake) {
						EternalFruitcake.Configure(item);
					} else if (this == Sweater) {
						UglyChristmasSweater.Configure(item);
					} else {
						SnowGlobe.Configure(item, root.transform);
					}
					// Loot settings are reset so the clone keeps none of the stock item's spawn
					// rules; spawnLocations is filled in later by SetLuggage.
					LootData loot = item.GetComponent<LootData>() ?? item.gameObject.AddComponent<LootData>();
					loot.Rarity = rarity;
					loot.spawnLocations = 0;
					loot.banInSolo = false;
					loot.excludeFromCustomRunSelection = true;
					loot.excludeBasedOnCustomRunSetting = false;
					loot.useOtherItemForSpawningValidity = null;
					loot.rarityOverrides.Clear();
					AddText("NAME_" + key, title);
					AddText("DESC_" + key, description);
					RegisterItem(item, out Published);
					Prefab = item;
					// Applies the current Enabled state, so an Apply made before the template
					// existed still takes effect.
					SetLuggage(item, Enabled);
					retryAt = 0;
				} catch (System.Exception error) {
					// The template is kept if the registry already holds it; otherwise it is torn
					// down so a later retry starts clean.
					if (!Published) RemovePrefab();
					// retryAt is 0 only before the first failure, so a run of retries logs a
					// single error.
					if (retryAt == 0)
						WinterPlugin.Log.LogError($"Could not register {title}: {error}");
					retryAt = Time.unscaledTime + 5f;
				}
			}

			internal void SetEnabled(bool value) {
				// Repeated calls with the same value do nothing.
				if (Enabled == value) return;
				Enabled = value;
				if (Prefab) SetLuggage(Prefab, value);
			}

			internal void Unload() {
				SetEnabled(false);
				// A published template stays alive; for mistletoe only its state is reset.
				if (Published) {
					if (this == Sprig) MistletoeItem.Reset(true);
				} else {
					RemovePrefab();
				}
				retryAt = 0;
			}

			private void RemovePrefab() {
				if (root is null) return;
				// Removed from the spawn tables before the Prefab reference is dropped, since
				// SetLuggage needs the Item.
				if (Prefab) SetLuggage(Prefab, false);
				LocalizedText.mainTable.Remove("NAME_" + key);
				LocalizedText.mainTable.Remove("DESC_" + key);
				if (this == Cookie) GingerbreadScout.Reset();
				else if (this == Sprig) MistletoeItem.Reset(false);
				else if (this == Cake) FruitcakeArt.Reset();
				if (root) Object.Destroy(root);
				Prefab = null;
				root = null;
			}
		}
	}

	/// <summary>
	/// Copies a source renderer's enabled state, forced-off flag and GameObject layer onto an
	/// attached renderer after each frame's updates.
	/// </summary>
	internal sealed class WinterMeshLifetime : MonoBehaviour {
		private Renderer source;
		private Renderer attachment;
		private GameObject body;
		private GameObject part;
		private bool onBody;

		/// <summary>
		/// Until Bind is called, source is null and LateUpdate does nothing.
		/// </summary>
		internal void Bind(Renderer source, Renderer attachment, bool onBody) {
			this.source = source;
			this.attachment = attachment;
			this.onBody = onBody;
			body = source.gameObject;
			part = attachment.gameObject;
		}

		private void LateUpdate() {
			if (!source) return;
			// When the attachment is not on the body, it also hides while the source's GameObject
			// is inactive in the hierarchy.
			bool visible = source.enabled && (onBody || body.activeInHierarchy);
			// Each property is written only when it differs from the source.
			if (attachment.enabled != visible) attachment.enabled = visible;
			bool forcedOff = source.forceRenderingOff;
			if (attachment.forceRenderingOff != forcedOff) attachment.forceRenderingOff = forcedOff;
			int layer = body.layer;
			if (part.layer != layer) part.layer = layer;
		}
	}
}
