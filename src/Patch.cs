/*
 * Adds a winter event settings screen to the title menu, plus a sync layer for a mod settings menu
 * when that menu is usable. A Harmony postfix on the main menu page's Start attaches WinterMenu,
 * whose Install adds a title button; Update then keeps that button placed inside the safe area and
 * linked into controller navigation every frame. Show builds a full-screen overlay of preset and
 * feature buttons whose clicks go through WinterSettings, then relabel every button from the
 * stored state. WinterControls builds the styled labels and buttons for both screens.
 * WinterModConfig keeps a Preset config entry consistent with the Hosting switches and adds a
 * hover warning to the mod settings list.
 */
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using Peak.Network;
using PEAKLib.UI;
using PEAKLib.UI.Elements;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.ControllerSupport;

namespace PeakWinterEvent;

/// <summary>
/// Skips pages that already carry a WinterMenu, so a repeated Start never adds a second button;
/// also skips when there is no quit button to copy or when the mod config path is in use.
/// </summary>
[HarmonyPatch(typeof(MainMenuMainPage), "Start")]
static internal class WinterMenuHook
{
    static void Postfix(MainMenuMainPage __instance)
    {
        UnityEngine.UI.Button quitButton = __instance.m_quitButton;
        if (!WinterPlugin.UsingModConfig && quitButton && !__instance.GetComponent<WinterMenu>())
            __instance.gameObject.AddComponent<WinterMenu>().Install(quitButton);
    }
}

/// <summary>
/// A non-null overlay means the settings screen is open; the navigation container interface keeps
/// controller focus inside that screen while it is up.
/// </summary>
public sealed class WinterMenu : MonoBehaviour, INavigationContainer
{
    private WinterControls ui;
    private UnityEngine.UI.Button quit, open, presetFocus;
    private GameObject overlay, returnFocus;
    private RectTransform panel;
    private Canvas titleCanvas;
    /// <summary>
    /// Last safe area, canvas rect and page size seen by FitTitleButton, so the button is only
    /// re-laid out when one of them changes.
    /// </summary>
    private Rect safeBounds, canvasBounds;
    private Vector2 pageSize;

    /// <summary>
    /// Call once, right after AddComponent; the quit button's font is reused so the new controls
    /// match, and a missing font leaves TextMeshPro defaults.
    /// </summary>
    internal void Install(UnityEngine.UI.Button quitButton)
    {
        quit = quitButton;
        TMP_Text sample = quitButton.GetComponentInChildren<TMP_Text>(true);
        ui = new WinterControls(sample ? sample.font : null);
        titleCanvas = quitButton.GetComponentInParent<Canvas>().rootCanvas;

        open = ui.MakeButton(transform, "Winter Event Settings", out TextMeshProUGUI label);
        // Climbs to the ancestor that is a direct child of this page, so the new button is ordered
        // right after the quit button's branch; otherwise the sibling order is left as created.
        Transform child = quitButton.transform;
        while (child.parent && child.parent != transform) child = child.parent;
        if (child.parent == transform) open.transform.SetSiblingIndex(child.GetSiblingIndex() + 1);
        // Fit the full width in every language without changing the stock height.
        label.enableAutoSizing = true;
        label.fontSizeMin = 12;
        label.fontSizeMax = 25;
        label.margin = new(8, 0, 8, 0);
        FitTitleButton();
        open.onClick.AddListener(Show);

        RefreshNavigation();
    }

