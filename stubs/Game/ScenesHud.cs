// Stand-in for the game's HUD and wardrobe in a run's scenes (item slots, backpack wheel, struggle prompt; skins and
// hats), built in code from what the plugin draws on and reads: not the game.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameHost
{
    // Under the GUIManager: a slot per pocket and one for the backpack, the backpack wheel (a slice per pack slot and
    // one to pick the pack up) and the struggle prompt, hidden until shown.
    static void Hud()
    {
        var gui = GUIManager.instance;
        var canvas = At(gui.transform, "HUD", typeof(RectTransform), typeof(Canvas));
        canvas.layer = 5; // UI
        for (int i = 0; i < 4; i++)
        {
            var slot = At(canvas.transform, "Inventory/Slot " + i, typeof(RectTransform), typeof(InventoryItemUI)).GetComponent<InventoryItemUI>();
            slot.icon = At(slot.transform, "Icon", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            slot.isBackpack = i == 3;
        }
        var wheel = At(canvas.transform, "BackpackWheel", typeof(RectTransform), typeof(BackpackWheel)).GetComponent<BackpackWheel>();
        wheel.chosenItemText = At(wheel.transform, "ChosenItem", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
        wheel.slices = Enumerable.Range(0, 5).Select(i =>
        {
            var slice = At(wheel.transform, i < 4 ? "Slice " + i : "Pickup", typeof(RectTransform), typeof(BackpackWheelSlice)).GetComponent<BackpackWheelSlice>();
            slice.image = At(slice.transform, "Icon", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            return slice;
        }).ToArray();
        gui.strugglePrompt = At(canvas.transform, "StrugglePrompt", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<CanvasGroup>();
        gui.strugglePrompt.gameObject.SetActive(false);
        // The wardrobe: skin colours, and hats whose textures show the hat on a clear sheet.
        var wardrobe = Customization.Instance;
        wardrobe.skins = new[] { new Color(1, 0, 0), new Color(0, 0, 1), new Color(1, .8f, .6f) }.Select(c => new CustomizationOption { color = c }).ToArray();
        wardrobe.hats = new[] { "Hat_0_Cap", "Hat_1_Beret", "Hat_2_Fedora" }.Select(name =>
        {
            var sheet = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name };
            sheet.SetPixels32(Enumerable.Range(0, 32 * 32).Select(i => i % 32 is > 8 and < 24 && i / 32 is > 4 and < 20 ? new Color32(200, 40, 40, 255) : default).ToArray());
            sheet.Apply();
            return new CustomizationOption { name = name, texture = sheet };
        }).ToArray();
    }
}
