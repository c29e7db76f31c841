using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Pribeno.WPF.Services
{
    /// <summary>Program-wide configuration as well as default setup for newly created tournaments.</summary>
    public class AppSettings
    {
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Pribeno", "settings.json");

        private static readonly JsonSerializerOptions _opts = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>DSGVO: einmaliger Zustimmungshinweis beim ersten Programmstart akzeptiert.</summary>
        public bool DsgvoAccepted { get; set; }

        /// <summary>DSGVO: Einwilligung zur Online-Suche.</summary>
        public bool OnlineSearchDsgvoAccepted { get; set; }

        /// <summary>Zeitpunkt der letzten Update-Online-Abfrage.</summary>
        public DateTime? LastUpdateCheckUtc { get; set; }

        /// <summary>
        /// Zeitpunkt des letzten Online-Abgleichs der FIDE-Spielerliste.
        /// </summary>
        public DateTime? LastFideListSyncUtc { get; set; }
        public bool IsDarkMode { get; set; } = true;
        public int DesignTheme { get; set; } = 4;
        public List<string> RecentFiles { get; set; } = new();
        public TournamentDefaults Defaults { get; set; } = new();

        /// <summary>
        /// Auto-save interval in minutes.
        /// </summary>
        public int AutoSaveIntervalMinutes { get; set; } = 5;

        /// <summary>
        /// Full path to the data directory containing the .db file.
        /// Empty = default.
        /// </summary>
        public string DataDirectory { get; set; } = "";

        // Design-Familie.
        public int ThemeFamily { get; set; } = 1;

        // Anzeigemodus.
        public string ThemeMode { get; set; } = "Dark";
        public string Language { get; set; } = "de";
        public int FontSizePercent { get; set; } = 100;

        // Tabellendichte.
        public string TableDensity { get; set; } = "Komfortabel";
        public bool AutoSave { get; set; } = true;

        // Beamer-Anzeigefenster: zuletzt verwendete Fenstergeometrie.
        public string DisplayPairingsBounds { get; set; } = "";
        public string DisplayStandingsBounds { get; set; } = "";

        // Automatischer Seitenwechsel im Anzeigefenster.
        public bool DisplayAutoPage { get; set; } = true;

        // Vereinslogo fuer die Exporte.
        public string ClubLogoPath { get; set; } = "";

        // Vergrößerung des Logos in den Exporten (1.0 = normal).
        public double ClubLogoZoom { get; set; } = 1.0;

        public AppSettings() { }

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    return JsonSerializer.Deserialize<AppSettings>(json, _opts) ?? new AppSettings();
                }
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

        /// <summary>Ablageort des Vereinslogos im Anwendungsdatenordner.</summary>
        public static string LogoAppDataPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pribeno", "club_logo.png");

        public void AddRecentFile(string path)
        {
            RecentFiles.Remove(path);
            RecentFiles.Insert(0, path);
            while (RecentFiles.Count > 8) RecentFiles.RemoveAt(RecentFiles.Count - 1);
            Save();
        }
    }

    /// <summary>Default setup for the tournament creation wizard.</summary>
    public class TournamentDefaults
    {
        public int DefaultPairingMethod { get; set; } = 0;
        public int DefaultRatingUnrated { get; set; } = 1400;
        public int FirstRoundColor { get; set; } = 0;
        public int ScoreSystem { get; set; } = 0;
        public double ByeValue { get; set; } = 1.0;
        public int SwissTb2 { get; set; } = TbIndex.BuchholzFull;
        public int SwissTb3 { get; set; } = TbIndex.BuchholzCut1;
        public int SwissTb4 { get; set; } = TbIndex.SonnebornBerger;
        public bool SwissAccelerated { get; set; } = false;
        public int RrPairingAlgorithm { get; set; } = 0;
        public int RrTb2 { get; set; } = TbIndex.SonnebornBerger;
        public int RrTb3 { get; set; } = TbIndex.NumberOfWins;
        public int KoDefaultBracketSize { get; set; } = 8;
        public bool KoThirdPlaceMatch { get; set; } = false;
        public int TeamBoardCount { get; set; } = 4;
        public bool TeamIsRoundRobin { get; set; }
        public int TeamDefaultRounds { get; set; } = 7;
        public int TeamSeedingMethod { get; set; } = 0;
        public double TeamByeValue { get; set; } = 1.0;

        public string DefaultArbiter { get; set; } = "";
        public string DefaultOrganizer { get; set; } = "";
        public string DefaultVenue { get; set; } = "";

        public TournamentDefaults() { }
    }

    /// <summary>Tiebreak selection list index (standard across all TB combo boxes).</summary>
    public static class TbIndex
    {
        public const int BuchholzFull = 0;
        public const int BuchholzCut1 = 1;
        public const int BuchholzCut2 = 2;
        public const int SonnebornBerger = 3;
        public const int DirectEncounter = 4;
        public const int NumberOfWins = 5;
        public const int None = -1;

        public static readonly string[] Labels = new[]
        {
            "Buchholz (voll)", "Buchholz (Cut-1)", "Buchholz (Cut-2)",
            "Sonneborn-Berger", "Direkter Vergleich", "Anzahl Siege"
        };
    }
}
