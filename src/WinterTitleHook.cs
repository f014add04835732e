/*
 * After the main menu handler's Awake in the Title scene, finds the root canvas above or below it.
 * It adds a WinterTitleBackdrop there unless one is already present.
 */
using HarmonyLib;
using UnityEngine;

namespace PeakWinterEvent;

[HarmonyPatch(typeof(MainMenuPageHandler), "Awake")]
internal static class WinterTitleHook
{
    private static void Postfix(MainMenuPageHandler __instance)
    {
        if (__instance.gameObject.scene.name != "Title")
        {
            return;
        }
        Canvas found = __instance.GetComponentInParent<Canvas>() ?? __instance.GetComponentInChildren<Canvas>(true);
        Canvas canvas = found?.rootCanvas;
        if (canvas != null && canvas.GetComponent<WinterTitleBackdrop>() == null)
        {
            canvas.gameObject.AddComponent<WinterTitleBackdrop>();
        }
    }
}
