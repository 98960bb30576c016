/*
 * Moves values from a fixed list of obsolete General camera-smoothing keys into their newer
 * settings when a config still contains them. Apply parses the raw config text with its own reader
 * and stops at once if no legacy key is present. Otherwise it makes a one-time backup, converts
 * each legacy number into the matching new entry only where the text does not already define that
 * entry, and then binds and removes the legacy definitions. The new entries must already be bound
 * on the ConfigFile, since SetIfMissing skips definitions it cannot find. The return value reports
 * whether a migration ran.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;

namespace AutoCameraSpectator
{
    /// <summary>
    /// BepInEx does not remove obsolete entries. Only the named legacy keys are carried over
    /// and removed—never recursively wipe every old section from a modpack config.
    /// </summary>
    internal static class CameraConfigMigration
    {
        /// <summary>
        /// All are looked up in the General section only.
        /// </summary>
        private static readonly string[] LegacyKeys =
        {
            "PositionSmoothing",
            "RotationSmoothing",
            "RotationSpringSeconds",
            "SmoothRotationSpringSeconds",
            "SmoothRotationMaxSpeedDegrees"
        };

        internal static bool Apply(ConfigFile config, string original)
        {
            var values = Parse(original);
            bool present = false;
            foreach (string key in LegacyKeys) present |= values.ContainsKey(new ConfigDefinition("General", key));
            if (!present) return false;

            string backup = config.ConfigFilePath + ".pre-1.1.0.bak";
            // Skipped when a backup already exists, so a later run never overwrites the first
            // copy.
            if (File.Exists(config.ConfigFilePath) && !File.Exists(backup)) File.Copy(config.ConfigFilePath, backup);

            // position_k = ln(10) / legacy speed.
            if (TryNumber(values, "PositionSmoothing", out float positionSpeed))
            {
                // A non-positive speed means instant movement; e.g. speed 5 gives 2.302585 / 5 ≈
                // 0.46 s.
                SetIfMissing(config, values, "General", "InstantPosition", positionSpeed <= 0f);
                if (positionSpeed > 0f) SetIfMissing(config, values, "General", "PositionResponseSeconds", 2.302585f / positionSpeed);
            }

            bool hadRotation = TryNumber(values, "RotationSmoothing", out float rotationSpeed);
            bool hadSpring = TryNumber(values, "RotationSpringSeconds", out float springSeconds);
            if (hadRotation) SetIfMissing(config, values, "General", "InstantRotation", rotationSpeed <= 0f);
            // A valid spring time takes precedence over the rotation speed; e.g. spring 0.2 s
            // gives about 0.46 s.
            if (hadSpring && springSeconds > 0f) SetIfMissing(config, values, "General", "RotationResponseSeconds", 2.302585f * springSeconds);
            else if (hadRotation && rotationSpeed > 0f) SetIfMissing(config, values, "General", "RotationResponseSeconds", 2.302585f / rotationSpeed);

            // This value is not checked for being positive before conversion.
            if (TryNumber(values, "SmoothRotationSpringSeconds", out float cinematicSeconds))
                SetIfMissing(config, values, "Cinematic", "RotationResponseSeconds", 2.302585f * cinematicSeconds);
            if (TryNumber(values, "SmoothRotationMaxSpeedDegrees", out float cinematicSpeed))
                SetIfMissing(config, values, "Cinematic", "MaxSpeedDegrees", cinematicSpeed);

            // Runs after all values are read, since the parsed text, not the live config, is the
            // source.
            foreach (string key in LegacyKeys)
            {
                var definition = new ConfigDefinition("General", key);
                if (!values.ContainsKey(definition)) continue;
                config.Bind(definition, 0f);
                config.Remove(definition);
            }
            return true;
        }

        private static Dictionary<ConfigDefinition, string> Parse(string text)
        {
            var result = new Dictionary<ConfigDefinition, string>();
            // Keys that appear before any header are filed under an empty section name.
            string section = string.Empty;
            using (var reader = new StringReader(text))
            {
                var line = reader.ReadLine();
                while (line != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        line = reader.ReadLine();
                        continue;
                    }
                    // Only a line that both starts with "[" and ends with "]" changes the section.
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        section = line.Substring(1, line.Length - 2);
                    else
                    {
                        int separator = line.IndexOf('=');
                        // A line needs a non-empty key before "="; the value is everything after
                        // the first "=", and a repeated key keeps its last value.
                        if (separator > 0) result[new ConfigDefinition(section, line.Substring(0, separator).Trim())] = line.Substring(separator + 1).Trim();
                    }
                    line = reader.ReadLine();
                }
            }
            return result;
        }

        private static bool TryNumber(Dictionary<ConfigDefinition, string> source, string key, out float value)
        {
            value = 0f;
            // Uses the invariant culture so "0.5" parses the same in every locale; NaN and
            // infinity count as missing.
            return source.TryGetValue(new ConfigDefinition("General", key), out string raw)
                && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static void SetIfMissing(ConfigFile config, Dictionary<ConfigDefinition, string> source, string section, string key, object value)
        {
            var definition = new ConfigDefinition(section, key);
            // The cast exposes the IDictionary lookup so an unbound definition can be detected
            // without binding it.
            IDictionary<ConfigDefinition, ConfigEntryBase> entries = config;
            // A new key already written in the file keeps its value, and an unbound definition is
            // skipped.
            if (source.ContainsKey(definition) || !entries.TryGetValue(definition, out ConfigEntryBase entry)) return;
            // When the entry has acceptable values, the migrated value is clamped into that range
            // first.
            entry.BoxedValue = entry.Description.AcceptableValues?.Clamp(value) ?? value;
        }
    }
}
