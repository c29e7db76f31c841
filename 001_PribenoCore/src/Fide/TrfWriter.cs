/*
 * Turns a TrfTournament into TRF text in one of three layouts chosen by TrfWriteMode. Trf26 is
 * built as a list of lines by WriteTrf26 and joined with CRLF, while the other two modes share one
 * StringBuilder path: a header (portable for Full, standard otherwise) followed by one
 * LF-terminated line per player. Header records are a three-character code, a space and a value.
 * Player, team and scoring lines are instead laid out in space-filled char buffers, where
 * TrfText.Put and TrfText.PutRight place each field at a fixed column. WriteBytes wraps Write and
 * hands the text to TrfText.ToLatin1Bytes.
 */
using System.Globalization;
using System.Text;

namespace Pribeno.Core.Fide;

/// <summary>Serialises a <see cref="TrfTournament"/> into TRF text.</summary>
public static class TrfWriter
{
    public static byte[] WriteBytes(TrfTournament t, TrfWriteMode mode) => TrfText.ToLatin1Bytes(Write(t, mode));

    /// <summary>Serialises a <see cref="TrfTournament"/> in the layout of the requested <paramref name="mode"/>.</summary>
    public static string Write(TrfTournament t, TrfWriteMode mode)
    {
        // Trf26 returns early because it has its own record set and CRLF line endings; Full and
        // the remaining mode continue on the LF-terminated path below.
        if (mode == TrfWriteMode.Trf26) return WriteTrf26(t);

        var sb = new StringBuilder();
        if (mode == TrfWriteMode.Full) WritePortableHeader(sb, t);
        else WriteStandardHeader(sb, t);
        foreach (var p in t.Players) { sb.Append(FormatPlayerLine(p, mode)); sb.Append('\n'); }
        return sb.ToString();
    }

    private static void WriteStandardHeader(StringBuilder sb, TrfTournament t)
    {
        sb.Append("012 ").Append(TrfText.Asciify(t.Name)).Append('\n');
        sb.Append("062 ").Append(t.NumberOfPlayers).Append('\n');
        sb.Append("022 ").Append(t.TypeDescription).Append('\n');
        // bbpPairings reads the round count and the first-round colour of rank 1 from its own records.
        sb.Append("XXR ").Append(t.TotalRounds).Append('\n');
        // Only 'b' or 'B' gives black1; any other character, including an unset one, gives white1.
        sb.Append("XXC ").Append(char.ToLowerInvariant(t.FirstRoundColorOfRankOne) == 'b' ? "black1" : "white1").Append('\n');
    }

    private static void WritePortableHeader(StringBuilder sb, TrfTournament t)
    {
        sb.Append("012 ").Append(TrfText.Asciify(t.Name)).Append('\n');
        // A null City, Arbiter or TimeControlText still produces its record with an empty value,
        // whereas WriteTrf26 omits those records.
        sb.Append("022 ").Append(TrfText.Asciify(t.City ?? "")).Append('\n');
        sb.Append("032 ").Append(t.Federation).Append('\n');
        sb.Append("042 ").Append(Iso(t.StartDate)).Append('\n');
        // A null end date falls back to the start date, and Iso falls back to today when that is
        // null too.
        sb.Append("052 ").Append(Iso(t.EndDate ?? t.StartDate)).Append('\n');
        sb.Append("062 ").Append(t.NumberOfPlayers).Append('\n');
        sb.Append("072 ").Append(t.RatedPlayers).Append('\n');
        sb.Append("082 ").Append(t.NumberOfTeams).Append('\n');
        sb.Append("092 ").Append(t.TypeDescription).Append('\n');
        sb.Append("162 ").Append(TrfText.Asciify(t.Arbiter ?? "")).Append('\n');
        sb.Append("172 ").Append(t.TimeControlText ?? "").Append('\n');
        sb.Append("142 ").Append(t.TotalRounds).Append('\n');
        // ColorDigit maps the colour to TrfText's colour constants, so the digit written depends
        // on their values.
        sb.Append("102 ").Append(ColorDigit(t.FirstRoundColorOfRankOne)).Append('\n');
    }

