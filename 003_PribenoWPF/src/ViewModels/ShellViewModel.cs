using System;
using System.Windows.Input;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.ViewModels;

/// <summary>Zustand der Hauptansicht: aktiver Bildschirm, aktives Turnier, Benutzerkarte.</summary>
public class ShellViewModel : BaseVM
{
    private string _currentTitle = "Pribeno";
    private string _currentSubtitle = "";
    private string _userCardInitials = "SF";
    private string _userCardName = "Pribeno";
    private string _userCardSubtitle = LocalizationManager.T("Side_Tagline");
    private bool _hasActiveTournament;
    private string _activeTournamentName = "";
    private string _activeTournamentRound = "";
    private int _activeTournamentPlayerCount;
    private string _activeTournamentPlayersLabel = "";
    private bool _isScreen_TournamentList;
    private bool _isScreen_Dashboard;
    private bool _isScreen_Players;
    private bool _isScreen_Pairings;
    private bool _isScreen_Standings;
    private bool _isScreen_TournamentSettings;
    private bool _isScreen_AppSettings;
    private bool _isKnockoutMode;
    private bool _isRoundRobinMode;
    private bool _isTeamTournament;
    private bool _isBracketDrawn;
    private bool _showStandings = true;
    private bool _tournamentIsFinished;
    private bool _canDrawNextRound;
    private string _nextRoundButtonText = LocalizationManager.T("Shell_Btn_NewRound");

    public string CurrentTitle { get => _currentTitle; set => Set(ref _currentTitle, value, nameof(CurrentTitle)); }
    public string CurrentSubtitle { get => _currentSubtitle; set => Set(ref _currentSubtitle, value, nameof(CurrentSubtitle)); }
    public string UserCardInitials { get => _userCardInitials; set => Set(ref _userCardInitials, value, nameof(UserCardInitials)); }
    public string UserCardName { get => _userCardName; set => Set(ref _userCardName, value, nameof(UserCardName)); }
    public string UserCardSubtitle { get => _userCardSubtitle; set => Set(ref _userCardSubtitle, value, nameof(UserCardSubtitle)); }
    public bool HasActiveTournament { get => _hasActiveTournament; set => Set(ref _hasActiveTournament, value, nameof(HasActiveTournament)); }
    public string ActiveTournamentName { get => _activeTournamentName; set => Set(ref _activeTournamentName, value, nameof(ActiveTournamentName)); }
    public string ActiveTournamentRound { get => _activeTournamentRound; set => Set(ref _activeTournamentRound, value, nameof(ActiveTournamentRound)); }
    public int ActiveTournamentPlayerCount { get => _activeTournamentPlayerCount; set => Set(ref _activeTournamentPlayerCount, value, nameof(ActiveTournamentPlayerCount)); }
    public string ActiveTournamentPlayersLabel { get => _activeTournamentPlayersLabel; set => Set(ref _activeTournamentPlayersLabel, value, nameof(ActiveTournamentPlayersLabel)); }
    public bool IsScreen_TournamentList { get => _isScreen_TournamentList; set => Set(ref _isScreen_TournamentList, value, nameof(IsScreen_TournamentList)); }
    public bool IsScreen_Dashboard { get => _isScreen_Dashboard; set => Set(ref _isScreen_Dashboard, value, nameof(IsScreen_Dashboard)); }
    public bool IsScreen_Players { get => _isScreen_Players; set => Set(ref _isScreen_Players, value, nameof(IsScreen_Players)); }
    public bool IsScreen_Pairings { get => _isScreen_Pairings; set => Set(ref _isScreen_Pairings, value, nameof(IsScreen_Pairings)); }
    public bool IsScreen_Standings { get => _isScreen_Standings; set => Set(ref _isScreen_Standings, value, nameof(IsScreen_Standings)); }
    public bool IsScreen_TournamentSettings { get => _isScreen_TournamentSettings; set => Set(ref _isScreen_TournamentSettings, value, nameof(IsScreen_TournamentSettings)); }
    public bool IsScreen_AppSettings { get => _isScreen_AppSettings; set => Set(ref _isScreen_AppSettings, value, nameof(IsScreen_AppSettings)); }
    public bool IsKnockoutMode { get => _isKnockoutMode; set => Set(ref _isKnockoutMode, value, nameof(IsKnockoutMode)); }
    public bool IsRoundRobinMode { get => _isRoundRobinMode; set => Set(ref _isRoundRobinMode, value, nameof(IsRoundRobinMode)); }
    public bool IsTeamTournament { get => _isTeamTournament; set => Set(ref _isTeamTournament, value, nameof(IsTeamTournament)); }
    public bool IsBracketDrawn { get => _isBracketDrawn; set => Set(ref _isBracketDrawn, value, nameof(IsBracketDrawn)); }
    public bool ShowStandings { get => _showStandings; set => Set(ref _showStandings, value, nameof(ShowStandings)); }
    public bool TournamentIsFinished { get => _tournamentIsFinished; set => Set(ref _tournamentIsFinished, value, nameof(TournamentIsFinished)); }
    public bool CanDrawNextRound { get => _canDrawNextRound; set => Set(ref _canDrawNextRound, value, nameof(CanDrawNextRound)); }
    public string NextRoundButtonText { get => _nextRoundButtonText; set => Set(ref _nextRoundButtonText, value, nameof(NextRoundButtonText)); }

    public ICommand NavigateCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DrawNextRoundCommand { get; }
    public ICommand GoToOverviewCommand { get; }

    public ShellViewModel(Action<string> navigate, Action save, Action drawRound, Action goToOverview)
    {
        NavigateCommand = new RelayCommand(p => navigate(p?.ToString() ?? ""), null);
        SaveCommand = new RelayCommand(_ => save(), null);
        DrawNextRoundCommand = new RelayCommand(_ => drawRound(), null);
        GoToOverviewCommand = new RelayCommand(_ => goToOverview(), null);
    }

    public void SetActiveScreen(string key)
    {
        IsScreen_TournamentList = key == "list";
        IsScreen_Dashboard = key == "dashboard";
        IsScreen_Players = key == "players";
        IsScreen_Pairings = key == "pairings";
        IsScreen_Standings = key == "standings";
        IsScreen_TournamentSettings = key == "tsettings";
        IsScreen_AppSettings = key == "asettings";
    }

    public void SetTournamentModeFlags(bool isKnockout, bool isRoundRobin, bool isTeam, bool isFinished,
        bool bracketDrawn = false, bool koRandomDraw = false)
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
        SetUserCard(null, null);
    }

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
        UserCardSubtitle = !string.IsNullOrWhiteSpace(organizer)
            ? organizer.Trim()
            : LocalizationManager.T("Side_Tagline");
    }

    private static string BuildInitials(string name)
    {
        var parts = name.Trim().Split(new[] { ' ', '\t', '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "SF";
        if (parts.Length == 1) return parts[0].Substring(0, 1).ToUpperInvariant();
        return (parts[0].Substring(0, 1) + parts[parts.Length - 1].Substring(0, 1)).ToUpperInvariant();
    }
}
