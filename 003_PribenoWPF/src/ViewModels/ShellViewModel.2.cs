using System.Windows;
using System.Windows.Input;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.ViewModels;

/// <summary>
/// ViewModel for the application shell (MainWindow / MainContent ContentControl).
/// Owns the left sidebar, navigation state, and tournament context.
/// </summary>
public class ShellViewModel : BaseVM
{
    // --- Page header ---

    private string _currentTitle = "Pribeno";
    public string CurrentTitle
    {
        get => _currentTitle;
        set => Set(ref _currentTitle, value);
    }

    private string _currentSubtitle = "";
    public string CurrentSubtitle
    {
        get => _currentSubtitle;
        set => Set(ref _currentSubtitle, value);
    }

    // --- Sidebar: user card ---

    private string _userCardInitials = "SF";
    public string UserCardInitials
    {
        get => _userCardInitials;
        set => Set(ref _userCardInitials, value);
    }

    private string _userCardName = "Pribeno";
    public string UserCardName
    {
        get => _userCardName;
        set => Set(ref _userCardName, value);
    }

    private string _userCardSubtitle = LocalizationManager.T("Side_Tagline");
    public string UserCardSubtitle
    {
        get => _userCardSubtitle;
        set => Set(ref _userCardSubtitle, value);
    }

    // --- Sidebar: active tournament pill ---

    private bool _hasActiveTournament;
    public bool HasActiveTournament
    {
        get => _hasActiveTournament;
        set => Set(ref _hasActiveTournament, value);
    }

    private string _activeTournamentName = "";
    public string ActiveTournamentName
    {
        get => _activeTournamentName;
        set => Set(ref _activeTournamentName, value);
    }

    private string _activeTournamentRound = "";
    public string ActiveTournamentRound
    {
        get => _activeTournamentRound;
        set => Set(ref _activeTournamentRound, value);
    }

    private int _activeTournamentPlayerCount;
    public int ActiveTournamentPlayerCount
    {
        get => _activeTournamentPlayerCount;
        set => Set(ref _activeTournamentPlayerCount, value);
    }

    private string _activeTournamentPlayersLabel = "";
    public string ActiveTournamentPlayersLabel
    {
        get => _activeTournamentPlayersLabel;
        set => Set(ref _activeTournamentPlayersLabel, value);
    }

    // --- Screen flags (one-hot, set via SetActiveScreen) ---

    private bool _isScreen_TournamentList;
    public bool IsScreen_TournamentList { get => _isScreen_TournamentList; set => Set(ref _isScreen_TournamentList, value); }

    private bool _isScreen_Dashboard;
    public bool IsScreen_Dashboard { get => _isScreen_Dashboard; set => Set(ref _isScreen_Dashboard, value); }

    private bool _isScreen_Players;
    public bool IsScreen_Players { get => _isScreen_Players; set => Set(ref _isScreen_Players, value); }

    private bool _isScreen_Pairings;
    public bool IsScreen_Pairings { get => _isScreen_Pairings; set => Set(ref _isScreen_Pairings, value); }

    private bool _isScreen_Standings;
    public bool IsScreen_Standings { get => _isScreen_Standings; set => Set(ref _isScreen_Standings, value); }

    private bool _isScreen_TournamentSettings;
    public bool IsScreen_TournamentSettings { get => _isScreen_TournamentSettings; set => Set(ref _isScreen_TournamentSettings, value); }

    private bool _isScreen_AppSettings;
    public bool IsScreen_AppSettings { get => _isScreen_AppSettings; set => Set(ref _isScreen_AppSettings, value); }

    // --- Format-conditional sidebar slots (mode visibility) ---

    private bool _isKnockoutMode;
    public bool IsKnockoutMode { get => _isKnockoutMode; set => Set(ref _isKnockoutMode, value); }

    private bool _isRoundRobinMode;
    public bool IsRoundRobinMode { get => _isRoundRobinMode; set => Set(ref _isRoundRobinMode, value); }

    private bool _isTeamTournament;
    public bool IsTeamTournament { get => _isTeamTournament; set => Set(ref _isTeamTournament, value); }

    private bool _isBracketDrawn;
    public bool IsBracketDrawn { get => _isBracketDrawn; set => Set(ref _isBracketDrawn, value); }

    private bool _showStandings = true;
    public bool ShowStandings
    {
        get => _showStandings;
        set => Set(ref _showStandings, value);
    }

    private bool _tournamentIsFinished;
    public bool TournamentIsFinished
    {
        get => _tournamentIsFinished;
        set => Set(ref _tournamentIsFinished, value);
    }

