/*
 * Lets the user create or edit a player and, when a tournament is given, enrol a new player in it.
 * The constructor fills the form from an existing tournament entry. Save either updates that
 * entry's player through the caller's context, or builds a new Player, rejects duplicates and
 * license-gate refusals, and appends it at the next starting rank. A second, separately opened
 * context feeds a last-name autocomplete popup whose results sit in _acSuggestions in the same
 * order as the list's items, so the list's selected index picks the matching Player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views
{
    public partial class PlayerEditWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Context supplied by the caller; all saves go through it and this window never disposes
        /// it.
        /// </summary>
        private readonly AppDbContext          _db;
        /// <summary>
        /// When null, a new player is saved without a tournament entry, and the license gate and
        /// rank assignment are skipped.
        /// </summary>
        private readonly Tournament?           _tournament;
        /// <summary>
        /// Non-null switches the window to edit mode; its Player is changed in place on save.
        /// </summary>
        private readonly TournamentPlayer?     _existing;
        /// <summary>
        /// Stays null if opening failed, in which case every autocomplete handler returns at once.
        /// </summary>
        private          AppDbContext?         _acDb;
        /// <summary>
        /// Matches for the current last-name prefix, kept index-aligned with SuggestionList's
        /// items.
        /// </summary>
        private          List<Player>          _acSuggestions = new();

        public PlayerEditWindow(AppDbContext db, Tournament? tournament, TournamentPlayer? existing)
        {
            InitializeComponent();
            _db         = db;
            _tournament = tournament;
            _existing   = existing;

            // Separate instance for autocomplete
            try { _acDb = DatabaseFactory.OpenPlayerDatabase(); }
            catch { /* no DB available – autocomplete disabled */ }

            if (existing != null)
            {
                TxtWindowTitle.Text = LocalizationManager.T("PEW_TitleEdit");
                TxtLastName.Text = existing.Player.LastName;
                TxtFirstName.Text = existing.Player.FirstName;
                NumDwz.Value = existing.Player.DwzRating;
                NumElo.Value = existing.Player.FideRating;
                TxtClub.Text = existing.Player.Club;
                TxtVkz.Text = existing.Player.Vkz;
                TxtMemberNo.Text = existing.Player.MemberNo;
                TxtFideId.Text = existing.Player.FideId;
                NumBirthYear.Value = existing.Player.BirthYear;
                // Order must match CmbTitle's items, with index 0 the blank entry, e.g. "IM"
                // selects index 2; an unknown title leaves the selection unchanged.
                var titles = new[] { "", "GM", "IM", "FM", "CM", "WGM", "WIM", "WFM" };
                int i = Array.IndexOf(titles, existing.Player.Title ?? "");
                if (i >= 0) CmbTitle.SelectedIndex = i;
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtLastName.Text))
            {
                AppDialog.Warn(LocalizationManager.T("PEW_LastNameRequired"), LocalizationManager.T("PEW_RequiredTitle"));
                return;
            }
            try
            {
                // The blank first item yields an empty string, which is stored as null.
                string? title   = (CmbTitle.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
                // Zero or negative counts as no value, e.g. DWZ 0 is saved as null rather than 0.
                int? dwz        = NumDwz.Value   > 0 ? (int?)NumDwz.Value   : null;
                int? elo        = NumElo.Value   > 0 ? (int?)NumElo.Value   : null;
                int? birthYear  = NumBirthYear.Value > 0 ? (int?)NumBirthYear.Value : null;

                if (_existing != null)
                {
                    // Names, Club and FideId are trimmed but kept as empty strings when blank,
                    // while Vkz and MemberNo become null.
                    _existing.Player.LastName = TxtLastName.Text.Trim();
                    _existing.Player.FirstName = TxtFirstName.Text.Trim();
                    _existing.Player.DwzRating = dwz;
                    _existing.Player.FideRating = elo;
                    _existing.Player.Club = TxtClub.Text.Trim();
                    _existing.Player.Vkz = NullIfEmpty(TxtVkz.Text);
                    _existing.Player.MemberNo = NullIfEmpty(TxtMemberNo.Text);
                    _existing.Player.FideId = TxtFideId.Text.Trim();
                    _existing.Player.BirthYear = birthYear;
                    _existing.Player.Title = string.IsNullOrEmpty(title) ? null : title;
                    // Edit mode saves the tracked entity directly, without the duplicate check or
                    // license gate.
                    _db.SaveChanges();
                }
                else
                {
                    var player = new Player
                    {
                        LastName  = TxtLastName.Text.Trim(),
                        FirstName = TxtFirstName.Text.Trim(),
                        DwzRating = dwz,
                        FideRating = elo,
                        Club = TxtClub.Text.Trim(),
                        Vkz = NullIfEmpty(TxtVkz.Text),
                        MemberNo = NullIfEmpty(TxtMemberNo.Text),
                        FideId = TxtFideId.Text.Trim(),
                        BirthYear = birthYear,
                        Title = string.IsNullOrEmpty(title) ? null : title,
                    };

                    // Duplicate check: same first+last name AND same club
                    bool duplicate = _db.Players.FirstOrDefault(p =>
                        p.FirstName == player.FirstName &&
                        p.LastName  == player.LastName  &&
                        (p.Club ?? "") == (player.Club ?? ""))
                        != null;
                    // Example: "Anna Meyer" with no club matches an existing "Anna Meyer" whose
                    // club is null, because both sides coalesce to "".
                    if (duplicate)
                    {
                        var clubHint = !string.IsNullOrEmpty(player.Club)
                            ? string.Format(LocalizationManager.T("PEW_Dup_ClubHintFmt"), player.Club)
                            : "";
                        AppDialog.Warn(
                            string.Format(LocalizationManager.T("PEW_Dup_Fmt"), player.FullName, clubHint),
                            LocalizationManager.T("PEW_Dup_Title"));
                        return;
                    }

                    // License gate: check player count limit before adding
                    if (_tournament != null)
                    {
                        // Asks whether one more player may join this tournament; a refusal carries
                        // an optional message shown to the user.
                        var svc = new Pribeno.Data.TournamentPlayerService(_db, null);
                        var gate = svc.CheckCanAdd(_tournament.Id, 1);
                        if (!gate.Allowed)
                        {
                            AppDialog.Info(gate.UserMessage ?? LocalizationManager.T("PEW_ActionNotPossible"), LocalizationManager.T("PEW_LicenseHint"));
                            return;
                        }
                    }

                    // Added only after both checks pass, so a rejected player never enters the
                    // change tracker.
                    _db.Players.Add(player);
                    TournamentPlayer? entry = null;
                    if (_tournament != null)
                    {
                        // The cast to int? makes Max return null instead of throwing on an empty
                        // tournament; e.g. ranks 1–8 give the newcomer 9, no entries give 1.
                        int nextRank = _db.TournamentPlayers
                            .Where(tp => tp.TournamentId == _tournament.Id)
                            .Select(tp => (int?)tp.StartingRank)
                            .Max() ?? 0;
                        // The tournament's rating system decides which entered rating is frozen as
                        // the start rating: DWZ for Dwz, FIDE otherwise.
                        var ratingAtStart = _tournament.RatingSystem == RatingSystem.Dwz ? dwz : elo;
                        entry = new TournamentPlayer
                        {
                            TournamentId = _tournament.Id,
                            Player       = player,
                            StartingRank = nextRank + 1,
                            RatingAtStart = ratingAtStart,
                        };
                        _db.TournamentPlayers.Add(entry);
                    }
                    // On failure both new entities are removed from the tracker so a later save
                    // does not retry them, then the outer catch shows the error.
                    try { _db.SaveChanges(); }
                    catch
                    {
                        if (entry != null) _db.TournamentPlayers.Remove(entry);
                        _db.Players.Remove(player);
                        throw;
                    }
                }
                // Reached only after a successful save in either mode.
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { AppDialog.Error(string.Format(LocalizationManager.T("PEW_Err_SaveFmt"), ex.Message)); }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        /// <summary>
        /// Whitespace-only input becomes null; anything else is returned trimmed.
        /// </summary>
        private static string? NullIfEmpty(string? s) =>
            string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Only the autocomplete context is disposed here; _db belongs to the caller.
            _acDb?.Dispose();
        }

        // ----------------------------------------------------------------
        // Autocomplete
        // ----------------------------------------------------------------
        private void TxtLastName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_acDb == null) return;
            string input = TxtLastName.Text.Trim();
            // Fewer than two characters closes the popup without querying.
            if (input.Length < 2) { PopupSuggestions.IsOpen = false; return; }

            // Case-insensitive prefix search across SQLite
            _acSuggestions = _acDb.Players
                .Where(p => p.LastName.ToLower().StartsWith(input.ToLower()))
                .OrderBy(p => p.LastName).ThenBy(p => p.FirstName)
                .Take(10)
                .ToList();

            if (_acSuggestions.Count == 0) { PopupSuggestions.IsOpen = false; return; }

            // Built in the same order as _acSuggestions so a list index maps back to the right
            // Player.
            SuggestionList.ItemsSource = _acSuggestions
                .Select(p => string.IsNullOrEmpty(p.FirstName)
                    ? p.LastName
                    : $"{p.LastName}, {p.FirstName}")
                .ToList();
            // Preselecting the top match lets Enter or Tab take it straight away.
            SuggestionList.SelectedIndex = 0;
            PopupSuggestions.IsOpen = true;
        }

        private void TxtLastName_KeyDown(object sender, KeyEventArgs e)
        {
            // Keys act on suggestions only while the popup is open; otherwise typing and
            // navigation behave normally.
            if (!PopupSuggestions.IsOpen) return;

            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                // Fill from selected suggestion
                int idx = SuggestionList.SelectedIndex >= 0 ? SuggestionList.SelectedIndex : 0;
                FillFromSuggestion(_acSuggestions[idx]);
                // Marking it handled stops Tab moving focus and Enter reaching other handlers.
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                // Moving focus into the list keeps the popup open, since the LostFocus check sees
                // keyboard focus inside the list.
                SuggestionList.Focus();
                SuggestionList.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                PopupSuggestions.IsOpen = false;
            }
        }

        private void TxtLastName_LostFocus(object sender, RoutedEventArgs e)
        {
            // Delay so click on list can fire first
            Dispatcher.BeginInvoke(() =>
            {
                // Focus inside the list (Down key or a click) keeps the popup; anywhere else
                // closes it.
                if (!SuggestionList.IsKeyboardFocusWithin)
                    PopupSuggestions.IsOpen = false;
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void SuggestionList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                // Nothing is filled without a selection, but the key is still swallowed.
                if (SuggestionList.SelectedIndex >= 0)
                    FillFromSuggestion(_acSuggestions[SuggestionList.SelectedIndex]);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                PopupSuggestions.IsOpen = false;
                // Returns the user to the last-name box after dismissing suggestions.
                TxtLastName.Focus();
            }
        }

        private void SuggestionList_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Uses whatever row is selected when the mouse is pressed.
            if (SuggestionList.SelectedIndex >= 0)
                FillFromSuggestion(_acSuggestions[SuggestionList.SelectedIndex]);
        }

        /// <summary>
        /// Copies every stored field of the chosen player into the form, replacing what was typed.
        /// </summary>
        private void FillFromSuggestion(Player p)
        {
            TxtLastName.Text = p.LastName;
            // Closed after setting the last name, because that text change reruns the search and
            // would reopen the popup.
            PopupSuggestions.IsOpen = false;
            TxtFirstName.Text = p.FirstName;
            NumDwz.Value = p.DwzRating;
            NumElo.Value = p.FideRating;
            TxtClub.Text = p.Club ?? string.Empty;
            TxtVkz.Text = p.Vkz ?? string.Empty;
            TxtMemberNo.Text = p.MemberNo ?? string.Empty;
            TxtFideId.Text = p.FideId ?? string.Empty;
            NumBirthYear.Value = p.BirthYear;
            var titles = new[] { "", "GM", "IM", "FM", "CM", "WGM", "WIM", "WFM" };
            int i = Array.IndexOf(titles, p.Title ?? "");
            // Unlike the constructor, an unknown title resets the box to the blank entry instead
            // of keeping the previous choice.
            CmbTitle.SelectedIndex = i >= 0 ? i : 0;
            // Focus moves on from the last-name box to the first-name box.
            TxtFirstName.Focus();
        }
    }
}
