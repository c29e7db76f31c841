/*
 * Shows rating-service search results either as a flat player grid or as collapsible club
 * sections, and copies chosen players into the shared player database behind the injected context.
 * Every displayed row is kept in _allRows, and the rows' selection flags drive the enabled state
 * and caption of the add-selected button. A club section loads its members only the first time it
 * is expanded. Its per-club state sits in the Expander's Tag so the shared handlers can reach it.
 * Each add action runs IsDuplicate, then SaveToDb per row, then one SaveChanges. Deleting a club
 * removes every stored player whose club name matches.
 */
using MahApps.Metro.Controls;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using Pribeno.WPF.Services;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace Pribeno.WPF.Views
{
    public partial class DsbSearchResultWindow : MetroWindow
    {
        private readonly AppDbContext _globalDb;
        private readonly DwzService _dwzService;
        /// <summary>
        /// Holds every row currently displayed in either mode. Club members are appended as each
        /// club loads, so selection and select-all span all loaded clubs.
        /// </summary>
        private readonly List<PlayerDbRow> _allRows = [];

        public DsbSearchResultWindow(AppDbContext globalDb, DwzService dwzService)
        {
            InitializeComponent();
            _globalDb   = globalDb;
            _dwzService = dwzService;
        }

        // ── Spieler-Ergebnisse ────────────────────────────────────────────────

        public void ShowPlayerResults(List<Player> players, string query)
        {
            TxtResultTitle.Text    = $"Spieler-Suche: \"{query}\"";
            TxtResultSubtitle.Text = players.Count == 0
                ? "Keine Treffer."
                : $"{players.Count} Treffer – Doppelklick oder Checkbox zum Hinzufügen";

            PlayerResultGrid.Visibility    = Visibility.Visible;
            ClubScrollViewer.Visibility    = Visibility.Collapsed;

            _allRows.Clear();
            foreach (var p in players)
            {
                var row = new PlayerDbRow(p);
                // Any property change on a row, such as toggling its checkbox, recounts the
                // selection; the handler does not filter by property name.
                row.PropertyChanged += (_, _) => UpdateAddButton();
                _allRows.Add(row);
            }
            // The grid gets a new collection copied from _allRows, so later additions to _allRows
            // do not appear in this grid.
            PlayerResultGrid.ItemsSource = new ObservableCollection<PlayerDbRow>(_allRows);
            UpdateAddButton();
        }

        // ── Vereins-Ergebnisse ────────────────────────────────────────────────

        public void ShowClubResults(List<ClubResult> clubs, string query)
        {
            TxtResultTitle.Text    = $"Vereins-Suche: \"{query}\"";
            TxtResultSubtitle.Text = clubs.Count == 0
                ? "Kein Verein gefunden."
                : $"{clubs.Count} Verein(e) – Pfeil anklicken zum Aufklappen der Mitgliederliste";

            PlayerResultGrid.Visibility = Visibility.Collapsed;
            ClubScrollViewer.Visibility = Visibility.Visible;

            ClubPanel.Children.Clear();
            // Clearing drops rows from an earlier player search, so they can no longer be added
            // through the add-selected button while clubs are shown.
            _allRows.Clear();

            foreach (var club in clubs)
                ClubPanel.Children.Add(BuildClubExpander(club));

            UpdateAddButton();
        }

        // ── Expander für einen Verein ─────────────────────────────────────────

        private sealed class ClubExpanderState
        {
            /// <summary>
            /// Per-club bundle shared by the expand and add-all handlers. Both read it from their
            /// control's Tag.
            /// </summary>
            public required ClubResult         Club          { get; init; }
            public required Border             ContentBorder { get; init; }
            public required Button             AddAllButton  { get; init; }
            public required TextBlock          CountBlock    { get; init; }
            /// <summary>
            /// Set before the fetch starts, so later expansions never fetch again, even after a
            /// failure.
            /// </summary>
            public bool                        IsLoaded      { get; set;  }
            /// <summary>
            /// Empty until members load; the add-all handler returns early while it is empty.
            /// </summary>
            public List<PlayerDbRow>           MemberRows    { get; set;  } = [];
        }

        /// <summary>
        /// Builds the club header and the content area. The header holds the club name, a hidden
        /// member count, a disabled add-all button and a delete button. The content is a
        /// placeholder that ClubExpander_Expanded replaces with the member list.
        /// </summary>
        private Expander BuildClubExpander(ClubResult club)
        {
            // Theme colors
            var textBrush      = Brush("AppText");
            var mutedBrush     = Brush("AppTextMuted");

            // Header row: Vereinsname + Anzahl (wird async gefüllt) + Hinzufügen + Löschen
            var headerPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };

            var nameBlock = new TextBlock
            {
                Text       = club.Name,
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = textBrush
            };

            var countBlock = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground        = mutedBrush,
                FontSize          = 11,
                Visibility        = Visibility.Collapsed
            };

            // Stays disabled until loading finds at least one member.
            var addAllBtn = new Button
            {
                Content   = "+ Alle hinzufügen",
                Style     = TryFindResource("AppBtnAccent") as Style,
                Margin    = new Thickness(12, 0, 0, 0),
                IsEnabled = false
            };
            addAllBtn.Click += AddAllClubMembers_Click;

            // Its Tag carries the ClubResult itself, which the delete handler reads back.
            var deleteBtn = new Button
            {
                Content    = "🗑 Aus DB löschen",
                Style      = TryFindResource("AppBtn") as Style,
                Margin     = new Thickness(6, 0, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                Tag        = club
            };
            deleteBtn.Click += DeleteClubFromDb_Click;

            headerPanel.Children.Add(nameBlock);
            headerPanel.Children.Add(countBlock);
            headerPanel.Children.Add(addAllBtn);
            headerPanel.Children.Add(deleteBtn);

            // Platzhalter-Inhalt: wird beim Aufklappen durch die Mitgliederliste ersetzt
            var placeholder = new TextBlock
            {
                Text       = "Anklicken zum Laden der Mitgliederliste …",
                Foreground = mutedBrush,
                Margin     = new Thickness(4, 6, 4, 6),
                FontSize   = 11
            };
            var contentBorder = new Border
            {
                Child        = placeholder,
                Padding      = new Thickness(4),
                Background   = Brush("AppSurface2"),
                CornerRadius = new System.Windows.CornerRadius(4)
            };

            // Gemeinsamen Zustand festhalten (closure-safe via Tag)
            var state = new ClubExpanderState
            {
                Club           = club,
                ContentBorder  = contentBorder,
                AddAllButton   = addAllBtn,
                CountBlock     = countBlock
            };
            addAllBtn.Tag = state;   // AddAll-Handler liest Tag → state

            // The Tag points to the same state object as the add-all button, so rows loaded on
            // expansion are exactly what add-all saves.
            var expander = new Expander
            {
                Header  = headerPanel,
                Content = contentBorder,
                Margin  = new Thickness(0, 0, 0, 6),
                Tag     = state,
                Foreground = textBrush
            };

            expander.Expanded += ClubExpander_Expanded;

            return expander;
        }

        /// <summary>
        /// Runs on every expansion but does work only on the first: it fetches members, builds
        /// rows, and swaps the placeholder for a column header plus list, or for an error text.
        /// </summary>
        private async void ClubExpander_Expanded(object sender, RoutedEventArgs e)
        {
            if (sender is not Expander exp) return;
            if (exp.Tag is not ClubExpanderState state) return;
            if (state.IsLoaded) return;

            // Marked loaded before the await, so collapsing and re-expanding during the fetch or
            // after an error starts no second request. An error text stays until a new club search
            // rebuilds the panel.
            state.IsLoaded = true;
            state.CountBlock.Visibility = Visibility.Visible;
            state.CountBlock.Text       = "  (lädt …)";

            try
            {
                var members = await _dwzService.GetClubMembersAsync(state.Club.Zps, state.Club.Name);

                // Rows erstellen und in state.MemberRows speichern (für AddAll)
                var memberRows = new List<PlayerDbRow>();
                foreach (var m in members)
                {
                    var row = new PlayerDbRow(m);
                    row.PropertyChanged += (_, _) => UpdateAddButton();
                    memberRows.Add(row);
                    // Also appended to _allRows, so checkboxes in this club count toward the
                    // add-selected button and select-all.
                    _allRows.Add(row);
                }
                state.MemberRows = memberRows;

                state.CountBlock.Text                = $"  ({members.Count} Mitglieder)";
                // With zero members the add-all button stays disabled and the list is empty.
                state.AddAllButton.IsEnabled         = members.Count > 0;

                // Spalten-Header + Liste
                var colHeader = BuildMemberColumnHeaders();
                var innerGrid = new ListBox
                {
                    ItemTemplate     = (DataTemplate)FindResource("ClubMemberTemplate"),
                    ItemsSource      = new ObservableCollection<PlayerDbRow>(memberRows),
                    BorderThickness  = new Thickness(0),
                    MaxHeight        = 320,
                    Background       = Brush("AppSurface"),
                    Foreground       = Brush("AppText")
                };

                var stack = new StackPanel();
                stack.Children.Add(colHeader);
                stack.Children.Add(innerGrid);
                state.ContentBorder.Child = stack;
                UpdateAddButton();
            }
            catch (Exception ex)
            {
                state.ContentBorder.Child = new TextBlock
                {
                    Text       = "Fehler: " + ex.Message,
                    Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                    Margin     = new Thickness(4)
                };
                state.CountBlock.Text = "  (Fehler)";
            }
        }

        /// <summary>
        /// Builds six fixed-width columns plus a star column that takes the remaining width. The
        /// seven titles map one to one onto these columns; the first title is blank.
        /// </summary>
        private Grid BuildMemberColumnHeaders()
        {
            var header = new Grid { Margin = new Thickness(4, 4, 4, 2) };
            int[] widths = { 34, 48, 160, 130, 55, 55 };
            foreach (int w in widths)
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            string[] titles = { "", "Titel", "Nachname", "Vorname", "DWZ", "ELO", "Verein" };
            var hfg = Brush("AppTextMuted");
            for (int i = 0; i < titles.Length; i++)
            {
                var tb = new TextBlock { Text = titles[i], FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = hfg };
                Grid.SetColumn(tb, i);
                header.Children.Add(tb);
            }
            return header;
        }

        // ── Aktionen ──────────────────────────────────────────────────────────

        private void AddAllClubMembers_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not ClubExpanderState state) return;
            if (state.MemberRows.Count == 0) return;

            // Rows are only staged inside the loop, and SaveChanges runs once afterwards, and only
            // if at least one row was staged.
            int added = 0, skipped = 0;
            foreach (var row in state.MemberRows)
            {
                if (IsDuplicate(row)) { skipped++; continue; }
                SaveToDb(row);
                added++;
            }
            if (added > 0) _globalDb.SaveChanges();
            TxtStatus.Text = skipped > 0
                ? $"\"{state.Club.Name}\": {added} hinzugefügt, {skipped} bereits vorhanden."
                : $"\"{state.Club.Name}\": {added} Spieler zur Datenbank hinzugefügt.";
        }

        private void DeleteClubFromDb_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not ClubResult club) return;

            // Matches the exact club name string; players stored under a differently spelled club
            // name are not counted or deleted.
            var inDb = _globalDb.Players.Where(p => p.Club == club.Name).ToList();
            if (inDb.Count == 0)
            {
                AppDialog.Info($"Kein Spieler von \"{club.Name}\" in der Datenbank.", "Nichts zu entfernen");
                return;
            }

            bool confirmed = AppDialog.Confirm(
                $"{inDb.Count} Spieler von \"{club.Name}\" dauerhaft aus der " +
                $"globalen Datenbank löschen?\n\nDieser Vorgang kann nicht rückgängig gemacht werden.",
                "Verein aus Datenbank löschen");

            if (!confirmed) return;

            // Runs only after confirmation and commits immediately; rows shown in this window are
            // not touched.
            _globalDb.Players.RemoveRange(inDb);
            _globalDb.SaveChanges();
            TxtStatus.Text = $"{inDb.Count} Spieler von \"{club.Name}\" gelöscht.";
        }

        private void BtnAddSelected_Click(object sender, RoutedEventArgs e)
        {
            // Collects checked rows across the current results, whether from the player grid or
            // from loaded clubs.
            var selected = _allRows.Where(r => r.IsSelected).ToList();
            if (selected.Count == 0) return;

            int added = 0, skipped = 0;
            foreach (var row in selected)
            {
                if (IsDuplicate(row)) { skipped++; continue; }
                SaveToDb(row);
                added++;
            }
            if (added > 0) _globalDb.SaveChanges();
            // Clearing the flags fires each row's PropertyChanged, so the button is recounted per
            // row; the explicit call below covers the case of no rows.
            foreach (var row in selected) row.IsSelected = false;

            TxtStatus.Text = skipped > 0
                ? $"{added} zur Datenbank hinzugefügt, {skipped} bereits vorhanden."
                : $"{added} Spieler zur Datenbank hinzugefügt.";
            UpdateAddButton();
        }

        private void PlayerResultGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Adds only the grid's current item, regardless of its checkbox, and commits at once.
            if (PlayerResultGrid.SelectedItem is not PlayerDbRow row) return;
            if (IsDuplicate(row))
            {
                AppDialog.Info($"\"{row.FullName}\" ist bereits in der Datenbank.", "Bereits vorhanden");
                return;
            }
            SaveToDb(row);
            _globalDb.SaveChanges();
            TxtStatus.Text = row.FullName + " zur Datenbank hinzugefügt.";
        }

        private void ChkSelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox chk) return;
            bool check = chk.IsChecked == true;
            // Affects only rows already in _allRows; clubs not yet expanded get no rows and stay
            // unchecked.
            foreach (var row in _allRows) row.IsSelected = check;
            UpdateAddButton();
        }

        private void ProfileLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link through the shell's default handler. Marking the event handled stops
            // the hyperlink from navigating on its own.
            if (e.Uri != null)
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // ── Hilfsmethoden ─────────────────────────────────────────────────────

        private void UpdateAddButton()
        {
            int count = _allRows.Count(r => r.IsSelected);
            BtnAddSelected.IsEnabled = count > 0;
            // The count is shown only above one. Three selected rows give "(3)"; one gives the
            // plain caption.
            BtnAddSelected.Content   = count > 1
                ? $"Markierte zur Datenbank hinzufügen ({count})"
                : "Markierte zur Datenbank hinzufügen";
        }

        /// <summary>
        /// A row is a duplicate when its DwzId matches a stored player. Otherwise, if it has a
        /// first name, it is a duplicate when first name, last name and club all match exactly. A
        /// row without DwzId and with an empty first name is never a duplicate.
        /// </summary>
        private bool IsDuplicate(PlayerDbRow row)
        {
            if (row.DwzId != null &&
                _globalDb.Players.Any(p => p.DwzId == row.DwzId))
                return true;
            if (!string.IsNullOrEmpty(row.FirstName))
                return _globalDb.Players.Any(p =>
                    p.FirstName == row.FirstName &&
                    p.LastName  == row.LastName  &&
                    p.Club      == row.Club);
            return false;
        }

        /// <summary>
        /// Stages a new Player copied field by field; nothing is written until the caller calls
        /// SaveChanges.
        /// </summary>
        private void SaveToDb(PlayerDbRow row)
            => _globalDb.Players.Add(new Player
            {
                FirstName  = row.FirstName,
                LastName   = row.LastName,
                DwzRating  = row.DwzRating,
                FideRating = row.FideRating,
                FideId     = row.FideId,
                DwzId      = row.DwzId,
                Club       = row.Club,
                Title      = row.Title,
                BirthYear  = row.BirthYear
            });

        /// <summary>
        /// Returns the theme brush for the key, or gray when the key is missing or is not a Brush.
        /// </summary>
        private Brush Brush(string key) =>
            TryFindResource(key) as Brush ?? Brushes.Gray;
    }
}
