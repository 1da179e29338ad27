// Stand-in for the one call the loader's own Harmony build (HarmonyX, shipped with BepInEx) adds to
// HarmonyLib.Harmony and src/ uses: UnpatchSelf, which takes out every patch made under this instance's id.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