    /// <summary>
    /// Pins the button's bottom-left corner to the safe area's corner, in page units. Example: a
    /// 1920x1080 canvas, full safe area and a 1920x1080 page give min (0,0), size (1920,1080),
    /// inset (20,12), height max(39,24)=39, so sizeDelta is (270,39).
    /// </summary>
    private void FitTitleButton()
    {
        if (!open || !titleCanvas) return;
        Rect bounds = titleCanvas.pixelRect;
        Rect device = Screen.safeArea;
        Vector2 scale = ((RectTransform)transform).rect.size;
        // Zero-sized layouts return early, which also keeps bounds.height from being a zero
        // divisor below.
        if (bounds.width <= 0 || bounds.height <= 0 || scale.x <= 0 || scale.y <= 0) return;
        // An empty safe area falls back to the whole canvas.
        if (device.width <= 0 || device.height <= 0) device = bounds;
        if (device == safeBounds && bounds == canvasBounds && scale == pageSize) return;
        safeBounds = device;
        canvasBounds = bounds;
        pageSize = scale;
        // Turns the safe area corners into 0..1 fractions of the canvas pixel rect, then scales
        // the span into page units.
        Vector2 min = Rect.PointToNormalized(bounds, device.min), size = Vector2.Scale(Rect.PointToNormalized(bounds, device.max) - min, scale);
        // The margin is 4% of the safe size, capped at 20 by 12.
        Vector2 inset = Vector2.Min(new(20, 12), size * 0.04f);
        RectTransform rect = (RectTransform)open.transform;
        rect.anchorMin = rect.anchorMax = min;
        rect.pivot = Vector2.zero;
        rect.anchoredPosition = inset;
        // Converts 24 screen pixels into page units, with a floor of 39.
        float height = Mathf.Max(39, 24 * scale.y / bounds.height);
        // Never wider or taller than the safe area minus the inset on both sides.
        rect.sizeDelta = Vector2.Min(new(270, height), size - inset * 2);
    }

    /// <summary>
    /// Splices the new button between quit and quit's explicit down neighbour. Because it runs
    /// every frame, the early exits make it idempotent: once quit points down at the button,
    /// nothing more changes.
    /// </summary>
    private void RefreshNavigation()
    {
        if (!quit || !open) return;
        Navigation quitNavigation = quit.navigation;
        Selectable originalNext = quitNavigation.selectOnDown;
        if (quitNavigation.mode != Navigation.Mode.Explicit || !originalNext || originalNext == open) return;
        quitNavigation.selectOnDown = open;
        quit.navigation = quitNavigation;
        open.navigation = new()
        {
            mode = Navigation.Mode.Explicit,
            selectOnUp = quit,
            selectOnDown = originalNext
        };
        Navigation nextNavigation = originalNext.navigation;
        // Only an up link that went back to quit is redirected; other links on the neighbour are
        // kept.
        if (nextNavigation.selectOnUp == quit)
        {
            nextNavigation.selectOnUp = open;
            originalNext.navigation = nextNavigation;
        }
    }

