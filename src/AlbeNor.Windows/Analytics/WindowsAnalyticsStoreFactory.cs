using System.Text.Json;
using Microsoft.Win32;
using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Analytics;
using AlbeNor.Core.Services;

namespace AlbeNor.Windows.Analytics;

/// <summary>Выбор хранилища аналитики: файл в области данных, с копией в реестре для живого режима в неперенесённой области.</summary>
public static class WindowsAnalyticsStoreFactory
{
    public static IAnalyticsStore Create(IAppPaths paths, AnalyticsMode mode)
    {
        var primary = new FileAnalyticsStore(paths.AnalyticsFile);
        // Тестовый режим и перенесённая область данных не трогают реестр настоящего профиля.
        return mode == AnalyticsMode.Live && !paths.IsRedirected
            ? new RedundantAnalyticsStore(primary, new RegistryAnalyticsStore())
            : primary;
    }
}

/// <summary>Основной слой: JSON-файл <c>analytics.json</c>; нечитаемый файл — ничего не сохранено.</summary>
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

/// <summary>Резервная копия: <c>HKCU\Software\AlbeNor\State</c>, строковое значение с JSON.</summary>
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
