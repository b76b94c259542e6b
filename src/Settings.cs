/*
 * The program's own folder in the user's application data, the settings file kept in it, and
 * the few platform services the window uses (opening a web address, describing the system).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Media;

namespace App;

internal static class PlatformPaths
{
    /// <summary>Everything the program writes lives under this folder.</summary>
    public static string AppFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Program");

    /// <summary>The folder of route files (GPX).</summary>
    public static string RoutesFolder => Path.Combine(AppFolder, "routes");

    /// <summary>The folder that the watch's recorded activities are copied into.</summary>
    public static string ActivitiesFolder => Path.Combine(AppFolder, "activities");

    public static string AssemblyVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static string DescribeSystem() => RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture;

    public static bool IsMacOS() => OperatingSystem.IsMacOS();

    public static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(OperatingSystem.IsLinux() ? "xdg-open" : IsMacOS() ? "open" : url) { ArgumentList = { url }, UseShellExecute = OperatingSystem.IsWindows() });
        }
        catch
        {
            // No handler for the address on this machine: nothing opens.
        }
    }
}

/// <summary>Settings kept as one JSON object in the program's folder.</summary>
internal static class ConfigFile
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(PlatformPaths.AppFolder, "settings.json");

    private static Dictionary<string, string> Load()
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>The stored value, or null when the key was never saved.</summary>
    public static string ReadSetting(string key)
    {
        lock (Gate) return Load().TryGetValue(key, out string value) ? value : null;
    }

    /// <summary>Stores the value; a null value removes the key.</summary>
    public static void SaveSetting(string key, string value)
    {
        lock (Gate)
        {
            var all = Load();
            if (value == null) all.Remove(key); else all[key] = value;
            Directory.CreateDirectory(PlatformPaths.AppFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
    }
}

internal static class UiFonts
{
    /// <summary>The font of the large titles.</summary>
    public static readonly FontFamily UiFont = FontFamily.Default;
}