    /// <summary>
    /// The overlay is rebuilt on each open and destroyed by Close. The current selection is saved
    /// so Close can restore focus, and the title button is hidden while the screen is up.
    /// </summary>
    private void Show()
    {
        if (overlay != null || NetworkingUtilities.EnteringRoom) return;
        returnFocus = EventSystem.current?.currentSelectedGameObject;
        open.gameObject.SetActive(false);

        overlay = WinterControls.Rect("Winter settings", transform).gameObject;
        WinterControls.Stretch((RectTransform)overlay.transform);
        Canvas canvas = overlay.AddComponent<Canvas>();
        // Stay above the title menu's own canvas.
        canvas.overrideSorting = true;
        canvas.sortingLayerID = titleCanvas.sortingLayerID;
        canvas.sortingOrder = titleCanvas.sortingOrder + 1;
        // The raycaster lets the overlay's own canvas receive pointer input; the full-screen shade
        // image sits behind the panel over the menu.
        overlay.AddComponent<GraphicRaycaster>();
        Image shade = overlay.AddComponent<Image>();
        shade.color = new(0.02f, 0.06f, 0.07f, 0.9f);

        panel = WinterControls.Rect("Panel", overlay.transform);
        (WinterFeatures, string)[] choices = WinterSettings.Choices;
        panel.gameObject.AddComponent<Image>().color = WinterControls.Paper;

        // Row and Column positions are pixels down from the panel top; the panel height is only
        // set once every row is placed.
        Row(ui.Label(panel, "Winter Event Settings", 42, WinterControls.Pine).rectTransform, 12, 64);
        Row(ui.Label(panel, "Applies when you host or play solo.", 24, WinterControls.Pine).rectTransform, 75, 38);
        TextMeshProUGUI presetTitle = ui.Label(panel, "Presets", 25, WinterControls.Pine);
        Row(presetTitle.rectTransform, 117, 39);
        UnityEngine.UI.Button allButton = ui.MakeButton(panel, "All", out TextMeshProUGUI allText);
        UnityEngine.UI.Button originalButton = ui.MakeButton(panel, "Original Winter Update", out TextMeshProUGUI originalText);
        Column((RectTransform)allButton.transform, 161, 49, 0);
        Column((RectTransform)originalButton.transform, 161, 49, 1);
        Column(ui.Label(panel, "Winter Update", 25, WinterControls.Pine).rectTransform, 226, 40, 0);
        Column(ui.Label(panel, "Expansion", 25, WinterControls.Pine).rectTransform, 226, 40, 1);
        // Hidden until the pointer rests on the alpine wind button.
        TextMeshProUGUI stormWarning = ui.Label(panel, "WARNING: This is VERY hard, and may even be impossible to win.", 20, new Color32(117, 40, 43, 255));
        stormWarning.name = "Alpine storm warning";
        stormWarning.gameObject.SetActive(false);

        TMP_Text[] labels = new TMP_Text[choices.Length];
        // Each column starts with its preset button, so Count - 1 is the number of feature buttons
        // already placed in that column.
        List<UnityEngine.UI.Button> left = new() { allButton }, right = new() { originalButton };
        for (int index = 0; index < choices.Length; index++)
        {
            // A per-iteration copy, so each click handler keeps its own index.
            int choice = index;
            // Features carrying the original update bit go left, under the Original Winter Update
            // preset; the rest go right.
            bool original = (choices[index].Item1 & WinterFeatures.OriginalWinterUpdate) != 0;
            List<UnityEngine.UI.Button> column = original ? left : right;
            UnityEngine.UI.Button button = ui.MakeButton(panel, choices[index].Item2, out TextMeshProUGUI label);
            labels[index] = label;
            label.enableAutoSizing = true;
            label.fontSizeMin = 19;
            label.fontSizeMax = 25;
            // The first feature in a column sits at 273, the next at 325, spaced 52 apart.
            Column((RectTransform)button.transform, 273 + (column.Count - 1) * 52, 46, original ? 0 : 1);
            column.Add(button);
            if (choices[index].Item1 == WinterFeatures.AlpineWind)
                button.gameObject.AddComponent<WinterWarningHover>().Message = stormWarning.gameObject;
            button.onClick.AddListener(() =>
            {
                WinterSettings.Toggle(choice);
                Refresh();
            });
        }

        // Measured from the taller column. Example: a preset plus three features gives Count 4, so
        // bottom is 437; the warning takes 437 to 469 and Done starts at 471, making the panel 544
        // tall with 25 below Done.
        float bottom = 281 + (Mathf.Max(left.Count, right.Count) - 1) * 52;
        Row(stormWarning.rectTransform, bottom, 32);
        bottom += 34;

        panel.sizeDelta = new(838, bottom + 73);
        UnityEngine.UI.Button done = ui.MakeButton(panel, "Done", out _);
        Row((RectTransform)done.transform, bottom, 48);
        done.onClick.AddListener(Close);
        allButton.onClick.AddListener(() =>
        {
            WinterSettings.ApplyPreset(WinterFeatures.All);
            Refresh();
        });
        originalButton.onClick.AddListener(() =>
        {
            WinterSettings.ApplyPreset(WinterFeatures.OriginalWinterUpdate);
            Refresh();
        });

        Refresh();
        // Done's up link goes to the last left-column button, and its down link wraps to All.
        LinkColumn(left, right, done, true);
        LinkColumn(right, left, done, false);
        done.navigation = new()
        {
            mode = Navigation.Mode.Explicit,
            selectOnUp = left[left.Count - 1],
            selectOnDown = allButton
        };
        Fit();
        // Starts on the Original preset only when the stored features match it exactly; otherwise
        // focus starts on All.
        presetFocus = WinterSettings.Preferences() == WinterFeatures.OriginalWinterUpdate ? originalButton : allButton;
        EventSystem.current?.SetSelectedGameObject(presetFocus.gameObject);

        // Re-reads every switch from WinterSettings after any click. A preset shows as Active only
        // on an exact match; any other mix marks the heading Custom.
        void Refresh()
        {
            for (int index = 0; index < labels.Length; index++)
                labels[index].text = choices[index].Item2 + (WinterSettings.Enabled(index) ? "   [ON]" : "   [OFF]");
            WinterFeatures preference = WinterSettings.Preferences();
            allText.text = preference == WinterFeatures.All ? "All   [Active]" : "All";
            originalText.text = preference == WinterFeatures.OriginalWinterUpdate ? "Original Winter Update   [Active]" : "Original Winter Update";
            presetTitle.text = preference == WinterFeatures.All || preference == WinterFeatures.OriginalWinterUpdate
                ? "Presets"
                : "Presets   [Custom]";
        }
    }

