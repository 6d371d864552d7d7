// Stand-in for HarmonyX, the Harmony that BepInEx ships: its UnpatchSelf on top of Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