    // --- Next-round button ---

    private bool _canDrawNextRound;
    public bool CanDrawNextRound
    {
        get => _canDrawNextRound;
        set => Set(ref _canDrawNextRound, value);
    }

    private string _nextRoundButtonText = LocalizationManager.T("Shell_Btn_NewRound");
    public string NextRoundButtonText
    {
        get => _nextRoundButtonText;
        set => Set(ref _nextRoundButtonText, value);
    }

    // --- Commands (callbacks passed in by the owner) ---

    public ICommand NavigateCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DrawNextRoundCommand { get; }
    public ICommand GoToOverviewCommand { get; }

    public ShellViewModel(
        Action<string> navigate,
        Action save,
        Action drawRound,
        Action goToOverview)
    {
        NavigateCommand  = new RelayCommand(p => navigate(p?.ToString() ?? ""), null);
        SaveCommand      = new RelayCommand(_ => save(), null);
        DrawNextRoundCommand = new RelayCommand(_ => drawRound(), null);
        GoToOverviewCommand  = new RelayCommand(_ => goToOverview(), null);
    }

    // --- Public API ---

    public void SetActiveScreen(string key)
    {
        IsScreen_TournamentList      = key == "list";
        IsScreen_Dashboard           = key == "dashboard";
        IsScreen_Players             = key == "players";
        IsScreen_Pairings            = key == "pairings";
        IsScreen_Standings           = key == "standings";
        IsScreen_TournamentSettings  = key == "tsettings";
        IsScreen_AppSettings         = key == "asettings";
    }

    public void SetTournamentModeFlags(bool isKnockout, bool isRoundRobin, bool isTeam, bool isFinished, bool bracketDrawn = false,
        bool koRandomDraw = false)
    {
        IsKnockoutMode = isKnockout;
        IsRoundRobinMode = isRoundRobin;
        IsTeamTournament = isTeam;
        TournamentIsFinished = isFinished;
        IsBracketDrawn = isKnockout && bracketDrawn;
        ShowStandings = !isKnockout || koRandomDraw;
    }

    public void SetActiveTournament(string name, int currentRound, int totalRounds, int playerCount)
    {
        ActiveTournamentName = name;
        ActiveTournamentRound = string.Format(LocalizationManager.T("Side_RoundPillFmt"), currentRound, totalRounds);
        ActiveTournamentPlayerCount = playerCount;
        ActiveTournamentPlayersLabel = string.Format(LocalizationManager.T("Side_PlayersAbbrFmt"), playerCount);
        HasActiveTournament = true;
        CurrentTitle = name;
        CurrentSubtitle = string.Format(LocalizationManager.T("Shell_Sub_RoundShortFmt"), currentRound, totalRounds);
    }

    public void ClearActiveTournament()
    {
        HasActiveTournament = false;
        ActiveTournamentName = "";
        ActiveTournamentRound = "";
        ActiveTournamentPlayerCount = 0;
        ActiveTournamentPlayersLabel = "";
        CurrentTitle = "Pribeno";
        CurrentSubtitle = "";
        // No active tournament - reset sidebar user card to the app-default identity
        SetUserCard(null, null);
    }

    /// <summary>
    /// Updates the sidebar user card. The arbiter name drives the Initials chip
    /// (e.g. "Max Mustermann" -> "MM", a single token gets its first letter).
    /// Organizer becomes the small secondary line.
    /// Falls back to the static "SF" / "Pribeno" defaults when the arbiter is
    /// null or empty, and to the tagline when the organizer is.
    /// </summary>
    public void SetUserCard(string? arbiter, string? organizer)
    {
        if (!string.IsNullOrWhiteSpace(arbiter))
        {
            UserCardInitials = BuildInitials(arbiter);
            UserCardName = arbiter.Trim();
        }
        else
        {
            UserCardInitials = "SF";
            UserCardName = "Pribeno";
        }
        UserCardSubtitle = !string.IsNullOrWhiteSpace(organizer) ? organizer.Trim() : LocalizationManager.T("Side_Tagline");
    }

    private static string BuildInitials(string name)
    {
        // Split on whitespace AND hyphen - "Max Mustermann" -> MM, "Max-Josef Mustermann" -> MM,
        // a single token -> its first letter.
        var parts = name.Trim().Split(new[] { ' ', '\t', '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "SF";
        if (parts.Length == 1) return parts[0].Substring(0, 1).ToUpperInvariant();
        return (parts[0].Substring(0, 1) + parts[parts.Length - 1].Substring(0, 1)).ToUpperInvariant();
    }
}
