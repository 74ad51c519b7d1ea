using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Jalvirio.UI;

/// <summary>
/// Local preferences of the settings window, kept apart from the service's settings.
/// </summary>
internal sealed class UiPreferences
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public UiThemeKind Theme { get; set; } = UiThemeKind.Light;

    public bool StartWithWindows { get; set; }

    public bool AddSecondLevelDomainsToRoutingRules { get; set; }
}

internal static class UiPreferencesStore
{
    private static string FilePath() => Path.Combine(RuntimePaths.DataDirectory(), "ui-preferences.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults, so a broken file never stops the window
    /// from opening.
    /// </summary>
    public static UiPreferences Load()
    {
        try
        {
            return JsonSerializer.Deserialize<UiPreferences>(File.ReadAllText(FilePath(), Encoding.UTF8)) ?? new UiPreferences();
        }
        catch
        {
            return new UiPreferences();
        }
    }

    /// <summary>
    /// Errors reach the caller, which puts the changed box back and says why.
    /// </summary>
    public static void Save(UiPreferences preferences)
    {
        Directory.CreateDirectory(RuntimePaths.DataDirectory());
        File.WriteAllText(FilePath(), JsonSerializer.Serialize(preferences, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }
}

internal static class RuntimePaths
{
    /// <summary>
    /// Per-user folder of this edition, under the local application data.
    /// </summary>
    public static string DataDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppVersion.ProductName, BuildEdition.DirectoryName);
    }

    public static string LogsDirectory()
    {
        return Path.Combine(DataDirectory(), "Logs");
    }
}

internal static class WindowsStartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    internal static string EntryName => $"{AppVersion.ProductName} {BuildEdition.DirectoryName}";

    /// <summary>
    /// Writes or removes the current user's Run entry that starts this executable at sign-in.
    /// </summary>
    public static void SetCurrentEditionEnabled(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath) ?? throw new InvalidOperationException("Не удалось открыть раздел автозапуска.");
        if (enabled)
        {
            key.SetValue(EntryName, $"\"{Environment.ProcessPath}\"");
        }
        else
        {
            key.DeleteValue(EntryName, throwOnMissingValue: false);
        }
    }
}
