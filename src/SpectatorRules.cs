/*
 * Decides from the local character's passed-out and dead flags whether spectating must stay on the
 * local body or may pick others. It also writes the game's spectator target through a setter that
 * is bound once by reflection. If that setter cannot be found, the static initializer throws, so
 * any use of SpectatorSession fails with a TypeInitializationException.
 */
namespace AutoCameraSpectator;

using System;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

internal static class SpectatorRules
{
    internal static bool MustWatchSelf(bool fullyPassedOut, bool dead)
    {
        return fullyPassedOut && !dead;
    }

    internal static bool CanSelectOthers(bool fullyPassedOut, bool dead, bool canSpectateLocalBody)
    {
        // Other players can be picked only when fully passed out, dead, and the local body cannot
        // itself be spectated.
        return fullyPassedOut && dead && !canSpectateLocalBody;
    }
}

internal static class SpectatorSession
{
    private static readonly Action<Character> SetTarget = CreateTargetSetter();
    internal static bool MustWatchSelf
    {
        get
        {
            var localCharacter = Character.localCharacter;
            // A missing local character or missing data yields false rather than an exception.
            return localCharacter != null && localCharacter.data != null &&
                   SpectatorRules.MustWatchSelf(localCharacter.data.fullyPassedOut, localCharacter.data.dead);
        }
    }

    internal static bool CanSelectOthers
    {
        get
        {
            var localCharacter = Character.localCharacter;
            return localCharacter != null && localCharacter.data != null &&
                   SpectatorRules.CanSelectOthers(
                       localCharacter.data.fullyPassedOut,
                       localCharacter.data.dead,
                       localCharacter.data.canBeSpectated);
        }
    }

    private static Action<Character> CreateTargetSetter()
    {
        var setter = typeof(MainCameraMovement)
            .GetProperty("specCharacter", BindingFlags.Public | BindingFlags.Static)
            ?.GetSetMethod(true);
        if (setter == null)
            throw new MissingMethodException("PEAK spectator target setter was not found.");
        return (Action<Character>)Delegate.CreateDelegate(typeof(Action<Character>), setter);
    }

    internal static void PreserveLocalTarget()
    {
        // The target is only rewritten when it differs, so repeated calls each frame do not keep
        // setting it.
        if (MustWatchSelf && MainCameraMovement.specCharacter != Character.localCharacter)
            SetTarget(Character.localCharacter);
    }

    internal static bool TrySelect(Character target)
    {
        if (!CanSelectOthers || !SpectatorTelemetry.IsSelectableNow(target)) return false;
        SetTarget(target);
        // Reads the target back, so the result reports whether the game actually kept the
        // selection.
        return MainCameraMovement.specCharacter == target;
    }
}
