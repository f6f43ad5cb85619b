using System.Text.Json;
using Microsoft.Win32;
using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Analytics;
using AlbeNor.Core.Services;

namespace AlbeNor.Windows.Analytics;

/// <summary>Chooses the analytics store: a file in the data area, with a registry copy for live mode in a data area that was not moved.</summary>
public static class WindowsAnalyticsStoreFactory
{
    public static IAnalyticsStore Create(IAppPaths paths, AnalyticsMode mode)
    {
        var primary = new FileAnalyticsStore(paths.AnalyticsFile);
        // Test mode and a moved data area leave the real profile's registry alone.
        return mode == AnalyticsMode.Live && !paths.IsRedirected
            ? new RedundantAnalyticsStore(primary, new RegistryAnalyticsStore())
            : primary;
    }
}

/// <summary>The primary layer: the JSON file <c>analytics.json</c>; an unreadable file means nothing is stored.</summary>
public sealed class FileAnalyticsStore(string path) : IAnalyticsStore
{
    public AnalyticsState? Load()
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<AnalyticsState>(AppDataWriter.ReadAllText(path));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(AnalyticsState state) => AppDataWriter.AtomicWriteAllText(path, JsonSerializer.Serialize(state));
}

/// <summary>The backup copy: <c>HKCU\Software\AlbeNor\State</c>, a string value holding the JSON.</summary>
public sealed class RegistryAnalyticsStore(string subKey = @"Software\AlbeNor\State", string valueName = "Analytics") : IAnalyticsStore
{
    public AnalyticsState? Load()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(subKey);
            return key?.GetValue(valueName) is string json ? JsonSerializer.Deserialize<AnalyticsState>(json) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(AnalyticsState state)
    {
        using var key = Registry.CurrentUser.CreateSubKey(subKey);
        key.SetValue(valueName, JsonSerializer.Serialize(state), RegistryValueKind.String);
    }
}
