// Stand-in for HarmonyX's Harmony.UnpatchSelf, which the served Lib.Harmony lacks: it hands on to Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    /// <summary>Removes every patch this Harmony instance's id applied.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