    /// <summary>
    /// Up and down wrap to Done at both ends of the column. The side link goes to the same row in
    /// the other column, or to its last row when that column is shorter: row 3 against a two-button
    /// column goes to index 1. Left-column buttons only link right, and right-column buttons only
    /// link left.
    /// </summary>
    private static void LinkColumn(List<UnityEngine.UI.Button> column, List<UnityEngine.UI.Button> other, UnityEngine.UI.Button done, bool left)
    {
        for (int row = 0; row < column.Count; row++)
        {
            UnityEngine.UI.Button lateral = other[Mathf.Min(row, other.Count - 1)];
            column[row].navigation = new()
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = row == 0 ? done : column[row - 1],
                selectOnDown = row + 1 == column.Count ? done : column[row + 1],
                selectOnLeft = left ? null : lateral,
                selectOnRight = left ? lateral : null
            };
        }
    }

    /// <summary>
    /// Shrinks the panel evenly to fit inside the overlay with 8 pixels spare on each side, never
    /// above full size or below 0.1. Example: an overlay of 1280x720 with an 838x544 panel gives
    /// min(1.51, 1.29), which clamps to 1.
    /// </summary>
    private void Fit()
    {
        Vector2 size = ((RectTransform)overlay.transform).rect.size;
        float scale = Mathf.Clamp(Mathf.Min((size.x - 16) / panel.sizeDelta.x, (size.y - 16) / panel.sizeDelta.y), 0.1f, 1);
        panel.localScale = Vector3.one * scale;
    }

    /// <summary>
    /// The title button is fitted and linked even while the screen is closed. While it is open, the
    /// panel is refitted, Escape or the gamepad east button closes it, and otherwise the menu
    /// claims navigation again each frame.
    /// </summary>
    private void Update()
    {
        FitTitleButton();
        RefreshNavigation();
        if (!overlay) return;
        Fit();
        if ((Keyboard.current?.escapeKey.wasPressedThisFrame ?? false) || (Gamepad.current?.buttonEast.wasPressedThisFrame ?? false))
        {
            Close();
            return;
        }
        INavigationContainer.PushActive(this);
    }

    int INavigationContainer.GetContainerPriority() => 1;

    /// <summary>
    /// While the screen is open, the default selection is the preset button picked in Show;
    /// otherwise it is the title button.
    /// </summary>
    GameObject INavigationContainer.GetDefaultSelection() =>
        overlay
            ? presetFocus.gameObject
            : open.gameObject;

    /// <summary>
    /// While the screen is open, only its own controls are valid selections; otherwise anything
    /// under the page is.
    /// </summary>
    bool INavigationContainer.IsValidSelection(GameObject selection) =>
        selection && selection.transform.IsChildOf(overlay ? overlay.transform : transform);

    /// <summary>
    /// The overlay is deactivated before Destroy because Destroy only takes effect at the end of
    /// the frame; deactivating it stops it drawing and taking input at once. Focus is only restored
    /// while this component is active.
    /// </summary>
    private void Close()
    {
        if (overlay == null) return;
        overlay.SetActive(false);
        Destroy(overlay);
        overlay = null;
        if (open) open.gameObject.SetActive(true);
        if (isActiveAndEnabled && open)
            EventSystem.current?.SetSelectedGameObject(returnFocus ? returnFocus : open.gameObject);
    }

    /// <summary>
    /// Hiding the page closes the screen, so it is not still open when the page shows again.
    /// </summary>
    private void OnDisable() => Close();

    /// <summary>
    /// Spans the panel width less 28 pixels on each side, placed by its top edge below the panel
    /// top.
    /// </summary>
    private static void Row(RectTransform rect, float top, float height)
    {
        rect.anchorMin = new(0, 1);
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new(28, -top - height);
        rect.offsetMax = new(-28, -top);
    }

    /// <summary>
    /// Each half keeps a 28-pixel outer margin and a 7-pixel inner margin, leaving 14 pixels
    /// between the columns.
    /// </summary>
    private static void Column(RectTransform rect, float top, float height, int column)
    {
        rect.anchorMin = new(column * 0.5f, 1);
        rect.anchorMax = new((column + 1) * 0.5f, 1);
        rect.offsetMin = new(column == 0 ? 28 : 7, -top - height);
        rect.offsetMax = new(column == 0 ? -7 : -28, -top);
    }
}

