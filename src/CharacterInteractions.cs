/*
 * Reads the non-public grabbedPlayer and grabbingPlayer fields of a CharacterData by reflection.
 * Each FieldInfo is looked up once, statically.
 */
using System.Reflection;

namespace AutoCameraSpectator;

internal static class CharacterInteractions
{
    private static readonly FieldInfo GrabbedField =
        typeof(CharacterData).GetField("grabbedPlayer", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo GrabbingField =
        typeof(CharacterData).GetField("grabbingPlayer", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Casts the raw field value, so a null field gives null.
    /// </summary>
    internal static Character Grabbed(CharacterData data)
    {
        return (Character)GrabbedField.GetValue(data);
    }

    internal static Character Grabbing(CharacterData data)
    {
        return (Character)GrabbingField.GetValue(data);
    }
}
