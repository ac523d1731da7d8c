/*
 * Switches the application between a light and a dark palette by replacing named brush resources,
 * and keeps the choice as JSON under local application data. LoadAndApply reads the saved theme
 * and applies it without rewriting the file. Apply normalises the name, swaps the brushes,
 * optionally saves, then raises ThemeChanged.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace Dalmenix.Shop.Services;

public static class ThemeService
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dalmenix.dk",
        "theme.json");

    /// <summary>
    /// Holds only "Light" or "Dark" once Apply has run.
    /// </summary>
    public static string CurrentTheme { get; private set; } = "Light";
    public static event EventHandler? ThemeChanged;

    public static void LoadAndApply()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var settings = JsonSerializer.Deserialize<ThemeSettings>(File.ReadAllText(SettingsPath));
                // A null settings object or a blank theme keeps the current value.
                if (!string.IsNullOrWhiteSpace(settings?.Theme)) CurrentTheme = settings.Theme;
            }
        }
        catch
        {
            // An unreadable or malformed file falls back to Light instead of throwing.
            CurrentTheme = "Light";
        }
        Apply(CurrentTheme, save: false);
    }

    public static void Apply(string theme, bool save = true)
    {
        // Any value other than Dark, ignoring case, becomes Light, e.g. "dark" gives Dark and
        // "Blue" gives Light.
        CurrentTheme = theme.Equals("Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
        var dark = CurrentTheme == "Dark";

        SetBrush("Ink", dark ? "#F4F6F8" : "#17191C");
        SetBrush("Muted", dark ? "#A9B0B8" : "#69707A");
        SetBrush("Surface", dark ? "#24282D" : "#FFFFFF");
        SetBrush("Canvas", dark ? "#171A1E" : "#F3F5F8");
        SetBrush("Warm", dark ? "#30251F" : "#FFF7F1");
        SetBrush("InputBackground", dark ? "#2B3036" : "#FFFFFF");
        SetBrush("InputBorder", dark ? "#424951" : "#D9DDE3");
        SetBrush("SubtleSurface", dark ? "#2B3036" : "#F4F5F7");
        SetBrush("CardBorder", dark ? "#383E45" : "#E6E8EB");

        if (save)
        {
            try
            {
                // The folder is created first because WriteAllText does not create directories;
                // write errors are ignored, so the brushes stay applied.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new ThemeSettings(CurrentTheme)));
            }
            catch
            {
            }
        }
        // The sender is null because the class is static.
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    private static void SetBrush(string key, string hex)
    {
        // Application.Current must be non-null here.
        Application.Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    /// <summary>
    /// JSON shape of the settings file.
    /// </summary>
    private sealed record ThemeSettings(string Theme);
}
