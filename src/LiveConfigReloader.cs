/*
 * Polls the config file's write time and length, and applies the file once it has stopped
 * changing. It parses the text itself and validates every known setting before assigning any. The
 * owner calls Tick each frame with the current time. Tick throttles itself, waits for a stable
 * save, and reports each distinct error once. ReloadNow can also be called directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace AutoCameraSpectator;

internal sealed class LiveConfigReloader(ConfigFile config)
{
    private readonly ConfigFile config = config;
    /// <summary>
    /// observed is the latest stamp seen and drives the debounce. applied is the stamp last loaded
    /// or rejected, so the same save is not retried.
    /// </summary>
    private (long Ticks, long Length)? observed = ReadStamp(config), applied = ReadStamp(config);
    private float nextPoll, changedAt;
    private string? lastError;

    internal bool Tick(float now, out string? error)
    {
        error = null;
        if (now < nextPoll) return false;
        nextPoll = now + 0.25f;
        try
        {
            var stamp = ReadStamp(config);
            // Any new stamp restarts the 0.5 s quiet period and clears lastError, so a repeated
            // failure after a fresh save is reported again.
            if (stamp != observed) { observed = stamp; changedAt = now; lastError = null; }
            if (stamp != null && stamp != applied && now - changedAt >= 0.5f)
            {
                try { return ReloadNow(); }
                catch (FormatException) { applied = stamp; throw; }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            // Identical messages are reported only once, not on every 0.25 s poll.
            if (lastError != ex.Message) error = ex.Message;
            lastError = ex.Message;
        }
        return false;
    }

    internal bool ReloadNow()
    {
        var first = ReadStamp(config);
        var text = File.ReadAllText(config.ConfigFilePath);
        var second = ReadStamp(config);
        // The stamp is read before and after the read, so a torn read during a save is rejected.
        // applied stays unchanged, which means a later poll retries the load.
        if (first == null || first != second)
            throw new IOException("Config file changed while reading; waiting for the next stable save.");
        bool changed = ApplyText(config, text);
        observed = applied = second;
        lastError = null;
        return changed;
    }

    private static (long Ticks, long Length)? ReadStamp(ConfigFile config)
    {
        var info = new FileInfo(config.ConfigFilePath);
        return info.Exists ? (info.LastWriteTimeUtc.Ticks, info.Length) : null;
    }

    internal static bool ApplyText(ConfigFile config, string text)
    {
        var pending = new Dictionary<ConfigEntryBase, object?>();
        string section = string.Empty;
        using var reader = new StringReader(text);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line[1..^1]; continue; }
            var split = line.IndexOf('=');
            // A line with no '=', or one starting with '=', aborts the whole load.
            if (split <= 0) throw new FormatException("Incomplete config entry; previous settings have been kept.");
            var key = line[..split].Trim();
            try
            {
                // Keys not defined in the ConfigFile are skipped silently. A duplicate key keeps
                // its last value.
                if (((IDictionary<ConfigDefinition, ConfigEntryBase>)config).TryGetValue(new ConfigDefinition(section, key), out var entry) && entry != null)
                {
                    var value = line[(split + 1)..].Trim();
                    object converted = entry.SettingType == typeof(KeyboardShortcut)
                        ? ParseShortcut(value)
                        : TomlTypeConverter.ConvertToValue(value, entry.SettingType);
                    if (converted is float number && (float.IsNaN(number) || float.IsInfinity(number))) throw new FormatException("A finite number is required.");
                    pending[entry] = converted;
                }
            }
            catch (Exception ex) { throw new FormatException($"Invalid setting [{section}] {key}: {ex.Message}", ex); }
        }
        if (pending.Count == 0) throw new FormatException("No known settings found; previous settings have been kept.");

        bool changed = false;
        bool wasAutoSave = config.SaveOnConfigSet;
        try
        {
            // BepInEx otherwise rewrites a complete (possibly older) TOML schema for every changed value.
            config.SaveOnConfigSet = false;
            foreach (var item in pending)
            {
                // Values are clamped to the entry's acceptable range. Only values that differ are
                // assigned, so the result is true only if something actually changed.
                var accepted = item.Key.Description.AcceptableValues?.Clamp(item.Value!) ?? item.Value;
                if (!Equals(item.Key.BoxedValue, accepted)) { item.Key.BoxedValue = accepted; changed = true; }
            }
        }
        finally
        {
            // The finally block restores auto-save even if an assignment throws.
            config.SaveOnConfigSet = wasAutoSave;
        }
        return changed;
    }

    private static KeyboardShortcut ParseShortcut(string serialized)
    {
        var seen = new HashSet<KeyCode>();
        var parts = serialized.Split('+');
        var keys = new KeyCode[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            var name = parts[i].Trim();
            // A name must parse to a defined KeyCode and must not start with a digit, because
            // TryParse accepts numeric strings. Each key may appear once, and None is allowed only
            // on its own.
            if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key) ||
                name.Length == 0 || char.IsDigit(name[0]) || !seen.Add(key) || key == KeyCode.None && parts.Length > 1)
                throw new FormatException("Use a valid key name, a key with modifiers, or None to disable the binding.");
            keys[i] = key;
        }
        var modifiers = new KeyCode[keys.Length - 1];
        Array.Copy(keys, 1, modifiers, 0, modifiers.Length);
        // The first part is the main key and the rest are modifiers. For example, "F5+LeftShift"
        // gives F5 with the LeftShift modifier, and "None" gives an empty binding.
        return new KeyboardShortcut(keys[0], modifiers);
    }
}
