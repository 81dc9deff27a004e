// Stand-in for the one HarmonyLib overload that BepInEx's own Harmony build adds and Lib.Harmony
// lacks: PatchAll(type), which patches only the methods of that type.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
