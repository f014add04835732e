// Stand-in for the optional Mod Settings plugin, written from the plugin's calls: not that plugin.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PEAKLib.ModConfig
{
    [BepInPlugin("com.github.PEAKModding.PEAKLib.ModConfig", "PEAKLib.ModConfig", "1.0.0")]
    public class ModConfigPlugin : BaseUnityPlugin
    {
        // Adds its Mod Settings page to the game's main menu in each scene that has the menu.
        void Awake() => SceneManager.sceneLoaded += AddPage;
        void OnDestroy() => SceneManager.sceneLoaded -= AddPage;
        void AddPage(Scene scene, LoadSceneMode mode)
        {
            var menu = FindFirstObjectByType<MainMenuPageHandler>(FindObjectsInactive.Include);
            if (!menu) return;
            var page = new GameObject("ModSettingsPage", typeof(RectTransform));
            page.transform.SetParent(menu.transform, false);
            page.AddComponent<Components.ModSettingsMenu>();
        }
    }
}

namespace PEAKLib.ModConfig.Components
{
    // Shows one settings cell per config entry of the selected mod, labelled with the entry's key.
    public class ModSettingsMenu : MonoBehaviour
    {
        public string selectedMod;
        public List<SettingsUICell> m_spawnedCells = new();

        public void ShowSettings(string modName)
        {
            foreach (SettingsUICell old in m_spawnedCells) if (old) Destroy(old.gameObject);
            m_spawnedCells.Clear();
            selectedMod = modName;
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (!info.Instance || info.Metadata.Name != modName) continue;
                foreach (ConfigDefinition key in info.Instance.Config.Keys)
                {
                    var row = new GameObject(key.Key, typeof(RectTransform));
                    row.transform.SetParent(transform, false);
                    SettingsUICell cell = row.AddComponent<SettingsUICell>();
                    cell.m_text = PEAKLib.UI.MenuAPI.CreateText(key.Key, "Label").TextMesh;
                    cell.m_text.transform.SetParent(row.transform, false);
                    m_spawnedCells.Add(cell);
                }
            }
        }
    }
}
