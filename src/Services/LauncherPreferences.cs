/*
 * Stores launcher settings as values under one registry key in the current user's hive. Load reads
 * each value with a default and builds an immutable record, and Save writes every field back.
 * Flags are stored as DWORD 0 or 1, and Load treats any nonzero value as true.
 */
using Microsoft.Win32;
using System;

namespace JalraVo.Services;

public sealed record LauncherPreferences(
    bool RememberSession,
    string Language,
    bool SoundEnabled,
    bool MinimizeOnLaunch = true,
    bool HighPriorityGame = true,
    int SpeedLimitMb = 0)
{
    private const string RegistryKeyPath = @"Software\RenvoTia";

    public static LauncherPreferences Load()
    {
        // CreateSubKey opens the key, or creates it if it is missing, so on a first run every
        // value falls back to its default instead of the read failing.
        using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);

        var remember = ((int?)key?.GetValue("RememberSession", 1) ?? 1) != 0;
        var language = (string?)key?.GetValue("Language", "Русский") ?? "Русский";
        var sound = ((int?)key?.GetValue("SoundEnabled", 1) ?? 1) != 0;

        var minimizeOnLaunch = ((int?)key?.GetValue("MinimizeOnLaunch", 1) ?? 1) != 0;
        var highPriority = ((int?)key?.GetValue("HighPriorityGame", 1) ?? 1) != 0;
        var speedLimitMb = ((int?)key?.GetValue("SpeedLimitMb", 0) ?? 0);

        return new LauncherPreferences(remember, language, sound, minimizeOnLaunch, highPriority, speedLimitMb);
    }

    public void Save()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
        key?.SetValue("RememberSession", RememberSession ? 1 : 0, RegistryValueKind.DWord);
        // A blank Language is replaced with the same default that Load falls back to, so the two
        // stay consistent.
        key?.SetValue("Language", string.IsNullOrWhiteSpace(Language) ? "Русский" : Language, RegistryValueKind.String);
        key?.SetValue("SoundEnabled", SoundEnabled ? 1 : 0, RegistryValueKind.DWord);

        key?.SetValue("MinimizeOnLaunch", MinimizeOnLaunch ? 1 : 0, RegistryValueKind.DWord);
        key?.SetValue("HighPriorityGame", HighPriorityGame ? 1 : 0, RegistryValueKind.DWord);
        key?.SetValue("SpeedLimitMb", SpeedLimitMb, RegistryValueKind.DWord);
    }
}
