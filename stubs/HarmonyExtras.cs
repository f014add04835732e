// Additions to Lib.Harmony that the plugin calls, done through Lib.Harmony's own API.
namespace HarmonyLib
{
    public static class HarmonyExtras
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
