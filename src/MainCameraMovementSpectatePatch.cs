/*
 * Hooks the game's spectate routine so that, while ghost spectating, the local target is kept,
 * telemetry ticks and a target is picked automatically before the original runs, and camera
 * direction is applied after it; manual left/right swaps are blocked while the local player must
 * be watched.
 */
using HarmonyLib;
using UnityEngine;

namespace AutoCameraSpectator;

[HarmonyPatch(typeof(MainCameraMovement), "Spectate")]
internal static class MainCameraMovementSpectatePatch
{
    private static void Prefix(bool useGhost)
    {
        if (!useGhost) return;

        SpectatorSession.PreserveLocalTarget();
        SpectatorTelemetry.Tick();
        AutoTargetSelector.Apply();
    }

    private static void Postfix(MainCameraMovement __instance, bool useGhost)
    {
        if (useGhost) CameraDirector.Apply(__instance);
    }
}

[HarmonyPatch(typeof(MainCameraMovement), "SwapSpecPlayerLeft")]
internal static class ManualSpectateLeftPatch
{
    private static bool Prefix()
    {
        // Returning false from a Harmony prefix skips the original swap, so manual switching does
        // nothing while the local player must watch themselves.
        if (SpectatorSession.MustWatchSelf) return false;
        AutoTargetSelector.OnManualSwitch();
        return true;
    }
}

[HarmonyPatch(typeof(MainCameraMovement), "SwapSpecPlayerRight")]
internal static class ManualSpectateRightPatch
{
    private static bool Prefix()
    {
        if (SpectatorSession.MustWatchSelf) return false;
        AutoTargetSelector.OnManualSwitch();
        return true;
    }
}
