using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>The languages the launcher speaks.</summary>
public static class Languages
{
    public const string English = "en";

    private static readonly IReadOnlyList<string> All = ["tr", English, "de"];

    public static bool IsSupported(string? language) => language is not null && All.Contains(language);
}

/// <summary>The launcher's saved settings.</summary>
public sealed record LauncherSettings(string Language);

/// <summary>
/// The launcher's settings in one small file under the state folder. Without a saved language the
/// platform's UI language is taken when the launcher speaks it, else English.
/// </summary>
public sealed class SettingsStore(LauncherPaths paths, IPlatform platform)
{
    public string FilePath => Path.Combine(paths.State, "settings.json");

    public LauncherSettings Load()
    {
        LauncherSettings? saved = null;
        try
        {
            if (File.Exists(FilePath)) saved = HJson.Deserialize<LauncherSettings>(File.ReadAllBytes(FilePath));
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException) { }
        if (Languages.IsSupported(saved?.Language)) return saved!;
        return new(Languages.IsSupported(platform.UiLanguage) ? platform.UiLanguage : Languages.English);
    }

    public void Save(LauncherSettings settings) => AtomicFile.WriteAllBytes(FilePath, HJson.Serialize(settings));
}
