// Stand-in for the game's menus, text tables, networking helpers and core utilities, written from the plugin's calls: not the game.
using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

public class MainMenuPageHandler : MonoBehaviour { void Awake() {} }

public class MainMenuMainPage : MonoBehaviour
{
    public UnityEngine.UI.Button m_quitButton;
    void Start() { }
}

public class SettingsUICell : MonoBehaviour { public TMPro.TextMeshProUGUI m_text; }

public class LocalizedText : MonoBehaviour
{
    public enum Language { English, French, Italian, German, SpanishSpain, SpanishLatam, BRPortuguese, Russian, Ukrainian, SimplifiedChinese, TraditionalChinese, Japanese, Korean, Polish, Turkish }
    public static Language CURRENT_LANGUAGE = Language.English;
    // Key -> one text per Language; a missing one falls back to the first.
    public static Dictionary<string, List<string>> mainTable = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PICKUP"] = new() { "pick up" }, ["WEAR"] = new() { "wear #" }, ["SOMEONESPACK"] = new() { "#'s @" },
    };
    public static string GetText(string id, bool printDebug = true)
    {
        if (id != null && mainTable.TryGetValue(id, out var texts) && texts.Count > 0)
        {
            int i = (int)CURRENT_LANGUAGE;
            return i < texts.Count && !string.IsNullOrEmpty(texts[i]) ? texts[i] : texts[0];
        }
        return id;
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    void Awake() => instance = this;
}
public class MainCameraMovement : MonoBehaviour { public static bool IsSpectating; }

public class LoadingScreenHandler : MonoBehaviour { public static bool loading; }

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public CanvasGroup strugglePrompt;
    void Awake() => instance = this;
    // The HUD's item slots show the local player's slots, in slot order (pockets, then the backpack).
    void LateUpdate()
    {
        if (!Player.localPlayer) return;
        var slots = GetComponentsInChildren<InventoryItemUI>(true);
        for (int i = 0; i < slots.Length; i++) slots[i].SetItem(Player.localPlayer.GetItemSlot((byte)i));
    }
}

public class NetworkingUtilities
{
    public static bool EnteringRoom;
    public static RoomOptions HostRoomOptions() => new RoomOptions();
}

public class NetworkConnector : MonoBehaviourPunCallbacks { public override void OnLeftRoom() { } }

public class PersistentPlayerData { public CharacterCustomizationData customizationData = new(); }

public class PersistentPlayerDataService
{
    readonly Dictionary<int, PersistentPlayerData> byActor = new();
    public PersistentPlayerData GetPlayerData(Photon.Realtime.Player player) =>
        player == null ? null : byActor.TryGetValue(player.ActorNumber, out var d) ? d : byActor[player.ActorNumber] = new();
}

public static class GameHandler
{
    static readonly Dictionary<Type, object> services = new() { [typeof(PersistentPlayerDataService)] = new PersistentPlayerDataService() };
    public static bool Initialized = true;
    public static T GetService<T>() where T : class => services.TryGetValue(typeof(T), out var s) ? (T)s : null;
}

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        static T instance;
        public static T Instance { get => instance ? instance : instance = FindFirstObjectByType<T>(); set => instance = value; }
        protected virtual void Awake() => instance = (T)this;
        protected virtual void OnDestroy() { if (instance == this) instance = null; }
    }

    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>, new()
    {
        static T instance;
        public static T Instance { get => instance ??= new T(); set => instance = value; }
    }

    public struct Optionable<T>
    {
        public bool IsSome;
        public T Value;
        public static Optionable<T> Some(T value) => new() { IsSome = true, Value = value };
    }
}

namespace Zorro.ControllerSupport
{
    public interface INavigationContainer
    {
        static readonly List<INavigationContainer> active = new();
        int GetContainerPriority();
        GameObject GetDefaultSelection();
        bool IsValidSelection(GameObject selection);
        static void PushActive(INavigationContainer container) { active.Remove(container); active.Add(container); }
    }
}
