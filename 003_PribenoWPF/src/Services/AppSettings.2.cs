using System.IO;
using System.Text.Json;

namespace Pribeno.WPF.Services;

/// <summary>
/// Persists app preferences + recent files to %AppData%\Pribeno\settings.json.
/// </summary>
public class AppSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Pribeno", "settings.json");

    private static readonly JsonSerializerOptions _opts = new() { WriteIndented = true };

    public bool DsgvoAccepted { get; set; }
    public bool OnlineSearchDsgvoAccepted { get; set; }
    public DateTime? LastFideListSyncUtc { get; set; }
    public DateTime? LastFideOfferUtc { get; set; }

    public bool IsDarkMode { get; set; } = true;
    public int DesignTheme { get; set; } = 4;
    public List<string> RecentFiles { get; set; } = new();
    public TournamentDefaults Defaults { get; set; } = new();
    public int AutoSaveIntervalMinutes { get; set; } = 5;

    // ---- Theming ----
    // ThemeFamily: 0=Commercial, 1=Clay, 2=Slate (default Clay)
    public int ThemeFamily { get; set; } = 1;

    public string ThemeMode { get; set; } = "Dark"; // "Light" | "Dark" | "HighContrast"

    /// <summary>UI language: "de" | "en".</summary>
    public string Language { get; set; } = "de";

    // Accessibility: resolved global font scale (percent); default 100 = scale 1.0
    public int FontSizePercent { get; set; } = 100;
    public string TableDensity { get; set; } = "Komfortabel"; // "Komfortabel" | "Kompakt"
    public bool AutoSave { get; set; } = true;

    /// <summary>
    /// Persisted monitor and position of the display windows, one per mode (pairings, standings).
    /// Empty = no bounds saved.
    /// </summary>
    public string DisplayPairingsBounds  { get; set; } = "";
    public string DisplayStandingsBounds { get; set; } = "";
    public bool DisplayAutoPage { get; set; } = true;

    /// <summary>
    /// Club logo for reports, path to the image file. Empty = none.
    /// </summary>
    public string ClubLogoPath { get; set; } = "";

    /// <summary>
    /// Zoom factor of the club logo.
    /// </summary>
    public double ClubLogoZoom { get; set; } = 1.0;

    /// <summary>
    /// Addresses of the DSB DWZ list and the update description. Empty = the real services.
    /// </summary>
    public string DwzListUrl { get; set; } = "";
    public string UpdateInfoUrl { get; set; } = "";

    public static string LogoAppDataPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pribeno", "club_logo.png");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), _opts) ?? new();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, _opts));
        }
        catch { }
    }

    public void AddRecentFile(string path)
    {
        RecentFiles.Remove(path);
        RecentFiles.Insert(0, path);
        while (RecentFiles.Count > 8)
            RecentFiles.RemoveAt(RecentFiles.Count - 1);
        Save();
    }
}

public class TournamentDefaults
{
    public int    DefaultPairingMethod  { get; set; } = 0;
    public int    FirstRoundColor       { get; set; } = 0;
    public int    ScoreSystem           { get; set; } = 0;
    /// <summary>Rating for players without a known one.</summary>
    public int    DefaultRatingUnrated  { get; set; } = 1400;
    public bool   SwissAccelerated      { get; set; } = false;
    public int    SwissTb2              { get; set; } = 0;
    public int    SwissTb3              { get; set; } = 1;
    public int    SwissTb4              { get; set; } = 3;
    public int    RrPairingAlgorithm    { get; set; } = 0;
    /// <summary>Score for the pairing bye, default 1.0.</summary>
    public double ByeValue              { get; set; } = 1.0;
    public int    RrTb2                 { get; set; } = 3;
    public int    RrTb3                 { get; set; } = 5;
    public int    KoDefaultBracketSize  { get; set; } = 8;
    public bool   KoThirdPlaceMatch     { get; set; } = false;
    public bool   TeamIsRoundRobin      { get; set; } = false;
    public int    TeamBoardCount        { get; set; } = 4;
    public int    TeamSeedingMethod     { get; set; } = 0;
    public int    TeamDefaultRounds     { get; set; } = 7;
    public double TeamByeValue          { get; set; } = 1.0;
    public string DefaultArbiter        { get; set; } = "";
    public string DefaultOrganizer      { get; set; } = "";
    public string DefaultVenue          { get; set; } = "";
}
