// Stand-in for HarmonyX's Harmony.UnpatchSelf (BepInEx's Harmony), handed on to Lib.Harmony's UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
