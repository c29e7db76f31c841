using System.Text.Json;
using Pribeno.Core.Models;
using Pribeno.Sync.Protocol;

namespace Pribeno.Sync.Host;

/// <summary>Whether a submitted result may be applied; ReasonCode says why not.</summary>
public sealed record SubmitVerdict(bool IsValid, string? ReasonCode, bool AlreadyApplied)
{
    public static readonly SubmitVerdict Valid = new(true, null, false);
    public static readonly SubmitVerdict Applied = new(true, null, true);
    public static SubmitVerdict Reject(string reasonCode) => new(false, reasonCode, false);
}

/// <summary>
/// Checks a result a client submits against the host's tournament: the result must be a played
/// result, and its pairing (in the current round) or team board must exist and still be open. The
/// same result sent again counts as already applied. A knockout draw is entered by the host only.
/// The reason codes are the ones the client page maps to its texts.
/// </summary>
public static class ResultSubmitValidator
{
    public static SubmitVerdict Validate(ResultSubmitPayload submit, Tournament tournament,
        IEnumerable<Round> rounds, IReadOnlyList<TeamMatchRecord> teamMatches)
    {
        if (tournament.IsFinished) return SubmitVerdict.Reject("tournament_finished");
        if (!GameResultCodec.TryParse(submit.Result, out var result) || result == GameResult.Ongoing)
            return SubmitVerdict.Reject("invalid_result");

        GameResult current;
        if (submit.Target == "team_board")
        {
            var match = teamMatches.FirstOrDefault(m => m.Id == submit.TeamMatchId);
            var boards = match is null ? null
                : JsonSerializer.Deserialize<List<BoardResultEntry>>(match.BoardResultsJson ?? "[]");
            var board = boards?.FirstOrDefault(b => b.Board == submit.Board);
            if (board is null) return SubmitVerdict.Reject("match_not_current");
            current = (GameResult)board.Result;
            if (current != result && match!.IsComplete) return SubmitVerdict.Reject("match_complete");
        }
        else
        {
            var pairing = rounds.Where(r => r.RoundNumber == tournament.CurrentRound)
                .SelectMany(r => r.Pairings).FirstOrDefault(p => p.Id == submit.PairingId);
            if (pairing is null || pairing.IsBye) return SubmitVerdict.Reject("round_not_current");
            if (tournament.Mode == TournamentMode.Knockout && result == GameResult.Draw)
                return SubmitVerdict.Reject("ko_draw_host_only");
            current = pairing.Result;
        }

        if (current == result) return SubmitVerdict.Applied;
        return current == GameResult.Ongoing ? SubmitVerdict.Valid : SubmitVerdict.Reject("already_set");
    }
}
