// Stand-in for the one HarmonyLib member that the plugin loader's own Harmony build has and Lib.Harmony lacks.
// It hands on to the real Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyBridge
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
