using HarmonyLib;

namespace IxsaVel.Patches
{
    /// <summary>
    /// Registers the campfire of the segment the map starts on or changes to.
    /// </summary>
    [HarmonyPatch(typeof(MapHandler))]
    public static class Patch_MapSegment
    {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void AfterStart() => Patch_Biome.TryRegisterCampfireForSegment((int)MapHandler.CurrentSegmentNumber);

        [HarmonyPatch("GoToSegment")]
        [HarmonyPostfix]
        private static void AfterGoToSegment() => Patch_Biome.TryRegisterCampfireForSegment((int)MapHandler.CurrentSegmentNumber);
    }
}
