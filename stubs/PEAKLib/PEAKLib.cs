// Stand-in for PEAKLib's mod registry, items and menu helpers, written from the plugin's calls: not the library.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PEAKLib.Core
{
    /// <summary>
    /// Keeps one ModDefinition per plugin GUID. Registering content runs its own Register, then
    /// records it on the mod and in a global set that IsRegistered checks. An item registers its
    /// GameObject in the DefaultPool cache and in ItemDatabase. Mod item bytes are stored against
    /// the item's instance data. The menu helpers build bare text and button objects, and
    /// localizations are written straight into LocalizedText.mainTable.
    /// </summary>
    public interface IContent { void Register(ModDefinition owner); }

    public class ModDefinition
    {
        private static readonly Dictionary<string, ModDefinition> mods = new();
        public List<IContent> Content { get; } = new();

        public static ModDefinition GetOrCreate(PluginInfo info)
        {
            if (!mods.TryGetValue(info.Metadata.GUID, out ModDefinition mod)) mods[info.Metadata.GUID] = mod = new ModDefinition();
            return mod;
        }

        public void Register(IContent content)
        {
            content.Register(this);
            Content.Add(content);
            ContentRegistry.Registered.Add(content);
        }
    }

    public static class ContentRegistry
    {
        internal static readonly HashSet<IContent> Registered = new();
        public static bool IsRegistered(IContent content) => Registered.Contains(content);
    }

    public static class NetworkPrefabManager
    {
        // Makes a prefab spawnable by its path through the Photon prefab pool.
        public static void RegisterNetworkPrefab(ModDefinition owner, string path, GameObject prefab)
        {
            if (PhotonNetwork.PrefabPool is DefaultPool pool) pool.ResourceCache[path] = prefab;
        }
        public static void RegisterNetworkPrefab(ModDefinition owner, GameObject prefab) => RegisterNetworkPrefab(owner, prefab.name, prefab);
    }
}

namespace PEAKLib.Core.Extensions
{
    public static class Extensions {}
}

namespace PEAKLib.Items
{
    // Registering the item spawns it like a stock item ("0_Items/<name>") and lists it in the ItemDatabase.
    public class ItemContent : PEAKLib.Core.IContent
    {
        public Item Item { get; }
        public ItemContent(Item item) { Item = item; }
        public void Register(PEAKLib.Core.ModDefinition owner)
        {
            PEAKLib.Core.NetworkPrefabManager.RegisterNetworkPrefab(owner, "0_Items/" + Item.name, Item.gameObject);
            ItemDatabase.Add(Item);
        }
    }

    public class ModItemComponent : ItemComponent
    {
        // Raw bytes attached to an item's instance data, so they follow that data wherever it goes.
        private static readonly ConditionalWeakTable<ItemInstanceData, byte[]> raw = new();

        public void SetRawModItemData(byte[] data)
        {
            if (item && item.data != null) raw.AddOrUpdate(item.data, data);
        }

        public bool TryGetRawModItemData(out byte[] data)
        {
            data = null;
            return item && item.data != null && raw.TryGetValue(item.data, out data);
        }
    }
}

namespace PEAKLib.UI
{
    using PEAKLib.UI.Elements;

    public static class MenuAPI
    {
        public static PeakText CreateText(string text, string name = "PeakText")
        {
            var go = new GameObject(name, typeof(RectTransform));
            PeakText element = go.AddComponent<PeakText>();
            element.TextMesh = go.AddComponent<TextMeshProUGUI>();
            element.TextMesh.text = text;
            return element;
        }

        public static PeakButton CreateButton(string text)
        {
            var go = new GameObject(text, typeof(RectTransform));
            PeakButton element = go.AddComponent<PeakButton>();
            Image image = go.AddComponent<Image>();
            element.Button = go.AddComponent<Button>();
            element.Button.image = image;
            element.Text = CreateText(text, "Text");
            element.Text.transform.SetParent(go.transform, false);
            return element;
        }

        public static TranslationKey CreateLocalization(string key) => new(key);
    }

    public class TranslationKey
    {
        public string Key { get; }
        public TranslationKey(string key) { Key = key; }

        // Languages without their own text show this one until they get it.
        public TranslationKey AddLocalization(string text, LocalizedText.Language language)
        {
            if (!LocalizedText.mainTable.TryGetValue(Key, out List<string> row)) LocalizedText.mainTable[Key] = row = new();
            while (row.Count <= (int)language) row.Add(text);
            row[(int)language] = text;
            return this;
        }
    }
}

namespace PEAKLib.UI.Elements
{
    public class PeakElement : MonoBehaviour {}
    public class PeakText : PeakElement { public TextMeshProUGUI TextMesh; }
    public class PeakButton : PeakElement { public Button Button; public PeakText Text; }
}
