using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using Pribeno.Sync.Host;
using Pribeno.Sync.Protocol;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Services.Sync;

/// <summary>
/// Bridges the network host to the host app's single <see cref="AppDbContext"/>.
/// Lives in the WPF project (not Sync) because it touches EF Core / the data layer, which the Sync project must stay free of.
/// </summary>
internal sealed class SyncHostCoordinator : ISyncStateProvider, IDisposable
{
    private readonly AppDbContext _db;
    private readonly Dispatcher _dispatcher;
    private readonly string _tournamentUid;
    private readonly TournamentService _service = new();
    private TournamentSnapshotDto? _lastBroadcast;
    private long _lastPublishedSeq;

    /// <summary>Assigned right after the service is constructed; <see cref="OnSavedChanges"/> runs later from the UI thread.</summary>
    public SyncHostService? Host { get; set; }
    public event EventHandler? DataChangedByClient;

    public SyncHostCoordinator(AppDbContext db, Dispatcher dispatcher, string tournamentUid)
    {
        _db = db;
        _dispatcher = dispatcher;
        _tournamentUid = tournamentUid;
        _db.SavedChanges += OnSavedChanges;
    }

    public void Dispose()
    {
        _db.SavedChanges -= OnSavedChanges;
    }

    // ISyncStateProvider
    public Task<TournamentSnapshotDto> BuildSnapshotAsync()
    {
        // Record the broadcast baseline once both sides share the same base state — at the tournament's first
        // snapshot — so the diff never carries that initial state as if it were an update to the clients.
        return _dispatcher.InvokeAsync(() =>
        {
            // Runs on the dispatcher because the data context is single-threaded and shared with
            // the UI.
            var snapshot = SnapshotBuilder.Build(_db, _tournamentUid);
            // Only the first snapshot becomes the baseline; later snapshots for new clients leave
            // it unchanged.
            _lastBroadcast ??= snapshot;
            return snapshot;
        }).Task;
    }

    public Task<SubmitOutcome> ApplyResultAsync(ResultSubmitPayload submit)
    {
        return _dispatcher.InvokeAsync(() => ApplyOnDispatcher(submit)).Task;
    }

    private SubmitOutcome ApplyOnDispatcher(ResultSubmitPayload submit)
    {
        var tournament = _db.Tournaments
            .Include(x => x.Rounds).ThenInclude(r => r.Pairings)
            .FirstOrDefault();
        // Without a tournament the result is rejected, with a localized message and reason code
        // "tournament_finished".
        if (tournament is null)
            return SubmitOutcome.Reject("tournament_finished", LocalizationManager.T("Sync_Reject_NoTournament"));

        var teamMatches = tournament.IsTeamTournament
            ? _db.TeamMatchRecords.Where(m => m.TournamentId == tournament.Id).ToList()
            : new System.Collections.Generic.List<TeamMatchRecord>();

        var verdict = ResultSubmitValidator.Validate(submit, tournament, tournament.Rounds, teamMatches);
        if (!verdict.IsValid)
            return SubmitOutcome.Reject(verdict.ReasonCode!);
        // A resubmitted result is acknowledged without changes, so client retries are idempotent.
        if (verdict.AlreadyApplied)
            return SubmitOutcome.Ok();

        // The return value is ignored here; the validator has already accepted submit.Result.
        GameResultCodec.TryParse(submit.Result, out var result);

        if (submit.Target == "team_board")
        {
            var match = teamMatches.First(m => m.Id == submit.TeamMatchId!.Value);
            var teams = _db.Teams.Where(x => x.TournamentId == tournament.Id).ToList();
            var completed = teamMatches.Where(m => m.IsComplete).ToList();
            var outcome = TeamResultService.ApplyBoardResult(match, submit.Board!.Value, result, tournament, teams, completed);
            // A tie-break match produced by the board result must be added so SaveChanges persists
            // it.
            if (outcome.TieBreakCreated is not null)
                _db.TeamMatchRecords.Add(outcome.TieBreakCreated);
        }
        else if (tournament.Mode == TournamentMode.Knockout)
        {
            var pairing = tournament.Rounds.SelectMany(r => r.Pairings).First(p => p.Id == submit.PairingId!.Value);
            KnockoutResultService.ApplyDecisiveResult(pairing, result, id => _db.TournamentPlayers.Find(id));
        }
        else
        {
            var pairing = tournament.Rounds.SelectMany(r => r.Pairings).First(p => p.Id == submit.PairingId!.Value);
            var players = _db.TournamentPlayers.Where(tp => tp.TournamentId == tournament.Id).ToList();
            _service.SaveResult(pairing, result, players, tournament.Rounds);
            // Tiebreakers are recalculated over all players after every saved result.
            _service.RecalculateTiebreakers(tournament, players);
        }

        // The synchronous OnSavedChanges handler updates _lastPublishedSeq before the return below
        // reads it.
        _db.SaveChanges(); // triggers OnSavedChanges -> broadcasts to other clients
        DataChangedByClient?.Invoke(this, EventArgs.Empty);
        return SubmitOutcome.Ok(_lastPublishedSeq);
    }

    /// <summary>
    /// Catches any persisted change (including the host's own result entry, selection changes, team result entry)
    /// and pushes the snapshot diff to all clients. Runs on the UI thread.
    /// </summary>
    private void OnSavedChanges(object? sender, Microsoft.EntityFrameworkCore.SavedChangesEventArgs e)
    {
        try
        {
            var host = Host;
            if (host is not { IsRunning: true }) return;
            // Until some client has fetched a snapshot there is no baseline to diff against, so
            // nothing is sent.
            if (_lastBroadcast is null) return; // no client session has taken the baseline yet

            var current = SnapshotBuilder.Build(_db, _tournamentUid);
            var diff = SnapshotDiffer.Diff(_lastBroadcast, current);
            if (!diff.IsEmpty)
            {
                // Publish new rounds BEFORE the state update so clients can switch rounds without
                // fetching an inconsistent snapshot.
                foreach (var round in diff.NewRounds)
                    _lastPublishedSeq = host.PublishPairingPublished(round);
                if (diff.Changes.Count > 0)
                    _lastPublishedSeq = host.PublishStateUpdate(diff.Changes);
            }
            // The baseline also advances when the diff is empty, so the next diff covers only
            // changes after this save.
            _lastBroadcast = current; // advance even if no publishable diff, so baselines don't drift apart
        }
        catch (Exception)
        {
            // a failed broadcast must never disturb the host's own save flow
        }
    }
}
