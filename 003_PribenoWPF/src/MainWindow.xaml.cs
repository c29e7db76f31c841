/*
 * Hosts the application shell. Every screen change goes through Navigate, which maps a screen key
 * to a freshly built page, sends tournament-only keys back to the list while no file is open, and
 * then refreshes the header from the file. The window owns one database context for the open file.
 * OpenFile and OpenNewFile create it, every page shares it, and CloseFile disposes it together
 * with the sync host controller. Changes reach disk through Save, which runs from the auto-save
 * timer, from the view model's save command and when the window closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;
using Pribeno.WPF.Services.Sync;
using Pribeno.WPF.ViewModels;
using Pribeno.WPF.Views;
using Pribeno.WPF.Views.Sync;

namespace Pribeno.WPF;

/// <summary>
/// The shell: the ShellViewModel's navigation and commands, the open tournament file and the page
/// shown for the active screen.
/// </summary>
public partial class MainWindow : MetroWindow
{
    /// <summary>
    /// Created with four callbacks: navigate, save, draw next round, and a home action that goes to
    /// the dashboard when a file is open and to the list otherwise.
    /// </summary>
    private readonly ShellViewModel _vm;
    private readonly DispatcherTimer _autoSave = new();
    /// <summary>
    /// Context of the open tournament file, or null when none is open. Pages get this same
    /// instance, so disposing it in CloseFile invalidates every page that holds it.
    /// </summary>
    private AppDbContext? _db;
    /// <summary>
    /// Last screen reached through Navigate other than the rules, app settings and player database
    /// screens. GoBackFeaturePage and RefreshLanguage return to it.
    /// </summary>
    private string _featurePage = "list";

    /// <summary>Host controller for syncing the open tournament with other devices.</summary>
    public SyncHostController? SyncController { get; private set; }

    public MainWindow()
    {
        InitializeComponent();
        _vm = new ShellViewModel(Navigate, Save, DrawNextRound, () => Navigate(_db is null ? "list" : "dashboard"));
        DataContext = _vm;
        _autoSave.Tick += (_, _) => Save();
        // Reads the interval and on/off switch from the settings. The timer does nothing until
        // then.
        RestartAutoSave();
        ApplyFontScale(App.Settings.FontSizePercent);
        Navigate("list");
    }

    /// <summary>
    /// Reads the first tournament in the file with its rounds on every call. It returns null both
    /// when no file is open and when the open file has no tournament yet.
    /// </summary>
    private Tournament? LoadTournament() => _db?.Tournaments.Include(t => t.Rounds).FirstOrDefault();

    private void Navigate(string key)
    {
        var t = LoadTournament();
        // Screens of a tournament need an open file; without one the list is shown.
        if (t is null && key is "dashboard" or "players" or "pairings" or "standings" or "export" or "tsettings")
            key = "list";
        // Each call builds a new page. The tournament screens can use `_db!` because the guard
        // above has already sent them to the list when no tournament loaded.
        object page = key switch
        {
            "dashboard" => new DashboardPage(_db!),
            "players" => new PlayersPage(_db!),
            "pairings" => t!.Mode == TournamentMode.Knockout ? new KnockoutPage(_db!) : new PairingsPage(_db!),
            "standings" => new StandingsPage(_db!),
            "export" => new ExportPage(_db!),
            "tsettings" => new TournamentSettingsPage(_db!),
            "playerdb" => new PlayerDatabasePage(_db!),
            "fiderules" => new FideRulesPage(),
            "asettings" => new AppSettingsPage(),
            _ => ListPage(),
        };
        // Help and settings screens are left out, so going back or switching language lands on the
        // tournament screen underneath them.
        if (key is not ("fiderules" or "asettings" or "playerdb")) _featurePage = key;
        _vm.SetActiveScreen(key);
        MainContent.Content = page;
        // Runs after the page is shown, so the header, side bar and draw button match the file on
        // every navigation.
        ShowTournament(t);
    }

    private TournamentListPage ListPage()
    {
        var list = new TournamentListPage();
        // OpenFile closes any file already open before the dashboard for the new one is built.
        list.OpenRequested += path => { OpenFile(path); Navigate("dashboard"); };
        list.NewRequested += NewTournament;
        list.JoinRequested += ShowJoinPage;
        return list;
    }

    /// <summary>
    /// Needs no open file. The join page and then the client page replace the content directly, and
    /// both Back and Left return to the list.
    /// </summary>
    private void ShowJoinPage()
    {
        var join = new SyncJoinPage();
        join.Back += () => Navigate("list");
        join.Joined += client =>
        {
            var page = new SyncClientPage(client);
            page.Left += () => Navigate("list");
            MainContent.Content = page;
        };
        MainContent.Content = join;
    }

    private void OpenFile(string path)
    {
        // Disposing first releases the previous context and stops the sync host before the next
        // file is opened.
        CloseFile();
        _db = DatabaseFactory.Open(path);
        App.Settings.AddRecentFile(path);
        App.Settings.Save();
        var t = LoadTournament();
        if (t is not null)
        {
            // A sync controller is made only when the file already contains a tournament. A blank
            // file from OpenNewFile gets one later, when OpenCreatedTournament reopens it.
            SyncController = new SyncHostController(_db, Dispatcher, t);
            // LAN announcement through DNS-SD runs on Windows only (dnsapi.dll).
            if (OperatingSystem.IsWindows())
                SyncController.AnnouncerFactory = () => new Pribeno.Sync.Discovery.Windows.WindowsDnsSdAnnouncer();
        }
    }

    private void CloseFile()
    {
        SyncController?.Dispose();
        SyncController = null;
        _db?.Dispose();
        _db = null;
    }

    /// <summary>
    /// Skips Navigate, so _featurePage keeps the screen shown before setup, and GoBackFeaturePage
    /// can return there.
    /// </summary>
    private void NewTournament()
    {
        OpenNewFile();
        _vm.SetActiveScreen("new");
        MainContent.Content = new TournamentSetupPage(_db!);
    }

    private void OpenNewFile()
    {
        Directory.CreateDirectory(DatabaseFactory.DefaultDirectory);
        // The file name uses the local time to the second, inside the default data directory.
        // CreateDirectory above does nothing when the directory already exists.
        var path = Path.Combine(DatabaseFactory.DefaultDirectory, $"Turnier_{DateTime.Now:yyyyMMdd_HHmmss}.sfdb");
        CloseFile();
        _db = DatabaseFactory.Open(path);
    }

    /// <summary>Called by the setup page once the new tournament is saved.</summary>
    public void OpenCreatedTournament()
    {
        // Reopens the same file by its path, so OpenFile runs its full steps: recent-file entry
        // and a sync controller for the tournament that now exists. When no file is open, Navigate
        // falls back to the list.
        var path = _db?.Database.GetDbConnection().DataSource;
        if (path is not null) OpenFile(path);
        Navigate("dashboard");
    }

    /// <summary>Leaves the setup page for the screen shown before it.</summary>
    public void GoBackFeaturePage() => Navigate(_featurePage);

    public void NavigateToDashboard() => Navigate("dashboard");
    public void NavigateToPlayers() => Navigate("players");
    public void NavigateToPairings() => Navigate("pairings");
    public void NavigateToStandings() => Navigate("standings");
    public void NavigateToTournamentSettings() => Navigate("tsettings");

    /// <summary>
    /// Bypasses Navigate, so _featurePage and the tournament header stay as they were, and the page
    /// opens at the given topic.
    /// </summary>
    public void NavigateToFideRules(string topic)
    {
        _vm.SetActiveScreen("fiderules");
        MainContent.Content = new FideRulesPage(topic);
    }

    /// <summary>Imports a TRF file as a new tournament in a new file and opens it.</summary>
    public void ImportFromTrf()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationManager.T("Main_TrfImport_Title"),
            Filter = LocalizationManager.T("Main_TrfImport_Filter")
        };
        // ShowDialog returns null or false on cancel, so both end the import without changes.
        if (dlg.ShowDialog(this) != true) return;
        Pribeno.Core.Services.TrfImportResult result;
        try
        {
            // Parsing runs before OpenNewFile, so a rejected import leaves the current file open.
            // Only the license exception is handled here, and it shows the upgrade prompt for the
            // Profi edition.
            result = Pribeno.Core.Services.TrfImportService.ParseFile(dlg.FileName);
        }
        catch (Pribeno.Core.Licensing.LicenseViolationException)
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("Main_TrfImport_GateName"),
                LocalizationManager.T("Main_TrfImport_GateMsg"), Pribeno.Core.Licensing.LicenseEdition.Profi);
            return;
        }
        OpenNewFile();
        TrfImportPersistence.Save(_db!, result);
        OpenCreatedTournament();
    }

    public void SetPageHeader(string title, string subtitle)
    {
        _vm.CurrentTitle = title;
        _vm.CurrentSubtitle = subtitle;
    }

    /// <summary>Re-reads the open tournament into the header, the side bar and the draw button.</summary>
    public void RefreshTournamentHeader() => ShowTournament(LoadTournament());

    private void ShowTournament(Tournament? t)
    {
        if (t is null)
        {
            _vm.ClearActiveTournament();
            _vm.CanDrawNextRound = false;
            return;
        }
        // The count is a separate query on all TournamentPlayers rows of this tournament. The
        // tournament query loads no players.
        int players = _db!.TournamentPlayers.Count(tp => tp.TournamentId == t.Id);
        _vm.SetActiveTournament(t.Name, t.CurrentRound, t.TotalRounds, players);
        _vm.SetTournamentModeFlags(t.Mode == TournamentMode.Knockout, t.Mode == TournamentMode.RoundRobin,
            t.IsTeamTournament, t.IsFinished, t.Rounds.Count > 0, t.KoRandomDraw);
        _vm.SetUserCard(t.Arbiter, t.Organizer);
        ShowDrawButtonState(t);
    }

    /// <summary>A next round can be drawn when the tournament runs and the current round is complete.</summary>
    public void RefreshDrawButtonState() => ShowDrawButtonState(LoadTournament());

    private void ShowDrawButtonState(Tournament? t)
    {
        var current = t?.Rounds.FirstOrDefault(r => r.RoundNumber == t.CurrentRound);
        // LoadTournament includes only the rounds, so the current round's pairings are loaded
        // explicitly before IsComplete is read.
        if (current is not null) _db!.Entry(current).Collection(r => r.Pairings).Load();
        // With no round for CurrentRound, for example before the first draw, drawing is allowed as
        // long as the tournament is not finished.
        _vm.CanDrawNextRound = t is not null && !t.IsFinished && (current is null || current.IsComplete);
    }

    /// <summary>Shows the round the pairings page displays in the subtitle.</summary>
    public void UpdateShellRoundDate(int tournamentId, int round)
    {
        var t = LoadTournament();
        // Calls for another tournament or for round 0 or below leave the subtitle unchanged.
        if (t is null || t.Id != tournamentId || round <= 0) return;
        var date = t.Rounds.FirstOrDefault(r => r.RoundNumber == round)?.Date;
        // Produces the localized round text with the round and total, followed by " · " and the
        // date in dd.MM.yyyy when that round has a date.
        _vm.CurrentSubtitle = string.Format(LocalizationManager.T("Shell_Sub_RoundShortFmt"), round, t.TotalRounds)
            + (date is null ? "" : $" · {date:dd.MM.yyyy}");
    }

    private void DrawNextRound()
    {
        if (LoadTournament() is null) return;
        // For a knockout tournament the pairings key builds a KnockoutPage, so this cast yields
        // null and no draw is triggered.
        Navigate("pairings");
        (MainContent.Content as PairingsPage)?.TriggerDrawRound();
    }

    /// <summary>
    /// Writes every pending change of all pages at once, since they share one context. It does
    /// nothing when no file is open.
    /// </summary>
    private void Save() => _db?.SaveChanges();

    public void RestartAutoSave()
    {
        _autoSave.Stop();
        // Values below one minute become one minute. The timer is stopped first and is restarted
        // only when auto-save is switched on.
        _autoSave.Interval = TimeSpan.FromMinutes(Math.Max(1, App.Settings.AutoSaveIntervalMinutes));
        if (App.Settings.AutoSave) _autoSave.Start();
    }

    public void NotifyLogoChanged() => (MainContent.Content as DashboardPage)?.RefreshLogo();

    /// <summary>Rebuilds the shown page so its texts follow the new language.</summary>
    public void RefreshLanguage() => Navigate(_featurePage);

    /// <summary>
    /// Scales from a 12-point base. For example, 125 percent gives 15.
    /// </summary>
    public void ApplyFontScale(int percent) => FontSize = 12.0 * percent / 100.0;

    /// <summary>
    /// Replaces the window-wide implicit DataGridRow style. "Kompakt" gives rows at least 20 high,
    /// and any other value gives 28.
    /// </summary>
    public void ApplyTableDensity(string density)
        => Resources[typeof(System.Windows.Controls.DataGridRow)] = new Style(typeof(System.Windows.Controls.DataGridRow))
        {
            Setters = { new Setter(MinHeightProperty, density == "Kompakt" ? 20.0 : 28.0) }
        };

    protected override void OnClosed(EventArgs e)
    {
        // Saving must come before CloseFile, which disposes the context, or unsaved edits would be
        // dropped.
        Save();
        CloseFile();
        base.OnClosed(e);
    }
}