    private static string WriteTrf26(TrfTournament t)
    {
        var lines = new List<string>();
        lines.Add("012 " + TrfText.Asciify(t.Name));
        lines.Add("022 " + TrfText.Asciify(t.City ?? ""));
        lines.Add("032 " + t.Federation);
        lines.Add("042 " + Iso(t.StartDate));
        lines.Add("052 " + Iso(t.EndDate ?? t.StartDate));
        lines.Add("062 " + t.NumberOfPlayers);
        lines.Add("072 " + t.RatedPlayers);
        // Real team records win over the count: three entries in Teams give "082 3" whatever
        // NumberOfTeams holds, and no teams with NumberOfTeams 0 omits the record.
        if (t.Teams.Count > 0 || t.NumberOfTeams > 0) lines.Add("082 " + (t.Teams.Count > 0 ? t.Teams.Count : t.NumberOfTeams));
        lines.Add("092 " + t.TypeDescription);
        if (!string.IsNullOrWhiteSpace(t.Arbiter)) lines.Add("162 " + TrfText.Asciify(t.Arbiter));
        if (!string.IsNullOrWhiteSpace(t.TimeControlText)) lines.Add("172 " + t.TimeControlText);
        lines.Add("142 " + t.TotalRounds);
        // Written as a literal digit, '1' for 'b' or 'B' and '0' otherwise, rather than through
        // the TrfText constants used by the portable header.
        lines.Add("102 " + (char.ToLowerInvariant(t.FirstRoundColorOfRankOne) == 'b' ? '1' : '0'));

        // Scoring records appear only when Points is non-null and non-empty, which also keeps
        // FormatScoringSystem from sizing its buffer for zero entries.
        if (t.ScoringSystem?.Points is { Count: > 0 })
            lines.Add(FormatScoringSystem(t.ScoringSystem));
        if (!string.IsNullOrWhiteSpace(t.StartingRankMethod)) lines.Add("132 " + t.StartingRankMethod);
        if (!string.IsNullOrWhiteSpace(t.PairingController)) lines.Add("122 " + TrfText.Asciify(t.PairingController));
        if (!string.IsNullOrWhiteSpace(t.TournamentTypeCode)) lines.Add("112 " + t.TournamentTypeCode);
        // When both tie-break lists are filled, only 212 is written.
        if (t.TieBreaks212.Count > 0) lines.Add("212 " + string.Join(' ', t.TieBreaks212));
        else if (t.TieBreaks202.Count > 0) lines.Add("202 " + string.Join(' ', t.TieBreaks202));
        if (!string.IsNullOrWhiteSpace(t.EncodedTimeControl)) lines.Add("222 " + t.EncodedTimeControl);
        if (!string.IsNullOrWhiteSpace(t.BoardColourSequence)) lines.Add("232 " + t.BoardColourSequence);
        if (t.TeamScoring?.Points is { Count: > 0 })
            lines.Add(FormatTeamScoring(t.TeamScoring));

        // Record order after the header is fixed: players, teams, ZZ bye records, XXA acceleration
        // records, then XXC forbidden pairings.
        foreach (var p in t.Players) lines.Add(FormatTrf26Player(p));
        foreach (var team in t.Teams) lines.Add(FormatTeamLine(team));
        foreach (var bye in t.ByeRecords)
        {
            // Example: a bye of type 'h' in round 3 with ids 7 and 12 gives "ZZH 03    7   12".
            var prefix = "ZZ" + char.ToUpperInvariant(bye.Type) + ' ' + bye.RoundNumber.ToString("00", CultureInfo.InvariantCulture);
            var ids = new StringBuilder();
            foreach (var id in bye.Ids) ids.Append(' ').Append(FormatId(id));
            lines.Add(prefix + ids);
        }
        // Example: match points 1, game points 0.5, rounds 1 to 2 and ids 1 to 20 give "XXA 1 0.5
        // 01 02 0001 0020".
        foreach (var acc in t.AcceleratedRounds)
            lines.Add("XXA " + Fmt(acc.MatchPoints) + ' ' + Fmt(acc.GamePoints) + ' '
                + acc.FirstRound.ToString("00", CultureInfo.InvariantCulture) + ' ' + acc.LastRound.ToString("00", CultureInfo.InvariantCulture) + ' '
                + acc.FirstId.ToString("0000", CultureInfo.InvariantCulture) + ' ' + acc.LastId.ToString("0000", CultureInfo.InvariantCulture));
        foreach (var fp in t.ForbiddenPairings)
        {
            // In this layout XXC carries forbidden pairings, not the colour record the standard
            // header writes under the same code.
            var prefix = "XXC " + fp.FirstRound.ToString("00", CultureInfo.InvariantCulture) + ' ' + fp.LastRound.ToString("00", CultureInfo.InvariantCulture);
            var ids = new StringBuilder();
            foreach (var id in fp.Ids) ids.Append(' ').Append(FormatId(id));
            lines.Add(prefix + ids);
        }

        // The trailing CRLF makes the last line end like every other one.
        return string.Join("\r\n", lines) + "\r\n";
    }

