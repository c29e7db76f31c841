/*
 * Tests the local sync between a host and its clients. The host must refuse to start under the
 * test licence state. Connect codes and join links must parse back to host, port and credentials.
 * The client outbox must keep submissions in a JSON file across instances, the client replica must
 * apply pairings by sequence number, and the result validator must decide which submitted results
 * are accepted, already applied or refused.
 */
using System.Net;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Sync.Host;
using Pribeno.Sync.Protocol;

namespace Pribeno.Tests.Sync;

public class SyncTests
{
    /// <summary>
    /// Both members throw, so a test using this provider shows that the host failed before ever
    /// asking for tournament state.
    /// </summary>
    private sealed class NoState : ISyncStateProvider
    {
        public Task<TournamentSnapshotDto> BuildSnapshotAsync() => throw new InvalidOperationException();
        public Task<SubmitOutcome> ApplyResultAsync(ResultSubmitPayload submit) => throw new InvalidOperationException();
    }

    [Fact]
    public async Task Host_does_not_start_on_the_free_edition()
    {
        await using var host = new SyncHostService(new NoState(), new SyncHostOptions
        {
            Token = SyncToken.Generate(), JoinCode = JoinCode.Generate(), ListenAddress = IPAddress.Loopback,
        });
        await Assert.ThrowsAsync<LicenseViolationException>(() => host.StartAsync());
        // After the refused start the host must not report itself as running.
        Assert.False(host.IsRunning);
    }

    [Fact]
    public void Connect_code_carries_address_port_and_join_code_and_a_wrong_code_is_refused()
    {
        var joinCode = JoinCode.Generate();
        var code = ConnectCode.Encode(IPAddress.Parse("192.168.1.20"), 8443, joinCode);

        // Decoding accepts lower case and spaces in place of hyphens.
        Assert.True(ConnectCode.TryDecode(code.ToLowerInvariant().Replace("-", " "), out var host, out var port, out var decoded));
        Assert.Equal(("192.168.1.20", 8443), (host, port));
        Assert.True(JoinCode.Matches(joinCode, decoded));
        // The code compared against is chosen to differ from the generated one in every case, even
        // if the generator returned ABCDEF.
        Assert.False(JoinCode.Matches(joinCode, joinCode == "ABCDEF" ? "ABCDEG" : "ABCDEF"));
        Assert.False(JoinCode.Matches(joinCode, null));
        // A code whose leading part is all zeros fails to decode, even though it ends in a valid
        // join code.
        Assert.False(ConnectCode.TryDecode("0000-0000-00" + joinCode, out _, out _, out _));
    }

    [Fact]
    public void Join_link_needs_host_token_and_a_valid_port()
    {
        // Query values are URL-decoded, so %2B becomes a plus sign and %20 a space.
        Assert.True(SyncJoinLink.TryParse("pribeno-sync://join?host=10.0.0.5&port=5000&token=abc%2B1&name=Brett%201",
            out var host, out var port, out var token, out var name));
        Assert.Equal(("10.0.0.5", 5000, "abc+1", "Brett 1"), (host, port, token, name));
        // A port of 70000 lies above 65535 and makes the link invalid, as does any scheme other
        // than pribeno-sync.
        Assert.False(SyncJoinLink.TryParse("pribeno-sync://join?host=10.0.0.5&port=70000&token=abc", out _, out _, out _, out _));
        Assert.False(SyncJoinLink.TryParse("https://join?host=10.0.0.5&port=5000&token=abc", out _, out _, out _, out _));
    }

    [Fact]
    public void Client_outbox_survives_a_restart_keeps_one_copy_and_clears_on_ack()
    {
        var path = Path.Combine(Path.GetTempPath(), $"pribeno-outbox-{Guid.NewGuid():N}.json");
        try
        {
            var submit = new ResultSubmitPayload("ev-1", "pairing", 7, null, null, "draw");
            var outbox = new Pribeno.Sync.Client.ClientOutbox(path);
            outbox.Add(submit);
            // The same payload is added twice, but only one entry may remain.
            outbox.Add(submit);

            // A second instance on the same path reads the file, which mimics a restart of the
            // client.
            var reopened = new Pribeno.Sync.Client.ClientOutbox(path);
            Assert.Equal(submit, Assert.Single(reopened.Pending));
            Assert.True(reopened.Remove("ev-1"));
            // A fresh instance finds nothing, so the removal was written to the file as well.
            Assert.Equal(0, new Pribeno.Sync.Client.ClientOutbox(path).Count);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Client_replica_takes_pairings_in_sequence_and_reports_a_gap()
    {
        var replica = new Pribeno.Sync.Client.ClientReplica();
        var round1 = new PairingPublishedPayload(1, [new PairingDto(1, 1, 10, 11, null, 0)], null!);
        // Before any snapshot the replica refuses a published pairing.
        Assert.False(replica.ApplyPairingPublished(round1, 1));

        var tournament = new TournamentDto("uid", "Open", "Jena", "swiss", false, 0, "dutch", 0, 5, false, [], 0, false, 0);
        // The snapshot sets the last sequence to 3, so 4 is the next sequence accepted.
        replica.ApplySnapshot(new TournamentSnapshotDto(tournament, [], [], [], [], []), 3);
        var gaps = 0;
        replica.GapDetected += (_, _) => gaps++;

        Assert.True(replica.ApplyPairingPublished(round1, 4));
        Assert.Equal(10, Assert.Single(Assert.Single(replica.Rounds).Pairings).WhiteTpId);
        // Repeating sequence 4 is refused without a gap. Sequence 6 skips 5, so it is refused,
        // GapDetected fires once, and LastSeq stays at 4.
        Assert.False(replica.ApplyPairingPublished(round1, 4));
        Assert.False(replica.ApplyPairingPublished(round1, 6));
        Assert.Equal((1, 4L), (gaps, replica.LastSeq));
    }

    [Fact]
    public void Submitted_result_is_valid_once_then_already_applied_and_other_results_are_refused()
    {
        var t = new Tournament { CurrentRound = 1 };
        var pairing = new Pairing { Id = 7, WhitePlayerId = 1, BlackPlayerId = 2 };
        var rounds = new List<Round> { new() { RoundNumber = 1, Pairings = { pairing } } };
        // Builds a submission with event id e1 for pairing 7 unless another id is given.
        ResultSubmitPayload Submit(string result, int id = 7) => new("e1", "pairing", id, null, null, result);

        Assert.True(ResultSubmitValidator.Validate(Submit("white_wins"), t, rounds, []).IsValid);
        // "ongoing" is not accepted as a submitted result.
        Assert.Equal("invalid_result", ResultSubmitValidator.Validate(Submit("ongoing"), t, rounds, []).ReasonCode);
        // Pairing 8 is not in the current round, so it is refused with round_not_current.
        Assert.Equal("round_not_current", ResultSubmitValidator.Validate(Submit("draw", 8), t, rounds, []).ReasonCode);

        pairing.Result = GameResult.WhiteWins;
        // Resubmitting the stored result is reported as already applied rather than invalid, while
        // a different result gets already_set.
        Assert.True(ResultSubmitValidator.Validate(Submit("white_wins"), t, rounds, []).AlreadyApplied);
        Assert.Equal("already_set", ResultSubmitValidator.Validate(Submit("draw"), t, rounds, []).ReasonCode);

        pairing.Result = GameResult.Ongoing;
        t.Mode = TournamentMode.Knockout;
        // In knockout mode a draw from a client is refused and left to the host.
        Assert.Equal("ko_draw_host_only", ResultSubmitValidator.Validate(Submit("draw"), t, rounds, []).ReasonCode);
    }
}
