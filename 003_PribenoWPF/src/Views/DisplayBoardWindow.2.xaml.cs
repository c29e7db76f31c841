/*
 * Shows either the current round's pairings or the standings of the first tournament in the
 * database as a paged board that can go fullscreen. Static Open keeps at most one window per mode
 * in a shared dictionary, and OpenGated puts a license check in front of it. Two dispatcher timers
 * drive each window: one reloads from the database every five seconds, and the other turns the
 * page every ten seconds when auto paging is on. Each reload refills a row list and calls
 * RenderPage, which slices the list by how many rows fit in the content area. Bounds are restored
 * when the window is built and saved on close, separately for each mode.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.Export.Localization;
using Pribeno.WPF.Localization;
using MahApps.Metro.Controls;

namespace Pribeno.WPF.Views;

/// <summary>What a display board shows.</summary>
public enum DisplayBoardMode { Pairings, Standings }

/// <summary>
/// Paarungs- bzw. Ranglistenanzeige im Vollbild für einen Beamer. Lädt die Daten
/// periodisch neu, blättert seitenweise (optional automatisch) und merkt sich
/// die Fensterposition je Anzeigemodus.
/// </summary>
public partial class DisplayBoardWindow : MetroWindow
{
	/// <summary>
	/// Height in device-independent units that RowsPerPage allots to each row; a 530-unit content
	/// area gives (int)(530 / 52) = 10 rows per page.
	/// </summary>
	private const double RowHeight = 52;
	private const int RefreshSeconds = 5;
	private const int AutoPageSeconds = 10;

	/// <summary>
	/// Shared by all instances and keyed by mode: Open reuses an entry, and OnClosed removes it so
	/// the mode can be opened again.
	/// </summary>
	private static readonly Dictionary<DisplayBoardMode, DisplayBoardWindow> _open = new();

	private readonly AppDbContext _db;
	private readonly DisplayBoardMode _mode;
	private readonly List<PairingRow> _pairingRows = new();
	private readonly List<StandingRow> _standingRows = new();
	/// <summary>
	/// Zero-based and kept across reloads; RenderPage clamps it when the row count shrinks.
	/// </summary>
	private int _pageIndex;
	/// <summary>
	/// Starts at 1, and RenderPage never sets it below 1, so the modulo in the paging code never
	/// divides by zero.
	/// </summary>
	private int _pageCount = 1;
	private readonly DispatcherTimer _refreshTimer;
	private readonly DispatcherTimer _autoPageTimer;
	private bool _fullscreen;
	/// <summary>
	/// The window state from before entering fullscreen, which leaving fullscreen returns to.
	/// </summary>
	private WindowState _restoreState;

	// ── Einstiegspunkte (Lizenz-gegated) ────────────────────────────

	/// <summary>Einstieg aus der UI: prüft die Lizenz und zeigt andernfalls
	/// einen Upgrade-Hinweis.</summary>
	public static void OpenGated(AppDbContext db, DisplayBoardMode mode)
	{
		// Without the feature, an upgrade prompt naming the Profi edition is shown and no window
		// opens.
		if (!LicenseService.Instance.IsFeatureEnabled(Feature.DisplayBoard))
		{
			LicenseUpgradePrompt.Show(
				LocalizationManager.T("Disp_Gate_Name"),
				LocalizationManager.T("Disp_Gate_Msg"),
				LicenseEdition.Profi);
			return;
		}
		Open(db, mode);
	}

	/// <summary>Öffnet das Board-Fenster des jeweiligen Modus oder holt ein bereits
	/// offenes in den Vordergrund – ohne Lizenzprüfung.</summary>
	public static void Open(AppDbContext db, DisplayBoardMode mode)
	{
		// A second request for a mode that is already open only brings that window forward; the db
		// passed in that call is ignored.
		if (_open.TryGetValue(mode, out var existing))
		{
			existing.Activate();
			return;
		}
		var window = new DisplayBoardWindow(db, mode);
		_open[mode] = window;
		window.Show();
	}

	public static void CloseAll()
	{
		// Iterates a copy because Close runs OnClosed, which removes the window from _open while
		// the loop is still running.
		foreach (var w in _open.Values.ToList()) w.Close();
		_open.Clear();
	}

	// ── Konstruktor / Lifecycle ────────────────────────────────────

	private DisplayBoardWindow(AppDbContext db, DisplayBoardMode mode)
	{
		InitializeComponent();
		_db = db;
		_mode = mode;

		Title = mode == DisplayBoardMode.Pairings
			? LocalizationManager.T("Disp_Title_Pairings")
			: LocalizationManager.T("Disp_Title_Standings");
		PairingsList.Visibility = mode == DisplayBoardMode.Pairings ? Visibility.Visible : Visibility.Collapsed;
		StandingsList.Visibility = mode == DisplayBoardMode.Standings ? Visibility.Visible : Visibility.Collapsed;

		// Runs before Show, so the restored position or the centered start applies from the first
		// display.
		RestoreBounds_();
		UpdateAutoPageButton();

		_refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(RefreshSeconds) };
		_refreshTimer.Tick += (_, _) => SafeReload();
		_refreshTimer.Start();

		_autoPageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(AutoPageSeconds) };
		_autoPageTimer.Tick += (_, _) =>
		{
			// The timer never stops while the window is open; it only turns the page when the
			// setting is on and there is more than one page, wrapping from the last page to the
			// first.
			if (App.Settings.DisplayAutoPage && _pageCount > 1)
			{
				_pageIndex = (_pageIndex + 1) % _pageCount;
				RenderPage();
			}
		};
		_autoPageTimer.Start();

		// The first reload waits for Loaded, after layout, so RowsPerPage divides a real content
		// height instead of 0.
		Loaded += (_, _) => SafeReload();
	}

	private void SafeReload()
	{
		// Any exception from loading, including First failing on an empty Tournaments table,
		// closes the window; OnClosed then stops both timers.
		try
		{
			Reload();
		}
		catch
		{
			// Daten nicht mehr lesbar – Board still schließen statt abzustürzen.
			Close();
		}
	}

	private void Reload()
	{
		var tournament = _db.Tournaments.First();
		TxtTournament.Text = tournament.Name;

		// Round 0 means no round has started: both lists are emptied, the empty hint is shown and
		// paging returns to the first page.
		if (tournament.CurrentRound == 0)
		{
			TxtContext.Text = _mode == DisplayBoardMode.Pairings
				? string.Format(LocalizationManager.T("Disp_Header_PairingsFmt"), 0, tournament.TotalRounds)
				: string.Format(LocalizationManager.T("Disp_Header_StandingsFmt"), 0);
			_pairingRows.Clear();
			_standingRows.Clear();
			TxtEmpty.Visibility = Visibility.Visible;
			_pageIndex = 0;
			RenderPage();
			return;
		}
		TxtEmpty.Visibility = Visibility.Collapsed;

		if (_mode == DisplayBoardMode.Pairings)
			LoadPairings(tournament);
		else
			LoadStandings(tournament);

		RenderPage();
	}

	private void LoadPairings(Tournament t)
	{
		_pairingRows.Clear();
		// A missing round record leaves the date null, and the header then has no date suffix.
		var roundDate = _db.Rounds.FirstOrDefault(r => r.TournamentId == t.Id && r.RoundNumber == t.CurrentRound)?.Date;
		string dateSuffix = roundDate.HasValue
			? " · " + roundDate.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
			: "";
		if (t.IsTeamTournament)
		{
			TxtContext.Text = string.Format(LocalizationManager.T("Disp_Header_MatchesFmt"), t.CurrentRound, t.TotalRounds) + dateSuffix;
			var teamNames = _db.Teams.Where(x => x.TournamentId == t.Id).ToDictionary(x => x.Id, x => x.Name);
			var matches = _db.TeamMatchRecords
				.Where(r => r.TournamentId == t.Id && r.RoundNumber == t.CurrentRound)
				.OrderBy(r => r.MatchNumber).ToList();
			foreach (var m in matches)
			{
				// An id that is not in the dictionary leaves the name null: an unknown home team
				// shows "?", and a missing away team shows the bye text.
				teamNames.TryGetValue(m.HomeTeamId, out var home);
				teamNames.TryGetValue(m.AwayTeamId, out var away);
				// "0.#" drops a zero fraction, so 2.5 stays 2.5 and 3.0 shows as 3.
				string result = m.IsComplete ? $"{m.HomeBoardPoints:0.#} : {m.AwayBoardPoints:0.#}" : "– : –";
				_pairingRows.Add(new PairingRow(
					m.MatchNumber.ToString(), home ?? "?", result, away ?? ExportStrings.T("Bye")));
			}
		}
		else
		{
			TxtContext.Text = string.Format(LocalizationManager.T("Disp_Header_PairingsFmt"), t.CurrentRound, t.TotalRounds) + dateSuffix;
			// The Includes load both tournament players and their Player records so FullName can
			// be read; a side with no tournament player is shown as a bye.
			var pairings = _db.Rounds
				.Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
				.Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
				.Where(r => r.TournamentId == t.Id && r.RoundNumber == t.CurrentRound)
				.SelectMany(r => r.Pairings)
				.OrderBy(p => p.BoardNumber).ToList();
			foreach (var p in pairings)
			{
				_pairingRows.Add(new PairingRow(
					p.BoardNumber.ToString(),
					p.WhitePlayer?.Player.FullName ?? ExportStrings.T("Bye"),
					ResultLabel(p.Result),
					p.BlackPlayer?.Player.FullName ?? ExportStrings.T("Bye")));
			}
		}
	}

	private void LoadStandings(Tournament t)
	{
		_standingRows.Clear();
		TxtContext.Text = string.Format(LocalizationManager.T("Disp_Header_StandingsFmt"), t.CurrentRound);
		if (t.IsTeamTournament)
		{
			// Ranks by match points, then board points, then the lower starting rank; every team
			// gets its own consecutive rank, even on a full tie.
			var teams = _db.Teams.Where(x => x.TournamentId == t.Id).ToList()
				.OrderByDescending(x => x.MatchPoints).ThenByDescending(x => x.BoardPoints)
				.ThenBy(x => x.StartingRank).ToList();
			int rank = 1;
			foreach (var team in teams)
				_standingRows.Add(new StandingRow(rank++.ToString(), team.Name, "",
					team.MatchPoints.ToString("0"), team.BoardPoints.ToString("0.0")));
		}
		else
		{
			// Withdrawn players are left out; ties on points fall to Buchholz cut 1, full
			// Buchholz, then Sonneborn-Berger, and places are numbered 1, 2, 3 with no shared
			// ranks.
			var players = _db.TournamentPlayers.Include(tp => tp.Player)
				.Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
				.OrderByDescending(tp => tp.Points).ThenByDescending(tp => tp.BuchholzCut1)
				.ThenByDescending(tp => tp.BuchholzFull).ThenByDescending(tp => tp.SonnebornBerger)
				.ToList();
			int rank = 1;
			foreach (var tp in players)
				_standingRows.Add(new StandingRow(rank++.ToString(), tp.Player.FullName,
					tp.Player.Club ?? "", tp.Points.ToString("0.0"), tp.BuchholzCut1.ToString("0.0")));
		}
	}

	// ── Ergebnis → Anzeigetext ────────────────────────────────────

	private static string ResultLabel(GameResult result) => result switch
	{
		GameResult.WhiteWins => "1 – 0",
		GameResult.BlackWins => "0 – 1",
		GameResult.Draw => "½ – ½",
		GameResult.WhiteWinsForfeit => "1F– 0",
		GameResult.BlackWinsForfeit => "0 –1F",
		GameResult.Bye => ExportStrings.T("Bye"),
		GameResult.HalfPointBye => ExportStrings.T("Result_HalfBye"),
		_ => "· · ·",
	};

	// ── Seitenlogik ──────────────────────────────────────────────────

	/// <summary>Je nach Inhaltsbereich-Höhe berechnete Zeilen pro Seite.
	/// Größenänderung triggert ein Re-Render.</summary>
	private int RowsPerPage => Math.Max(1, (int)(ContentHost.ActualHeight / RowHeight));

	private void RenderPage()
	{
		int total = _mode == DisplayBoardMode.Pairings ? _pairingRows.Count : _standingRows.Count;
		// With 23 rows at 10 per page, Ceiling(2.3) gives 3 pages; with zero rows the count is
		// still 1, so the page label and the modulo stay valid.
		_pageCount = Math.Max(1, (int)Math.Ceiling((double)total / RowsPerPage));
		// Pulls the index back inside the range after a reload or resize that reduced the page
		// count, for example from index 2 to 1 when only 2 pages remain.
		_pageIndex = Math.Clamp(_pageIndex, 0, _pageCount - 1);
		int skip = _pageIndex * RowsPerPage;

		if (_mode == DisplayBoardMode.Pairings)
			PairingsList.ItemsSource = _pairingRows.Skip(skip).Take(RowsPerPage).ToList();
		else
			StandingsList.ItemsSource = _standingRows.Skip(skip).Take(RowsPerPage).ToList();

		TxtPage.Text = string.Format(LocalizationManager.T("Disp_PageFmt"), _pageIndex + 1, _pageCount);
		// The paging buttons work only when there is more than one page to move between.
		BtnPagePrev.IsEnabled = BtnPageNext.IsEnabled = _pageCount > 1;
	}

	// ── Event-Handler ───────────────────────────────────────────────

	private void BtnPagePrev_Click(object sender, RoutedEventArgs e)
	{
		// Zyklisch: von der ersten Seite auf die letzte wickeln.
		_pageIndex = (_pageIndex - 1 + _pageCount) % _pageCount;
		RenderPage();
	}

	private void BtnPageNext_Click(object sender, RoutedEventArgs e)
	{
		// Wraps from the last page to the first, for example (2 + 1) % 3 = 0.
		_pageIndex = (_pageIndex + 1) % _pageCount;
		RenderPage();
	}

	private void BtnAutoPage_Click(object sender, RoutedEventArgs e)
	{
		// The toggle is saved at once, so the choice also applies to the other mode's window and
		// to the next session.
		App.Settings.DisplayAutoPage = !App.Settings.DisplayAutoPage;
		App.Settings.Save();
		UpdateAutoPageButton();
	}

	private void UpdateAutoPageButton()
	{
		BtnAutoPage.Content = App.Settings.DisplayAutoPage ? "⏸" : "▶▶";
	}

	/// <summary>
	/// A new window height changes RowsPerPage, so the same rows are sliced again without reloading
	/// them.
	/// </summary>
	private void Window_SizeChanged(object sender, SizeChangedEventArgs e) => RenderPage();

	private void ToggleFullscreen()
	{
		if (!_fullscreen)
		{
			_restoreState = WindowState;
			_fullscreen = true;
			IgnoreTaskbarOnMaximize = true;
			ShowTitleBar = false;
			// Going through Normal makes the switch to Maximized a real state change even if the
			// window was already maximized, so the taskbar and title bar settings take effect.
			WindowState = WindowState.Normal;
			WindowState = WindowState.Maximized;
		}
		else
		{
			_fullscreen = false;
			IgnoreTaskbarOnMaximize = false;
			ShowTitleBar = true;
			WindowState = _restoreState;
		}
		// Entering or leaving fullscreen changes the content height and therefore the rows per
		// page.
		RenderPage();
	}

	private void BtnFullscreen_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();

	private void Content_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ClickCount == 2) ToggleFullscreen();
	}

	private void Window_KeyDown(object sender, KeyEventArgs e)
	{
		switch (e.Key)
		{
			case Key.F11:
				ToggleFullscreen(); e.Handled = true;
				break;
			case Key.PageDown: case Key.Right:
				// Arrow and page keys reuse the button handlers, so they wrap around in the same
				// way.
				BtnPageNext_Click(this, null!); e.Handled = true;
				break;
			case Key.PageUp: case Key.Left:
				BtnPagePrev_Click(this, null!); e.Handled = true;
				break;
			case Key.Escape:
				// Escape only leaves fullscreen; outside fullscreen the key is left unhandled.
				if (_fullscreen) { ToggleFullscreen(); e.Handled = true; }
				break;
		}
	}

	// ── Fenster-Größe/-Position merken ─────────────────────────────

	private string BoundsSetting
	{
		// Each mode keeps its own stored bounds as "left,top,width,height".
		get => _mode == DisplayBoardMode.Pairings
			? App.Settings.DisplayPairingsBounds
			: App.Settings.DisplayStandingsBounds;
		set
		{
			if (_mode == DisplayBoardMode.Pairings) App.Settings.DisplayPairingsBounds = value;
			else App.Settings.DisplayStandingsBounds = value;
		}
	}

	private void RestoreBounds_()
	{
		// Gemerkte Position nur übernehmen, wenn sie lesbar ist und sichtbar im
		// virtuellen Bildschirmbereich liegt; sonst zentriert starten.
		var p = BoundsSetting.Split(',');
		// At least 40 units of the window must lie inside the virtual screen: on a single screen
		// 1920 wide starting at 0, a left of 1900 fails because 1900 is not below 1880, so the
		// window starts centered.
		if (p.Length != 4
			|| !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var left)
			|| !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var top)
			|| !double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
			|| !double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var height)
			|| !(left + width > SystemParameters.VirtualScreenLeft + 40)
			|| !(left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 40)
			|| !(top + height > SystemParameters.VirtualScreenTop + 40)
			|| !(top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 40))
		{
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
			return;
		}
		Left = left;
		Top = top;
		Width = width;
		Height = height;
	}

	protected override void OnClosed(EventArgs e)
	{
		_refreshTimer.Stop();
		_autoPageTimer.Stop();
		_open.Remove(_mode);
		// Only normal-state bounds are stored, so a maximized or fullscreen size never becomes the
		// restored size.
		if (!_fullscreen && WindowState == WindowState.Normal)
		{
			// InvariantCulture, damit die Werte auch bei Komma-Dezimaltrenner
			// wieder eingelesen werden können.
			BoundsSetting = string.Create(CultureInfo.InvariantCulture,
				$"{Left},{Top},{Width},{Height}");
			App.Settings.Save();
		}
		base.OnClosed(e);
	}

	// ── Zeilenmodelle ─────────────────────────────────────────────

	private sealed record PairingRow(string Board, string White, string Result, string Black);
	/// <summary>
	/// Info holds the club for players and stays empty for teams; Score and Tb are strings that are
	/// already formatted.
	/// </summary>
	private sealed record StandingRow(string Rank, string Name, string Info, string Score, string Tb);
}