    private static string FormatScoringSystem(TrfScoringSystem s)
    {
        // Each entry takes a 9-character slot starting at position 6. With three entries, the
        // buffer is 28 characters and the slots start at 6, 15 and 24.
        var buf = new char[10 + (s.Points.Count - 1) * 9];
        for (var i = 0; i < buf.Length; i++) buf[i] = ' ';
        TrfText.Put(buf, 1, "34");
        var idx = 0;
        // Entries are ordered w, d, l, s, u, b. The lookup is case-sensitive, so a key not in that
        // string gets -1 and sorts first; OrderBy keeps such ties in dictionary order.
        foreach (var (key, value) in s.Points.OrderBy(kv => "wdlsub".IndexOf(kv.Key)))
        {
            var pos = 6 + idx * 9;
            TrfText.Put(buf, pos, char.ToUpperInvariant(key).ToString());
            // "0.#" drops a zero fraction, so 1 becomes "1" and 0.5 becomes "0.5", right-aligned
            // in four columns after the upper-cased key.
            TrfText.PutRight(buf, pos + 1, 4, value.ToString("0.#", CultureInfo.InvariantCulture));
            idx++;
        }
        // TrimEnd removes the padding left after the last slot.
        return new string(buf).TrimEnd();
    }

    private static string FormatTeamScoring(TrfTeamScoring s)
    {
        var buf = new char[28];
        for (var i = 0; i < buf.Length; i++) buf[i] = ' ';
        TrfText.Put(buf, 1, "A0");
        var idx = 0;
        // Keys are upper-cased before the ordinal lookup in TrfTeamScoring.Keys, so lower-case
        // keys sort the same as upper-case ones.
        foreach (var (key, value) in s.Points.OrderBy(kv => TrfTeamScoring.Keys.IndexOf(kv.Key.ToUpperInvariant(), StringComparison.Ordinal)))
        {
            // The value sits two columns after the key. The fixed 28-character buffer holds slots
            // starting at 5, 14 and 23.
            var pos = 5 + idx * 9;
            TrfText.Put(buf, pos, key.ToUpperInvariant());
            TrfText.PutRight(buf, pos + 2, 4, value.ToString("0.#", CultureInfo.InvariantCulture));
            idx++;
        }
        return new string(buf).TrimEnd();
    }

    private static string FormatTeamLine(TrfTeam team)
    {
        // Player ids take 5-column slots from column 74. For four players the buffer is 73 + 20 =
        // 93, and the last id lands at 89 to 92.
        var maxLen = 73 + Math.Max(team.PlayerIds.Count, 1) * 5;
        var buf = new char[maxLen];
        for (var i = 0; i < maxLen; i++) buf[i] = ' ';
        TrfText.Put(buf, 1, "013 ");
        TrfText.PutRight(buf, 5, 3, team.PairingNumber.ToString());
        TrfText.Put(buf, 9, TrfText.Asciify(team.Name));
        if (!string.IsNullOrEmpty(team.Nickname))
            TrfText.Put(buf, 42, team.Nickname.Length > 5 ? team.Nickname[..5] : team.Nickname);
        if (team.StrengthFactor > 0) TrfText.PutRight(buf, 48, 6, team.StrengthFactor.ToString());
        TrfText.PutRight(buf, 55, 6, team.MatchPoints.ToString("0.#", CultureInfo.InvariantCulture));
        TrfText.PutRight(buf, 62, 6, team.GamePoints.ToString("0.#", CultureInfo.InvariantCulture));
        if (team.Rank > 0) TrfText.PutRight(buf, 69, 3, team.Rank.ToString());
        for (var k = 0; k < team.PlayerIds.Count; k++)
            TrfText.PutRight(buf, 74 + k * 5, 4, team.PlayerIds[k].ToString());
        return new string(buf).TrimEnd();
    }

    /// <summary>
    /// Right-aligns to four columns: 7 becomes "   7", while values over four digits are not cut.
    /// </summary>
    private static string FormatId(int n) => n.ToString(CultureInfo.InvariantCulture).PadLeft(4);

    private static string Fmt(double d) => d.ToString("0.#", CultureInfo.InvariantCulture);

    private static int ColorDigit(char c) => char.ToLowerInvariant(c) == 'b' ? TrfText.ColourBlack : TrfText.ColourWhite;

    /// <summary>
    /// The quoted slashes stay literal '/' instead of the culture's date separator.
    /// </summary>
    private static string Iso(DateTime? d) => (d ?? DateTime.Today).ToString("yyyy'/'MM'/'dd", CultureInfo.InvariantCulture);

