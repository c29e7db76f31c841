/*
 * Renders the client view of a networked tournament round: it builds pairing or team-match cards
 * and a standings table in code inside PanelContent, and lets a client with the input role submit
 * game results. Three client events drive the display: replica changes rebuild everything, state
 * changes redraw only the header, and result acknowledgements clear the waiting marker and then
 * rebuild. Each submission gets a fresh event id that is mapped to a game key ("p" plus pairing
 * id, or "m" plus match id plus "b" plus board). A card whose key is still mapped shows a waiting
 * text instead of buttons until its acknowledgement arrives. Leaving disposes the client and
 * raises Left.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pribeno.Core.Models;
using Pribeno.Sync.Client;
using Pribeno.Sync.Protocol;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Views.Sync;

/// <summary>
/// Clientansicht einer Netzwerkrunde: Paarungen bzw. Mannschaftskämpfe sowie Rangliste.
/// Mit Eingaberolle sind pro Partie Ergebnisbuttons sichtbar; beim KO-Turnier entfällt die
/// Remis-Schaltfläche. Die Partie zeigt einen Wartezustand, bis der Host die Eingabe bestätigt.
/// </summary>
public partial class SyncClientPage : UserControl
{
    /// <summary>Wird nach „Netzwerkrunde verlassen" ausgelöst.</summary>
    public event Action? Left;

    /// <summary>
    /// Source of the replica, connection state, role and pending count that every render method
    /// reads.
    /// </summary>
    private readonly SyncClientService _client;
    /// <summary>
    /// Selects which tab RefreshAll builds; false means pairings, and it is switched only by the
    /// two tab buttons.
    /// </summary>
    private bool _showStandings;
    /// <summary>Noch nicht bestätigte Eingaben (ClientEventId) — zeigen den Wartezustand.</summary>
    private readonly HashSet<string> _pendingEvents = new();
    /// <summary>Partie-Schlüssel pro ClientEventId (Brett/Mannschaftsbegegnung) für den Wartezustand.</summary>
    private readonly Dictionary<string, string> _pendingTargets = new();

    /// <summary>
    /// Wires the client's events before the first draw, so the page reacts to updates from the
    /// start.
    /// </summary>
    public SyncClientPage(SyncClientService client)
    {
        InitializeComponent();
        _client = client;
        // Dispatcher.Invoke runs each handler synchronously on the UI thread, because the WPF
        // controls built here may only be touched there.
        _client.Replica.Changed += (_, _) => Dispatcher.Invoke(RefreshAll);
        _client.StateChanged += (_, _) => Dispatcher.Invoke(RefreshHeader);
        _client.ResultAcknowledged += (_, ack) => Dispatcher.Invoke(() => OnAck(ack));
        // Initial draw, so the page shows either the waiting text or the current data before any
        // event fires.
        RefreshAll();
    }

    private void RefreshHeader()
    {
        var replica = _client.Replica;
        // Before a tournament is known, the name field shows the waiting text and the round field
        // stays empty.
        TxtTournamentName.Text = replica.Tournament?.Name ?? LocalizationManager.T("Sync_Client_Waiting");
        // With CurrentRound 3 and TotalRounds 7, the localized format receives 3 and 7 in that
        // order.
        TxtRoundInfo.Text = replica.Tournament != null
            ? string.Format(LocalizationManager.T("Shell_Sub_RoundShortFmt"), replica.Tournament.CurrentRound, replica.Tournament.TotalRounds)
            : "";
        TxtRole.Text = LocalizationManager.T("Sync_Badge_Client") + " · " + (_client.Role == SyncRole.Input
            ? LocalizationManager.T("Sync_Role_Input")
            : LocalizationManager.T("Sync_Role_Display"));
        // Maps the connection to a status text and colour: Connected with 0 pending gives
        // "synced", and with 2 pending gives the buffered format with 2, both in the accent brush.
        // Connecting or Reconnecting shows the offline-buffered count or the reconnecting text in
        // the muted brush. Any other state shows disconnected in the danger brush.
        var (text, brush) = _client.State switch
        {
            SyncConnectionState.Connected => _client.PendingCount == 0
                ? (LocalizationManager.T("Sync_State_Synced"), (Brush)FindResource("SfAccentBrush"))
                : (string.Format(LocalizationManager.T("Sync_State_BufferedFmt"), _client.PendingCount), (Brush)FindResource("SfAccentBrush")),
            SyncConnectionState.Connecting or SyncConnectionState.Reconnecting => (_client.PendingCount > 0
                ? string.Format(LocalizationManager.T("Sync_State_OfflineBufferedFmt"), _client.PendingCount)
                : LocalizationManager.T("Sync_State_Reconnecting"), (Brush)FindResource("SfTextMutedBrush")),
            _ => (LocalizationManager.T("Sync_State_Disconnected"), (Brush)FindResource("SfDangerBrush")),
        };
        TxtStatus.Text = text;
        TxtStatus.Foreground = brush;
    }

    /// <summary>
    /// Removes the waiting marker for the acknowledged event whether it was accepted or not. A
    /// rejected entry therefore shows buttons again if the game is still ongoing.
    /// </summary>
    private void OnAck(ResultAckEventArgs ack)
    {
        _pendingEvents.Remove(ack.EventId);
        _pendingTargets.Remove(ack.EventId);
        if (!ack.Accepted)
        {
            // Known reason codes map to localized texts; an unknown code falls back to the host's
            // message, then to the code itself, then to "?".
            string message = ack.ReasonCode switch
            {
                "already_set" => LocalizationManager.T("Sync_Rej_AlreadySet"),
                "round_not_current" or "match_not_current" => LocalizationManager.T("Sync_Rej_NotCurrent"),
                "role_display" => LocalizationManager.T("Sync_Rej_RoleDisplay"),
                "ko_draw_host_only" => LocalizationManager.T("Sync_Rej_KoDraw"),
                "match_complete" => LocalizationManager.T("Sync_Rej_MatchComplete"),
                _ => ack.Message ?? ack.ReasonCode ?? "?",
            };
            Services.AppDialog.Warn(message, LocalizationManager.T("Sync_Rej_Title"));
        }
        // Rebuilds so the affected card drops its waiting text and shows either the confirmed
        // result or the buttons again.
        RefreshAll();
    }

    /// <summary>
    /// Every refresh discards all content and recreates it from the replica, so no state is kept in
    /// the controls between refreshes.
    /// </summary>
    private void RefreshAll()
    {
        RefreshHeader();
        PanelContent.Children.Clear();
        // The builders below read replica.Tournament without a null check, so they run only once a
        // snapshot exists.
        if (!_client.Replica.HasSnapshot)
        {
            PanelContent.Children.Add(MutedText(LocalizationManager.T("Sync_Client_Waiting")));
            return;
        }
        if (_showStandings) BuildStandings(); else BuildPairings();
        // The inactive tab is dimmed to 0.6 opacity so the current view is visible from the
        // buttons.
        BtnTabPairings.Opacity = _showStandings ? 0.6 : 1;
        BtnTabStandings.Opacity = _showStandings ? 1 : 0.6;
    }

    private void BtnTabPairings_Click(object sender, RoutedEventArgs e) { _showStandings = false; RefreshAll(); }
    private void BtnTabStandings_Click(object sender, RoutedEventArgs e) { _showStandings = true; RefreshAll(); }

    /// <summary>
    /// Async void is the form WPF event handlers need. The page disconnects only after the awaited
    /// disposal finishes.
    /// </summary>
    private async void BtnLeave_Click(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation only while entries are still pending. Cancelling leaves the page
        // and connection untouched.
        if (_client.PendingCount > 0 && !Services.AppDialog.Confirm(
                string.Format(LocalizationManager.T("Sync_Leave_PendingFmt"), _client.PendingCount), LocalizationManager.T("Sync_Btn_Leave")))
            return;
        await _client.DisposeAsync();
        // Raised after disposal, so subscribers already see a closed client when they switch
        // views.
        Left?.Invoke();
    }

    private void BuildPairings()
    {
        var replica = _client.Replica;
        // Display-role clients get the same cards, but with results as text and never as buttons.
        bool canInput = _client.Role == SyncRole.Input;
        if (replica.Tournament.IsTeamTournament)
        {
            // Only team matches of the current round are shown, in match-number order.
            var teamMatches = replica.TeamMatches
                .Where(m => m.RoundNumber == replica.Tournament.CurrentRound)
                .OrderBy(m => m.MatchNumber).ToList();
            if (teamMatches.Count == 0)
            {
                PanelContent.Children.Add(MutedText(LocalizationManager.T("Sync_Client_NoRound")));
                return;
            }
            foreach (var match in teamMatches)
                PanelContent.Children.Add(BuildTeamMatchCard(match, canInput));
            return;
        }

        // A missing round and a round without pairings both produce the same "no round" text.
        var round = replica.CurrentRound;
        if (round == null || round.Pairings.Count == 0)
        {
            PanelContent.Children.Add(MutedText(LocalizationManager.T("Sync_Client_NoRound")));
            return;
        }
        // The tournament mode is compared as a plain string; only "knockout" suppresses the draw
        // button.
        bool isKo = replica.Tournament.Mode == "knockout";
        foreach (var pairing in round.Pairings.OrderBy(p => p.Board))
            PanelContent.Children.Add(BuildPairingCard(pairing, canInput, isKo));
        // The hint explains the missing draw button and is only useful to clients that would
        // otherwise see it.
        if (isKo && canInput)
            PanelContent.Children.Add(MutedText(LocalizationManager.T("Sync_Client_KoDrawHint")));
    }

    /// <summary>Eine Paarung als Karte: Brett, Spieler und Ergebnis bzw. Ergebnisbuttons.</summary>
    private Border BuildPairingCard(PairingDto pairing, bool canInput, bool isKo)
    {
        // Five columns: fixed board label, white name, result, black name and an optional
        // tie-break count. The two star columns share the width equally, so the result stays
        // centred.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Cell(new TextBlock
        {
            Text = string.Format(LocalizationManager.T("Pair_BoardLabelFmt"), pairing.Board), FontSize = 11,
            Foreground = Muted(), VerticalAlignment = VerticalAlignment.Center
        }, 0));
        // A pairing missing either player is a bye and never gets result buttons.
        bool hasBye = pairing.WhiteTpId == null || pairing.BlackTpId == null;
        grid.Children.Add(Cell(PlayerBlock(pairing.WhiteTpId, TextAlignment.Left), 1));

        // Must match the key used in SubmitPairing; pairing id 17 gives "p17".
        string key = $"p{pairing.Id}";
        // ContainsValue scans all pending entries, which is fine for the few submissions open at a
        // time.
        bool pending = _pendingTargets.ContainsValue(key);
        GameResultCodec.TryParse(pairing.Result, out var current);
        FrameworkElement resultElement;
        // The waiting state takes priority over both the buttons and an already known result.
        if (pending)
        {
            resultElement = new TextBlock
            {
                Text = LocalizationManager.T("Sync_Client_Pending"), FontSize = 11, FontStyle = FontStyles.Italic,
                Foreground = Muted(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0)
            };
        }
        else if (!hasBye && current == GameResult.Ongoing && canInput)
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(ResultButton("1 : 0", () => SubmitPairing(pairing, "white_wins", key)));
            // Knockout games offer only decisive results, which matches the host's
            // "ko_draw_host_only" rejection.
            if (!isKo)
                buttons.Children.Add(ResultButton("½ : ½", () => SubmitPairing(pairing, "draw", key)));
            buttons.Children.Add(ResultButton("0 : 1", () => SubmitPairing(pairing, "black_wins", key)));
            resultElement = buttons;
        }
        else
        {
            resultElement = new TextBlock
            {
                Text = current.ToDisplayString(), FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("SfAccentBrush"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0)
            };
        }
        grid.Children.Add(Cell(resultElement, 2));
        grid.Children.Add(Cell(PlayerBlock(pairing.BlackTpId, TextAlignment.Right), 3));
        // Column 4 is filled only when the pairing has tie-break games; otherwise the auto column
        // collapses to zero width.
        if (pairing.TieBreakCount > 0)
            grid.Children.Add(Cell(new TextBlock
            {
                Text = $"TB {pairing.TieBreakCount}", FontSize = 10, Foreground = Muted(),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0)
            }, 4));
        return Card(grid);
    }

    /// <summary>Alle Bretter einer Mannschaftsbegegnung mit Ergebnis bzw. Ergebnisbuttons.</summary>
    private Border BuildTeamMatchCard(TeamMatchDto match, bool canInput)
    {
        var replica = _client.Replica;
        // Unknown team ids display as "#id" instead of failing.
        string TeamName(int id) => replica.Teams.FirstOrDefault(x => x.Id == id)?.Name ?? $"#{id}";
        var stack = new StackPanel();
        // Points use the "0.#" format, so 2.5 shows as "2.5" and 3 as "3". A MatchType above 0
        // appends the tie-break title.
        var header = new TextBlock
        {
            FontSize = 13, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("SfTextBrush"),
            Margin = new Thickness(0, 0, 0, 6),
            Text = $"{TeamName(match.HomeTeamId)}  {match.HomeBoardPoints:0.#} : {match.AwayBoardPoints:0.#}  {TeamName(match.AwayTeamId)}" +
                   (match.MatchType > 0 ? "  ·  " + LocalizationManager.T("Team_Title_TieBreak") : "")
        };
        stack.Children.Add(header);
        foreach (var board in match.Boards.OrderBy(b => b.Board))
        {
            var line = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.Children.Add(Cell(new TextBlock
            {
                Text = board.Board.ToString(), FontSize = 11, Foreground = Muted(), VerticalAlignment = VerticalAlignment.Center
            }, 0));
            line.Children.Add(Cell(NameBlock(board.WhiteName, TextAlignment.Left), 1));
            // Identifies a board within a team match; match 4, board 2 gives "m4b2". It must match
            // the key passed to SubmitBoard.
            string key = $"m{match.Id}b{board.Board}";
            bool pending = _pendingTargets.ContainsValue(key);
            GameResultCodec.TryParse(board.Result, out var current);
            FrameworkElement resultElement;
            if (pending)
            {
                resultElement = new TextBlock
                {
                    Text = LocalizationManager.T("Sync_Client_Pending"), FontSize = 11, FontStyle = FontStyles.Italic,
                    Foreground = Muted(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0)
                };
            }
            else if (current == GameResult.Ongoing && !match.IsComplete && canInput)
            {
                var buttons = new StackPanel { Orientation = Orientation.Horizontal };
                buttons.Children.Add(ResultButton("1 : 0", () => SubmitBoard(match, board, "white_wins", key)));
                buttons.Children.Add(ResultButton("½ : ½", () => SubmitBoard(match, board, "draw", key)));
                buttons.Children.Add(ResultButton("0 : 1", () => SubmitBoard(match, board, "black_wins", key)));
                resultElement = buttons;
            }
            else
            {
                resultElement = new TextBlock
                {
                    Text = current.ToDisplayString(), FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("SfAccentBrush"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0)
                };
            }
            line.Children.Add(Cell(resultElement, 2));
            line.Children.Add(Cell(NameBlock(board.BlackName, TextAlignment.Right), 3));
            stack.Children.Add(line);
        }
        return Card(stack);
    }

    private void SubmitPairing(PairingDto pairing, string result, string key)
    {
        // Each click creates a new event id, so two clicks on the same game give two pending
        // entries with the same key.
        string eventId = SyncClientService.NewEventId();
        _pendingEvents.Add(eventId);
        // Recording the key before sending means the waiting text appears on the immediate refresh
        // below.
        _pendingTargets[eventId] = key;
        // A pairing submission carries the pairing id and leaves the match id and board number
        // null.
        _client.SubmitResult(new ResultSubmitPayload(eventId, "pairing", pairing.Id, null, null, result));
        RefreshAll();
    }

    private void SubmitBoard(TeamMatchDto match, TeamBoardDto board, string result, string key)
    {
        string eventId = SyncClientService.NewEventId();
        _pendingEvents.Add(eventId);
        _pendingTargets[eventId] = key;
        // A board submission carries the match id and board number instead of a pairing id.
        _client.SubmitResult(new ResultSubmitPayload(eventId, "team_board", null, match.Id, board.Board, result));
        RefreshAll();
    }

    private void BuildStandings()
    {
        var replica = _client.Replica;
        if (replica.Tournament.IsTeamTournament)
        {
            // Team ranks are computed here by sorting on match, board and Berliner points, in that
            // order. The rank is position plus one, so tied teams still get distinct numbers.
            var grid = StandingsGrid(
                ["#", LocalizationManager.T("St_Cross_Name"), "MP", "BP", "BW"],
                replica.Teams
                    .OrderByDescending(x => x.MatchPoints).ThenByDescending(x => x.BoardPoints).ThenByDescending(x => x.BerlinerPoints)
                    .Select((team, i) => new[]
                    {
                        (i + 1).ToString(), team.Name, team.MatchPoints.ToString("0.#"),
                        team.BoardPoints.ToString("0.#"), team.BerlinerPoints.ToString("0.#")
                    }));
            PanelContent.Children.Add(Card(grid));
            return;
        }
        // Individual standings keep the order and rank supplied in the replica. One header per
        // tie-break label is appended after the points.
        var headers = new List<string> { "#", LocalizationManager.T("St_Cross_Name"), LocalizationManager.T("St_Cross_Points") };
        headers.AddRange(replica.Tournament.TiebreakLabels);
        var rows = replica.Standings.Select(s =>
        {
            var pl = replica.PlayerByTpId(s.TpId);
            // Players missing from the replica show as "#" plus their tournament player id.
            var values = new List<string> { s.Rank.ToString(), pl != null ? (pl.FirstName + " " + pl.LastName).Trim() : $"#{s.TpId}", s.Points.ToString("0.0") };
            // Tie-break values use up to two decimals, so 12.5 shows as "12.5" and 3 as "3".
            values.AddRange(s.Tiebreaks.Select(v => v.ToString("0.##")));
            return values.ToArray();
        });
        PanelContent.Children.Add(Card(StandingsGrid(headers.ToArray(), rows)));
    }

    /// <summary>
    /// Row 0 holds the headers. Column 1, the name, takes the spare width and is left-aligned,
    /// while all other columns size to content and are right-aligned.
    /// </summary>
    private Grid StandingsGrid(string[] headers, IEnumerable<string[]> rows)
    {
        var grid = new Grid();
        for (int c = 0; c < headers.Length; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = c == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        for (int c = 0; c < headers.Length; c++)
        {
            var tb = new TextBlock
            {
                Text = headers[c], FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Muted(),
                Margin = new Thickness(6, 0, 6, 6), TextAlignment = c == 1 ? TextAlignment.Left : TextAlignment.Right
            };
            Grid.SetRow(tb, 0); Grid.SetColumn(tb, c);
            grid.Children.Add(tb);
        }
        int r = 1;
        foreach (var row in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition());
            // Cells beyond the header count are dropped, and short rows leave their trailing
            // columns empty.
            for (int c = 0; c < row.Length && c < headers.Length; c++)
            {
                var tb = new TextBlock
                {
                    Text = row[c], FontSize = 12, FontWeight = c == 1 ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = (Brush)FindResource("SfTextBrush"), Margin = new Thickness(6, 2, 6, 2),
                    TextAlignment = c == 1 ? TextAlignment.Left : TextAlignment.Right
                };
                Grid.SetRow(tb, r); Grid.SetColumn(tb, c);
                grid.Children.Add(tb);
            }
            r++;
        }
        return grid;
    }

    /// <summary>
    /// Looks up the theme resource on each call, so the brush matches the resources in scope at
    /// build time.
    /// </summary>
    private Brush Muted() => (Brush)FindResource("SfTextMutedBrush");

    private Border Card(UIElement content) => new()
    {
        Background = (Brush)FindResource("SfSurfaceBrush"),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(16, 12, 16, 12),
        Margin = new Thickness(0, 0, 0, 10),
        Child = content
    };

    /// <summary>
    /// Sets the attached column and returns the same element so it can be added inline.
    /// </summary>
    private static FrameworkElement Cell(FrameworkElement element, int column)
    {
        Grid.SetColumn(element, column);
        return element;
    }

    /// <summary>
    /// A null id or a player missing from the replica both display as the bye text.
    /// </summary>
    private TextBlock PlayerBlock(int? tpId, TextAlignment alignment)
    {
        var player = tpId != null ? _client.Replica.PlayerByTpId(tpId.Value) : null;
        string name = player != null ? (player.FirstName + " " + player.LastName).Trim() : LocalizationManager.T("Common_Bye");
        return NameBlock(name, alignment);
    }

    /// <summary>Namensblock; ein leerer Name erscheint als spielfrei.</summary>
    private TextBlock NameBlock(string name, TextAlignment alignment) => new()
    {
        Text = string.IsNullOrWhiteSpace(name) ? LocalizationManager.T("Common_Bye") : name,
        FontSize = 13, Foreground = (Brush)FindResource("SfTextBrush"),
        TextAlignment = alignment, VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    private Button ResultButton(string label, Action submit)
    {
        var btn = new Button { Content = label, Style = (Style)FindResource("SfButton"), Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(10, 4, 10, 4) };
        // The click runs the captured submit action, which already knows its game, result and key.
        btn.Click += (_, _) => submit();
        return btn;
    }

    /// <summary>
    /// Centred, wrapping placeholder used for the waiting, no-round and knockout-hint messages.
    /// </summary>
    private TextBlock MutedText(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = Muted(),
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8),
        HorizontalAlignment = HorizontalAlignment.Center
    };
}
