// Stand-in for the host: HarmonyX's UnpatchSelf, which Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