    private static string FormatTrf26Player(TrfPlayer p)
    {
        var nRounds = p.Rounds.Count;
        var maxLen = 91 + Math.Max(nRounds, 1) * 10;
        var buf = new char[maxLen];
        for (var i = 0; i < maxLen; i++) buf[i] = ' ';
        TrfText.Put(buf, 1, "001");
        TrfText.PutRight(buf, 5, 4, p.StartNo.ToString());
        // 'f' is written as 'w', 'm' and 'w' pass through, and any other value leaves the column
        // blank.
        if (p.Sex is 'm' or 'f' or 'w') TrfText.Put(buf, 10, (p.Sex == 'f' ? 'w' : p.Sex).ToString());
        if (!string.IsNullOrEmpty(p.Title)) TrfText.Put(buf, 11, p.Title.Length > 3 ? p.Title[..3] : p.Title);
        TrfText.Put(buf, 15, p.Name);
        if (p.Rating > 0) TrfText.PutRight(buf, 49, 4, p.Rating.ToString());
        if (!string.IsNullOrEmpty(p.Federation)) TrfText.Put(buf, 54, p.Federation.Length > 3 ? p.Federation[..3] : p.Federation);
        if (!string.IsNullOrEmpty(p.FideId)) TrfText.Put(buf, 58, p.FideId.Length > 11 ? p.FideId[..11] : p.FideId);
        if (!string.IsNullOrEmpty(p.BirthDate)) TrfText.Put(buf, 70, p.BirthDate);   // YYYY/MM/DD
        // "0.0" always keeps one decimal: 3 becomes "3.0".
        TrfText.PutRight(buf, 81, 4, p.Points.ToString("0.0", CultureInfo.InvariantCulture));
        TrfText.PutRight(buf, 86, 4, p.Rank.ToString());
        for (var j = 0; j < nRounds; j++)
        {
            var pos = 92 + j * 10;
            var r = p.Rounds[j];
            // A round without an opponent (start number 0 or less) is written as "0000".
            if (r.OpponentStartNo > 0) TrfText.PutRight(buf, pos, 4, r.OpponentStartNo.ToString());
            else TrfText.Put(buf, pos, "0000");
            TrfText.Put(buf, pos + 5, r.Color.ToString());
            TrfText.Put(buf, pos + 7, r.Result.ToString());
        }
        // Unlike the team and scoring lines, this line is not trimmed, so the trailing padding
        // stays.
        return new string(buf);
    }

    private static string FormatPlayerLine(TrfPlayer p, TrfWriteMode mode)
    {
        var nRounds = p.Rounds.Count;
        // Full matches the Trf26 length and keeps one round slot even with no rounds. Otherwise
        // three rounds give 89 + 30 = 119, where the last result lands exactly at column 119.
        var maxLen = mode == TrfWriteMode.Full ? 91 + Math.Max(nRounds, 1) * 10 : 89 + nRounds * 10;
        var buf = new char[maxLen];
        for (var i = 0; i < maxLen; i++) buf[i] = ' ';
        TrfText.Put(buf, 1, "001");
        TrfText.PutRight(buf, 5, 4, p.StartNo.ToString());
        if (!string.IsNullOrEmpty(p.Title)) TrfText.Put(buf, 11, p.Title.Length > 3 ? p.Title[..3] : p.Title);
        TrfText.Put(buf, 15, p.Name);
        if (p.Rating > 0) TrfText.PutRight(buf, 49, 4, p.Rating.ToString());
        // FIDE id and birth date are written only in Full mode. Sex and federation are never
        // written by this method.
        if (mode == TrfWriteMode.Full)
        {
            if (!string.IsNullOrEmpty(p.FideId)) TrfText.Put(buf, 58, p.FideId.Length > 11 ? p.FideId[..11] : p.FideId);
            if (!string.IsNullOrEmpty(p.BirthDate)) TrfText.Put(buf, 70, p.BirthDate);   // YYYY/MM/DD
        }
        TrfText.PutRight(buf, 81, 4, p.Points.ToString("0.0", CultureInfo.InvariantCulture));
        TrfText.PutRight(buf, 86, 4, p.Rank.ToString());
        for (var i = 0; i < nRounds; i++)
        {
            var pos = 92 + i * 10;
            var r = p.Rounds[i];
            if (r.OpponentStartNo > 0) TrfText.PutRight(buf, pos, 4, r.OpponentStartNo.ToString());
            else TrfText.Put(buf, pos, "0000");
            TrfText.Put(buf, pos + 5, r.Color.ToString());
            TrfText.Put(buf, pos + 7, r.Result.ToString());
        }
        return new string(buf);
    }
}
