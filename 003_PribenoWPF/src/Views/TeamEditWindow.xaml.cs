/*
 * Creates or edits a tournament team and its board line-up through one AppDbContext. The member
 * list is edited in memory and fills the grid, and it reaches the database only on Save. Save
 * deletes and rebuilds all member rows from that list. A new team is inserted and saved first so
 * its Id exists before member rows point to it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using MahApps.Metro.Controls;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

public partial class TeamEditWindow : MetroWindow
{
    private readonly AppDbContext _db;
    private readonly Tournament _tournament;
    /// <summary>
    /// Working line-up with BoardOrder kept as 1..n. Add and remove change only this list, and
    /// nothing is stored until Save.
    /// </summary>
    private readonly List<TeamMemberRow> _members = [];
    /// <summary>
    /// Set only when an id is given, so null means create mode.
    /// </summary>
    private readonly Team? _existing;
    /// <summary>
    /// Team inserted by an earlier Save attempt in this window; reused so a retry does not insert it again.
    /// </summary>
    private Team? _created;

    public TeamEditWindow(AppDbContext db, Tournament tournament, int? existingTeamId = null)
    {
        InitializeComponent();
        _db = db;
        _tournament = tournament;

        if (existingTeamId is not null)
        {
            // Loads the members with their players for the grid. First throws if no team has this
            // id.
            _existing = _db.Teams
                .Include(t => t.Members)
                    .ThenInclude(m => m.TournamentPlayer)
                        .ThenInclude(tp => tp!.Player)
                .First(t => t.Id == existingTeamId.Value);

            TxtWindowTitle.Text = LocalizationManager.T("TEW_TitleEdit");
            TxtTeamName.Text = _existing.Name;
            TxtClub.Text = _existing.Club;
            _members.AddRange(_existing.Members.OrderBy(m => m.BoardOrder).Select(m => new TeamMemberRow
            {
                TournamentPlayerId = m.TournamentPlayerId,
                FullName = m.TournamentPlayer?.Player.FullName ?? "–",
                Rating = m.TournamentPlayer?.RatingAtStart,
                BoardOrder = m.BoardOrder
            }));
        }

        RefreshGrid();
    }

    /// <summary>
    /// A new collection each time lets the grid show changes made to the plain list.
    /// </summary>
    private void RefreshGrid() => MembersGrid.ItemsSource = new ObservableCollection<TeamMemberRow>(_members);

    private void BtnAddMember_Click(object sender, RoutedEventArgs e)
    {
        // Only players already in this window's list are left out, so players on other teams of
        // the tournament can still be picked.
        var usedIds = _members.Select(m => m.TournamentPlayerId).ToHashSet();
        var available = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _tournament.Id && !usedIds.Contains(tp.Id))
            .ToList();

        if (!available.Any())
        {
            AppDialog.Info(LocalizationManager.T("TEW_AllAssigned"), LocalizationManager.T("Common_Note"));
            return;
        }

        var picker = new PlayerPickerWindow(available) { Owner = this };
        if (picker.ShowDialog() == true && picker.SelectedPlayer is not null)
        {
            _members.Add(new TeamMemberRow
            {
                TournamentPlayerId = picker.SelectedPlayer.Id,
                FullName = picker.SelectedPlayer.Player.FullName,
                Rating = picker.SelectedPlayer.RatingAtStart,
                BoardOrder = _members.Count + 1
            });
            RefreshGrid();
        }
    }

    private void BtnRemoveMember_Click(object sender, RoutedEventArgs e)
    {
        if (MembersGrid.SelectedItem is TeamMemberRow row)
        {
            _members.Remove(row);
            // Renumbers after a removal, so removing board 2 of 4 leaves boards 1, 2 and 3.
            for (var i = 0; i < _members.Count; i++) _members[i].BoardOrder = i + 1;
            RefreshGrid();
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtTeamName.Text))
        {
            AppDialog.Warn(LocalizationManager.T("TEW_NameRequired"), LocalizationManager.T("TEW_NameRequiredTitle"));
            return;
        }

        try
        {
            if (_existing is not null)
            {
                _existing.Name = TxtTeamName.Text.Trim();
                _existing.Club = TxtClub.Text.Trim();
                // Old member rows are deleted and are rebuilt from the list later in Save.
                _db.TeamMembers.RemoveRange(_existing.Members);
            }
            else
            {
                if (_created is null)
                {
                    // One more than the highest starting rank in the tournament. With ranks 1 to 5
                    // it gives 6, and with no teams Max is null, so it gives 1.
                    var nextRank = (_db.Teams
                        .Where(t => t.TournamentId == _tournament.Id)
                        .Select(t => (int?)t.StartingRank)
                        .Max() ?? 0) + 1;
                    var newTeam = new Team
                    {
                        TournamentId = _tournament.Id,
                        Name = TxtTeamName.Text.Trim(),
                        Club = TxtClub.Text.Trim(),
                        StartingRank = nextRank
                    };
                    _db.Teams.Add(newTeam);
                    // Saving here gives the new team its Id, which AddMembers needs.
                    _db.SaveChanges();
                    _created = newTeam;
                }
                // On a retry the reused team takes the current name and club from the form.
                _created.Name = TxtTeamName.Text.Trim();
                _created.Club = TxtClub.Text.Trim();
                AddMembers(_created.Id);
            }

            if (_existing is not null)
            {
                // Deletions and name changes are written in their own call, before the new member
                // rows are added.
                _db.SaveChanges();
                AddMembers(_existing.Id);
            }

            // Writes the new member rows, and in create mode any name or club change.
            _db.SaveChanges();

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Pending member inserts are detached so a retry does not add them twice.
            foreach (var entry in _db.ChangeTracker.Entries<TeamMember>().Where(en => en.State == EntityState.Added).ToList())
                entry.State = EntityState.Detached;
            AppDialog.Error(string.Format(LocalizationManager.T("Common_ErrorFmt"), ex.Message));
        }
    }

    /// <summary>
    /// Member rows are only queued in the context here. The caller's SaveChanges writes them.
    /// </summary>
    private void AddMembers(int teamId)
    {
        foreach (var m in _members)
        {
            _db.TeamMembers.Add(new TeamMember
            {
                TeamId = teamId,
                TournamentPlayerId = m.TournamentPlayerId,
                BoardOrder = m.BoardOrder
            });
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

/// <summary>
/// One line of the members grid, matched to a tournament player by TournamentPlayerId.
/// </summary>
public class TeamMemberRow
{
    public int TournamentPlayerId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public int? Rating { get; set; }
    public int BoardOrder { get; set; }
}
