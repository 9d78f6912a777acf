// Stand-in for the two calls of HarmonyX, the Harmony that BepInEx ships, whose form differs from Lib.Harmony's:
// both hand on to the real Lib.Harmony.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyX
    {
        /// <summary>HarmonyX's Patch takes an IL manipulator sixth; none is used here.</summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
                                       HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator) =>
            harmony.Patch(original, prefix, postfix, transpiler, finalizer);

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
