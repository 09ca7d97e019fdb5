// Stand-in for HarmonyX's Harmony.PatchAll(Type), handing on to Lib.Harmony, the upstream of HarmonyX.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