/// <summary>
/// Shows Message while the pointer is over this object; Message must be assigned before any pointer
/// event arrives.
/// </summary>
internal sealed class WinterWarningHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal GameObject Message;
    public void OnPointerEnter(PointerEventData data) => Message.SetActive(true);
    public void OnPointerExit(PointerEventData data) => Message.SetActive(false);
}

/// <summary>
/// Builds labels and buttons in the winter palette; a null font keeps whatever font the created
/// text already has.
/// </summary>
internal sealed class WinterControls
{
    internal static readonly Color Pine = new Color32(30, 62, 63, 255), Paper = new Color32(246, 240, 216, 255);

    private readonly TMP_FontAsset font;

    internal WinterControls(TMP_FontAsset font)
    {
        this.font = font;
    }

    internal static RectTransform Rect(string name, Transform parent)
    {
        // Passing false to SetParent keeps local values, so the new rect sits at the parent's
        // origin instead of keeping a world position.
        RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rect.SetParent(parent, false);
        return rect;
    }

    internal static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    internal TextMeshProUGUI Label(Transform parent, string text, int size, Color color)
    {
        TextMeshProUGUI label = MenuAPI.CreateText(text, "Label").TextMesh;
        label.transform.SetParent(parent, false);
        if (font) label.font = font;
        label.fontSize = size;
        label.color = color;
        label.alignment = TextAlignmentOptions.Center;
        // Labels ignore raycasts so they never take clicks meant for the controls beneath them.
        label.raycastTarget = false;
        return label;
    }

    internal UnityEngine.UI.Button MakeButton(Transform parent, string text, out TextMeshProUGUI label)
    {
        PeakButton peakButton = MenuAPI.CreateButton(text);
        peakButton.transform.SetParent(parent, false);
        UnityEngine.UI.Button button = peakButton.Button;
        // A white image lets the ColorBlock tints show as the exact colours set below.
        button.image.color = Color.white;
        ColorBlock colors = button.colors;
        colors.normalColor = Pine;
        colors.highlightedColor = colors.selectedColor = new Color32(60, 103, 100, 255);
        colors.pressedColor = new Color32(107, 63, 52, 255);
        button.colors = colors;
        label = peakButton.Text.TextMesh;
        if (font) label.font = font;
        label.fontStyle = FontStyles.Normal;
        // Buttons start at a fixed size of 25; callers turn autosizing back on where the text
        // needs to shrink.
        label.enableAutoSizing = false;
        label.fontSize = 25;
        label.color = Paper;
        label.raycastTarget = false;
        return button;
    }
}

/// <summary>
/// Mirrors the winter switches as a single Preset entry in the shared config file, in both
/// directions.
/// </summary>
internal sealed class WinterModConfig : System.IDisposable
{
    internal const string PluginId = "com.github.PEAKModding.PEAKLib.ModConfig";
    private const string All = "All", Original = "Original Winter Update", Custom = "Custom";

    private readonly BepInEx.Configuration.ConfigEntry<string> preset;
    private bool updating;

    /// <summary>
    /// Returns null when the config plugin is missing or inactive, or when a PEAKLib UI or Core
    /// library it references is absent or older than the version it was built against; null leaves
    /// the title button route in use.
    /// </summary>
    internal static WinterModConfig TryAttach(BepInEx.Configuration.ConfigFile config,
        BepInEx.Logging.ManualLogSource log)
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PluginId, out BepInEx.PluginInfo plugin)
            || !plugin.Instance || !plugin.Instance.isActiveAndEnabled) return null;

        foreach (System.Reflection.AssemblyName dependency in plugin.Instance.GetType().Assembly.GetReferencedAssemblies())
        {
            if (dependency.Name != "com.github.PEAKModding.PEAKLib.UI" && dependency.Name != "com.github.PEAKModding.PEAKLib.Core") continue;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(dependency.Name, out BepInEx.PluginInfo library)
                || !library.Instance
                || library.Instance.GetType().Assembly.GetName().Version < dependency.Version)
            {
                log.LogWarning($"ModConfig was built with {dependency.Name} {dependency.Version}. "
                    + "Update PEAKLib Core and UI to use Mod Settings. The winter settings button is available.");
                return null;
            }
        }

        return new(config);
    }

    internal WinterModConfig(BepInEx.Configuration.ConfigFile config)
    {
        // Right after binding, the stored value is overwritten with the preset derived from the
        // current switches, so a stale saved choice never re-applies itself.
        preset = config.Bind("Presets", "Preset", All, new BepInEx.Configuration.ConfigDescription(
            "Choose a starting point for your next lobby or solo run. Custom keeps your current Hosting switches.",
            new BepInEx.Configuration.AcceptableValueList<string>(All, Original, Custom)));
        preset.Value = CurrentPreset();
        config.SettingChanged += OnSettingChanged;
    }

    private static string CurrentPreset()
    {
        WinterFeatures features = WinterSettings.Preferences();
        return features == WinterFeatures.All ? All
            : features == WinterFeatures.OriginalWinterUpdate ? Original
            : Custom;
    }

    /// <summary>
    /// The updating flag drops re-entrant calls, such as the event raised by setting preset.Value
    /// here. Choosing Custom changes nothing, and any change in the Hosting section rederives the
    /// preset.
    /// </summary>
    private void OnSettingChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs change)
    {
        if (updating) return;
        updating = true;
        try
        {
            if (change.ChangedSetting == preset)
            {
                if (preset.Value == All) WinterSettings.ApplyPreset(WinterFeatures.All);
                else if (preset.Value == Original) WinterSettings.ApplyPreset(WinterFeatures.OriginalWinterUpdate);
            }
            else if (change.ChangedSetting.Definition.Section == "Hosting")
            {
                preset.Value = CurrentPreset();
            }
        }
        finally { updating = false; }
    }

    /// <summary>
    /// Unsubscribes from the same config file the entry was bound to.
    /// </summary>
    public void Dispose() => preset.ConfigFile.SettingChanged -= OnSettingChanged;

    /// <summary>
    /// The target type and method are found by reflection inside the config plugin's assembly;
    /// Prepare turns the patch off when any named member is missing.
    /// </summary>
    [HarmonyPatch]
    private static class StormWarning
    {
        private static System.Type MenuType() =>
            BepInEx.Bootstrap.Chainloader.PluginInfos[PluginId].Instance.GetType().Assembly
                .GetType("PEAKLib.ModConfig.Components.ModSettingsMenu");

        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.Method(MenuType(), "ShowSettings");

        private static bool Prepare() =>
            WinterPlugin.UsingModConfig && MenuType() != null && TargetMethod() != null
            // Missing the named internals skips this cosmetic warning.
            && AccessTools.Field(MenuType(), "selectedMod") != null
            && AccessTools.Field(MenuType(), "m_spawnedCells") != null;

        /// <summary>
        /// The private fields come in through Harmony's triple-underscore injection. The postfix
        /// only acts when this plugin's own settings are shown, and it stops after the first cell
        /// matching the alpine wind label.
        /// </summary>
        private static void Postfix(string ___selectedMod, System.Collections.Generic.List<SettingsUICell> ___m_spawnedCells)
        {
            if (___selectedMod != BepInEx.Bootstrap.Chainloader.PluginInfos[WinterPlugin.Id].Metadata.Name) return;

            foreach (SettingsUICell cell in ___m_spawnedCells)
            {
                if (!cell || !cell.m_text || cell.m_text.text != "Alpine wind in other biomes") continue;

                RectTransform warning = WinterControls.Rect("Alpine storm warning", cell.transform);
                // Anchored at the cell's top centre with a bottom pivot, the box sits 4 pixels
                // above the cell; ignoreLayout keeps it from moving the other settings rows.
                warning.anchorMin = warning.anchorMax = new(0.5f, 1);
                warning.pivot = new(0.5f, 0);
                warning.anchoredPosition = new(0, 4);
                warning.sizeDelta = new(620, 42);
                warning.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

                Image panel = warning.gameObject.AddComponent<Image>();
                panel.color = new Color32(101, 35, 40, 255);
                panel.raycastTarget = false;

                WinterControls controls = new(cell.m_text.font);
                WinterControls.Stretch(controls.Label(warning, "WARNING: This is VERY hard, and may even be impossible to win.",
                    20, WinterControls.Paper).rectTransform);
                // Starts hidden and appears only while the pointer is over the cell.
                warning.gameObject.SetActive(false);
                cell.gameObject.AddComponent<WinterWarningHover>().Message = warning.gameObject;
                return;
            }
        }
    }
}
