/*
 * Turns fixed-column TRF16 tournament report text into a tournament with players, rounds and
 * pairings, plus header metadata, declared points and ranks, and a list of warnings. ParseFile and
 * ParseBytes choose UTF-8 when a byte order mark is present and Latin-1 otherwise, then call
 * Parse, which checks the license feature before running ParseCore. The validation entry points go
 * straight to ParseCore without that check. ParseCore routes each line by its first three
 * characters to small record parsers that fill a TrfHeader or collect raw player rows. It then
 * builds the player objects, rebuilds each round's pairings from the per-player cells, and hands
 * the result to TournamentService. Most malformed records add a warning and are skipped rather
 * than stopping the import.
 */
using System.Globalization;
using System.Text;
using Pribeno.Core.Fide;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;

namespace Pribeno.Core.Services;

/// <summary>
/// Import-Parser für FIDE-TRF16-Dateien (Anhang C der offiziellen Spezifikation).
///
/// Der Import liest die Identifizierungssätze, die Header-Codes sowie die Spieler-, Team-, Freilos-,
/// Beschleunigungs- und Verbotene-Paarungen-Sätze.
/// Der Importpfad ist tolerant: ungültige Einträge verwirft er mit Warnung, gültige werden importiert.
/// </summary>
public static class TrfImportService
{
    // Interne 0-basierte Spaltenpositionen im Spielersatz (Anhang C).
    private const int Start = 4;    // Startnummer / Pairing-Nummer
    private const int Title = 10;   // FIDE-Titel
    private const int Name = 14;    // Name
    /// <summary>
    /// The rating is read as 4 columns from here; a missing or unparsable value becomes 0 and later
    /// turns into "no rating".
    /// </summary>
    private const int Rating = 48;  // Rating (4 Stellen)
    private const int FideNo = 57;  // FIDE-ID
    private const int Bday = 69;    // Geburtsdatum
    /// <summary>
    /// Declared points are read as 4 columns from here, and the rank as 4 columns starting 5
    /// columns later, at column 85.
    /// </summary>
    private const int PointNo = 80; // Punkte

    /// <summary>Liest eine TRF-Datei von Disk, ermittelt die Codepage per BOM (Fallback ISO-8859-1).</summary>
    public static TrfImportResult ParseFile(string path)
    {
        var data = File.ReadAllBytes(path);
        return ParseBytes(data);
    }

    /// <summary>
    /// If a caller passes an encoding, byte order mark detection is skipped and that encoding is
    /// used as given.
    /// </summary>
    public static TrfImportResult ParseBytes(byte[] data, Encoding? enc = null)
    {
        if (enc == null)
        {
            // The byte sequence EF BB BF marks UTF-8. Latin-1 maps every byte to a character, so
            // decoding cannot fail on arbitrary input.
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                enc = Encoding.UTF8;
            else
                enc = Encoding.Latin1;
        }

        // Encoding.GetString keeps a leading U+FEFF, so it is trimmed here. Otherwise the first
        // line's three-character record code would not match any case.
        return Parse(enc.GetString(data).TrimStart('\uFEFF'));
    }

    /// <summary>
    /// Unlike Parse, this does not consult the license service.
    /// </summary>
    public static TrfImportResult ParseForValidation(string trfText)
    {
        return ParseCore(trfText);
    }

    public static TrfImportResult ParseFileForValidation(string path)
    {
        var data = File.ReadAllBytes(path);
        // This repeats the byte order mark rule from ParseBytes, so both paths decode a file the
        // same way.
        var enc = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF
            ? Encoding.UTF8 : Encoding.Latin1;
        return ParseCore(enc.GetString(data).TrimStart('\uFEFF'));
    }

    /// <summary>
    /// Parst den TRF16-Inhalt. Erzeugt <see cref="TournamentService"/> intern für die Nacherzeugung
    /// fehlender Scores/Farben (verborgen — keine erzwungene DI).
    /// </summary>
    public static TrfImportResult Parse(string trfText)
    {
        LicenseService license = LicenseService.Instance;
        // When the TrfImport feature is not enabled, the exception is thrown before any text is
        // parsed.
        if (!license.IsFeatureEnabled(Feature.TrfImport))
            throw new LicenseViolationException(Feature.TrfImport, LicenseViolationReason.NotLicensed);
        return ParseCore(trfText);
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  TRF16-Parser (Anhang C) — zentrale Protokollkenntnis für den Import.
    // ═══════════════════════════════════════════════════════════════════════

    private static TrfImportResult ParseCore(string trfText)
    {
        // These three collections are filled during the line pass and read afterwards. The header
        // also receives teams, byes, accelerations and forbidden pairs.
        var warnings = new List<TrfImportWarning>();
        var header = new TrfHeader();
        var rawPlayers = new List<RawPlayer>();

        // CRLF and lone CR are both normalised to LF, so files from any platform split the same
        // way. Blank lines, including a trailing one, are dropped by the length check below.
        foreach (var rawLine in trfText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (rawLine.Length < 3) continue;
            var kind = rawLine[..3];
            if (kind == TRF16.StartOfEntryLine) continue;
            // The body starts at column 4, after the three-character code and one separator
            // column. For example, "012 Open" gives the body "Open", and a line of length 3 or 4
            // gives an empty body.
            var body = rawLine.Length <= 4 ? "" : rawLine[4..];

            switch (kind)
            {
                // ── Identifizierung (Anhang C) ──
                case TRF16.NameOfTournament:           header.Name = body.Trim().NullIfEmpty(); break;
                case TRF16.City:                       header.City = body.Trim().NullIfEmpty(); break;
                case TRF16.Federation:                 header.Federation = body.Trim().NullIfEmpty(); break;
                // ParseDate receives the whole line and cuts the same column-4 offset itself.
                case TRF16.StartDate:                  header.StartDate = ParseDate(rawLine); break;
                case TRF16.EndDate:                    header.EndDate = ParseDate(rawLine); break;
                case TRF16.ChiefArbiter:               header.Arbiter = body.Trim().NullIfEmpty(); break;
                // ── Header-Codes (Anhang C) ──
                case TRF16.NumberOfPlayers:            header.DeclaredPlayers = ParseInt(body) ?? 0; break;
                case TRF16.NumberOfTeams:              header.DeclaredTeams = ParseInt(body) ?? 0; break;
                // An unparsable value keeps the current round count instead of clearing it.
                case TRF16.RoundsNo:                   header.NumberOfRounds = ParseInt(body) ?? header.NumberOfRounds; break;
                case TRF16.Tour_rule1:
                    // Only the prefix is compared, ignoring case. Any other text leaves the
                    // first-round color rule unchanged.
                    if (body.Trim().ToUpperInvariant().StartsWith("BLACK1"))
                        header.FirstRoundColor = FirstRoundColorRule.Black;
                    else if (body.Trim().ToUpperInvariant().StartsWith("WHITE1"))
                        header.FirstRoundColor = FirstRoundColorRule.White;
                    break;
                case TRF16.Pairing_system_code_characters_word:
                    // A line with no valid pairs yields null and replaces any earlier scoring
                    // system.
                    header.ScoringSystem = ParseScoring(body, warnings);
                    break;
                case TRF16.StartingRank:               header.StartingRankMethod = body.Trim().NullIfEmpty(); break;
                case TRF16.PairingController:          header.PairingController = body.Trim().NullIfEmpty(); break;
                case TRF16.TournamentType:             header.TournamentTypeCode = body.Trim().NullIfEmpty(); break;
                case TRF16.TieBreakDefinition:
                    // Both tie-break codes write the same list, so the last such line wins. The
                    // flag records which of the two codes supplied it.
                    header.TieBreaks = ParseList(body);
                    header.TieBreaksDefineStandings = false;
                    break;
                case TRF16.RankTiebreakDefinition:
                    header.TieBreaks = ParseList(body);
                    header.TieBreaksDefineStandings = true;
                    break;
                case TRF16.TimeSchedule:               header.EncodedTimeControl = body.Trim().NullIfEmpty(); break;
                case TRF16.Board_colour_sequence:      header.BoardColourSequence = body.Trim().NullIfEmpty(); break;
                case TRF16.Team_scoring:               header.TeamScoring = ParseTeamScoring(body, warnings); break;

                // ── Datensätze ──
                case TRF16.TeamStats_Version012:       rawPlayers.Add(ParsePlayer(rawLine, warnings)); break;
                // Legacy team lines carry no pairing number, so teams are numbered by order of
                // appearance, starting at 1.
                case TRF16.TeamStats_Version13:        header.Teams.Add(ParseTeamLegacy(rawLine, header.Teams.Count + 1)); break;
                case TRF16.CompleteTeamStats:          header.Teams.Add(ParseTeam(rawLine)); break;
                case TRF16.Bye:
                    var bye = ParseBye(body, warnings);
                    // ParseBye returns null for invalid records, and those records are not stored.
                    if (bye is not null) header.ByeRecords.Add(bye);
                    break;
                case TRF16.Accelerations:
                    var acc = ParseAcceleration(body, warnings);
                    if (acc is not null)
                    {
                        header.AcceleratedRounds.Add(acc);
                        // Any valid acceleration record also switches the tournament to
                        // accelerated pairing.
                        header.Accelerated = true;
                    }
                    break;
                case TRF16.Forbidden_pair:
                    var fp = ParseForbidden(body, warnings);
                    if (fp is not null) header.ForbiddenPairings.Add(fp);
                    break;

                // Codes without a case of their own land here, including national rating lines.
                default:
                    // Rundenzahl / Farbregel / Beschleunigung / nationale Wertungen
                    if (kind == TRF16.NtuQuantity)
                    {
                        // This count is used only when no positive round count has been set yet.
                        if (header.NumberOfRounds <= 0) header.NumberOfRounds = ParseInt(body) ?? 0;
                    }
                    else if (kind == TRF16.Board_colour_sequence)
                    {
                        var tr = body.Trim().ToLowerInvariant();
                        if (tr.StartsWith("black1")) header.FirstRoundColor = FirstRoundColorRule.Black;
                        else if (tr.StartsWith("white1")) header.FirstRoundColor = FirstRoundColorRule.White;
                    }
                    else if (kind == TRF16.Acceleration_flag)
                    {
                        // The flag line alone marks the tournament as accelerated, without adding
                        // a round record.
                        header.Accelerated = true;
                    }
                    else if (IsIsoCode(kind))
                    {
                        // Any code of exactly three uppercase letters is read with the player-line
                        // column layout. The row is skipped unless its start number is positive.
                        var start = ParseInt(ReadS(rawLine, 4, 4));
                        if (start is > 0)
                            header.NationalRatings.Add(new TrfNationalRating
                            {
                                Federation       = kind,
                                StartNo          = start.Value,
                                Classification   = ReadS(rawLine, 10, 3).Trim(),
                                Name             = ReadS(rawLine, 14, 33).Trim(),
                                Rating           = ParseInt(ReadS(rawLine, 48, 4)) ?? 0,
                                Origin           = ReadS(rawLine, 53, 3).Trim(),
                                Number           = ReadS(rawLine, 57, 11).Trim()
                            });
                    }
                    break;
            }
        }

        // ── Spieler-Stammdaten ──
        var players = new List<TournamentPlayer>();
        // Players are created in start-number order, and the start number doubles as both Id and
        // StartingRank.
        foreach (var p in rawPlayers.OrderBy(r => r.Id))
        {
            var (last, first) = SplitName(p.Name);
            players.Add(new TournamentPlayer
            {
                Id = p.Id,
                StartingRank = p.Id,
                RatingAtStart = p.RatingJug > 0 ? p.RatingJug : null,
                ColorHistory = "",
                OpponentHistory = "",
                Player = new Player
                {
                    Id = p.Id,
                    LastName = last,
                    FirstName = first,
                    Title =string.IsNullOrWhiteSpace(p.Title) ? null : p.Title,
                    FideRating = p.RatingJug > 0 ? p.RatingJug : null,
                    FideId = string.IsNullOrWhiteSpace(p.FideId) ? null : p.FideId,
                    BirthYear = p.BirthYear
                }
            });
        }
        // The dictionary is keyed by start number. If two player lines share a start number,
        // ToDictionary throws ArgumentException and the import ends.
        var playersById = players.ToDictionary(p => p.StartingRank);

        // ── Runden & Paarungen ──
        int maxRounds = rawPlayers.Count == 0 ? 0 : rawPlayers.Max(r => r.Pairings.Count);
        // The header round count is used when present; otherwise the rebuilt round count fills it
        // in.
        if (header.NumberOfRounds <= 0) header.NumberOfRounds = maxRounds;

        var rounds = new List<Round>();
        // Each round scans players in start-number order. Board numbers therefore follow the
        // lower-numbered side of each game, and matchedPlayerIds stops a game from being added a
        // second time from the opponent's cell.
        for (int rn = 1; rn <= maxRounds; rn++)
        {
            var r = new Round { Id = rn, RoundNumber = rn, Pairings = new List<Pairing>() };
            var matchedPlayerIds = new HashSet<int>();
            int board = 1;

            foreach (var me in rawPlayers.OrderBy(p => p.Id))
            {
                // A player whose pairing list is shorter than this round has no entry for it and
                // is left out.
                if (me.Pairings.Count < rn) continue;
                var myResult = me.Pairings[rn - 1];
                // The player was already placed earlier in this round as someone's opponent. For
                // example, if player 1's cell names 5, player 5's own cell is ignored.
                if (matchedPlayerIds.Contains(me.Id)) continue;

                // An opponent number of 0 or an unparsable one (ParsePairing stores 0) is treated
                // as no opponent.
                if (myResult.OpponentNr <= 0)
                {
                    // Bye / halber Bye
                    matchedPlayerIds.Add(me.Id);
                    // '+', 'F' and 'U' give a full-point bye and 'H' a half-point bye. Any other
                    // code adds no pairing, but the player is still marked as handled.
                    var res = myResult.Result switch { '+' or 'F' or 'U' => GameResult.Bye, 'H' => GameResult.HalfPointBye, _ => (GameResult?)null };
                    if (res is null) continue;
                    r.Pairings.Add(new Pairing
                    {
                        RoundId = rn,
                        BoardNumber = board++,
                        WhitePlayerId = me.Id,
                        WhitePlayer = playersById[me.Id],
                        BlackPlayerId = null,
                        Result = res.Value
                    });
                    continue;
                }

                // An opponent number with no player line adds a warning and no pairing. Only the
                // current player is marked, not the missing opponent.
                if (!playersById.ContainsKey(myResult.OpponentNr))
                {
                    warnings.Add(new TrfImportWarning(rn, me.Id, "Unknown opponent",
                        $"Opponent #{myResult.OpponentNr} is not declared in player list — skipped."));
                    matchedPlayerIds.Add(me.Id);
                    continue;
                }

                // The opponent's raw row is needed so MapResult can inspect the opponent's cell
                // for a double forfeit.
                var opp = rawPlayers.First(p => p.Id == myResult.OpponentNr);
                // Only 'w' makes this player white. 'b', '-' or any other color letter puts them
                // on black.
                bool meIsWhite = myResult.Color == 'w';
                int whiteId = meIsWhite ? me.Id : myResult.OpponentNr;
                int blackId = meIsWhite ? myResult.OpponentNr : me.Id;
                // The result is taken from this player's cell alone. The opponent's cell is
                // consulted only in the '-' case.
                var result = MapResult(me, myResult, opp, rn, warnings);

                r.Pairings.Add(new Pairing
                {
                    RoundId = rn,
                    BoardNumber = board++,
                    WhitePlayerId = whiteId,
                    WhitePlayer = playersById[whiteId],
                    BlackPlayerId = blackId,
                    BlackPlayer = playersById[blackId],
                    Result = result
                });

                matchedPlayerIds.Add(me.Id);
                // Marking both sides ensures the opponent's own cell for this round is skipped
                // later in the scan.
                matchedPlayerIds.Add(myResult.OpponentNr);
            }
            rounds.Add(r);
        }

        // The mode is always Swiss. CurrentRound is the number of rounds found in the pairing
        // data, which can be less than TotalRounds from the header.
        var tourney = new Tournament
        {
            Name = header.Name ?? "Importiertes Turnier",
            Location = header.City,
            Mode = TournamentMode.Swiss,
            TotalRounds = header.NumberOfRounds,
            CurrentRound = maxRounds,
            FirstRoundColor = header.FirstRoundColor,
            AcceleratedPairing = header.Accelerated,
            Rounds = rounds
        };

        if (header.StartDate != null)
            tourney.StartDate = header.StartDate.Value;

        // Scores & Farben nachberechnen
        var svc = new TournamentService();
        // Points from the file are not written into the players. The rebuilt players and rounds go
        // to RecalculateScoresAndColors, and opponent histories are then updated once per round in
        // ascending order.
        svc.RecalculateScoresAndColors(players, rounds);
        foreach (var rnd in rounds)
            svc.UpdateOpponentHistory(rnd.Pairings, players);

        // Deklarierte Punkte und Ränge aus der Datei
        var declaredResults = new Dictionary<int, TrfDeclaredResult>();
        // Declared points and ranks are kept separately, keyed by start number, so callers can
        // compare them with the recalculated scores. Rows with a start number of 0 or less are
        // left out.
        foreach (var row in rawPlayers)
            if (row.Id > 0)
                declaredResults[row.Id] = new TrfDeclaredResult(row.MatchPointsDeclared, row.Rank);

        return new TrfImportResult
        {
            Tournament = tourney,
            Players    = players,
            Rounds     = rounds,
            Warnings   = warnings,
            Header     = header,
            DeclaredResults = declaredResults
        };
    }

    /// <summary>TRF16-Spieler-Rohdaten (Anhang C, Satz 001). <c>Id</c> entspricht der Startnummer.</summary>
    private sealed class RawPlayer
    {
        /// <summary>
        /// This is 0 when the start-number field cannot be parsed.
        /// </summary>
        public int Id;
        public string Name = "";
        public string Title = "";
        /// <summary>
        /// This is 0 when the rating field is empty or not numeric.
        /// </summary>
        public int RatingJug;
        public string FideId = "";
        public int? BirthYear;
        /// <summary>
        /// Round n is stored at index n-1. The list ends at the first empty or unreadable cell.
        /// </summary>
        public List<TrfResult> Pairings = new();
        /// <summary>
        /// This stays null when the points field is not a number in invariant format.
        /// </summary>
        public double? MatchPointsDeclared;
        public int? Rank;
    }

    /// <summary>Paarungseintrag einer Runde: Gegner-Startnummer, Farbe und Ergebniskennzeichen.</summary>
    private struct TrfResult
    {
        public int OpponentNr;
        /// <summary>
        /// The color is lowercase 'w' or 'b', '-' when the cell had no color, or another lowercase
        /// letter as written.
        /// </summary>
        public char Color;
        /// <summary>
        /// A blank result or 'X' is stored as a space. Other characters keep the case they had in
        /// the file.
        /// </summary>
        public char Result;
    }

    /// <summary>
    /// The fixed header fields are read with ReadS, so a short line gives empty or null fields
    /// instead of throwing.
    /// </summary>
    private static RawPlayer ParsePlayer(string line, List<TrfImportWarning> warnings)
    {
        var p = new RawPlayer
        {
            Id = ParseInt(ReadS(line, Start, 4)) ?? 0,
            Title = ReadS(line, Title, 3).Trim(),
            Name = ReadS(line, Name, 33).Trim(),
            RatingJug = ParseInt(ReadS(line, Rating, 4)) ?? 0,
            FideId = ReadS(line, FideNo, 11).Trim(),
            BirthYear = ParseBirthYear(ReadS(line, Bday, 10)),
            MatchPointsDeclared = TryDouble(ReadS(line, PointNo, 4), out double mp) ? mp : null,
            Rank = ParseInt(ReadS(line, PointNo + 5, 4))
        };

        // Paarungsteil ab Spalte 89, je Runde 10 Spalten mit Gegner-Startnummer, Farbe und Ergebniskennzeichen
        for (int col = 89; col + 8 <= line.Length; col += 10)
        {
            // A cell is read only while at least 8 columns remain, so the last cell may be shorter
            // than 10. For a line of length 107, cells start at 89 and 99, and the second is 8
            // columns wide.
            var pr = ParsePairing(line.Substring(col, Math.Min(10, line.Length - col)));
            // The first empty or unreadable cell ends the list, so any cells after it are ignored.
            if (pr is null) break;
            p.Pairings.Add(pr.Value);
        }
        return p;
    }

    /// <summary>
    /// Paarungsteil einer Runde: Gegnerstartnummer, Farbe "w"/"b" oder "-" für Freilose
    /// und Ergebniskennzeichen. Eine leere Zelle beendet die Paarungsliste.
    /// </summary>
    private static TrfResult? ParsePairing(string cell)
    {
        // The cell is split on whitespace. For example, "  12 w 1" gives opponent 12, color 'w'
        // and result '1'.
        var t = cell.TrimEnd();
        if (t.Trim().Length == 0) return null;
        var parts = t.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return null;
        // A non-numeric opponent token becomes 0, which the round builder treats as no opponent.
        int opp = int.TryParse(parts[0], out var o) ? o : 0;
        var c = char.ToLowerInvariant(parts[1][0]);
        char r = parts.Length >= 3 ? parts[2][0] : ' ';
        // With only two tokens, a second token other than w, b or d is taken as the result. For
        // example, "0 H" becomes opponent 0, color '-' and result 'H'.
        if (parts.Length == 2 && parts[1].Length >= 1 && "wbd".IndexOf(c) < 0)
        {
            // Nur Startnummer und Ergebniskennzeichen, ohne Farbe
            r = parts[1][0];
            c = '-';
        }
        // A result of 'X' or 'x' is turned into a space.
        return new TrfResult { OpponentNr = opp, Color = c, Result = char.ToUpperInvariant(r) == 'X' ? ' ' : r };
    }

    /// <summary>
    /// The result code is judged from this player's side and converted to a white/black outcome
    /// using the player's own color.
    /// </summary>
    private static GameResult MapResult(RawPlayer me, TrfResult myR, RawPlayer opp, int round, List<TrfImportWarning> warnings)
    {
        char code = myR.Result;
        bool selfIsWhite = myR.Color == 'w';

        // Codes are matched in lowercase, so 'W', 'L' and 'D' behave like '1', '0' and '='.
        switch (char.ToLowerInvariant(code))
        {
            // Partie gewonnen -> der eigene Spieler gewinnt, egal welche Farbe
            case '1':
            case 'w':
                return selfIsWhite ? GameResult.WhiteWins : GameResult.BlackWins;
            // Partie verloren -> der Gegner gewinnt
            case '0':
            case 'l':
                return selfIsWhite ? GameResult.BlackWins : GameResult.WhiteWins;
            case '=':
            case 'd':
                return GameResult.Draw;
            case '+':
                // Kampfloser Sieg des eigenen Spielers
                return selfIsWhite ? GameResult.WhiteWinsForfeit : GameResult.BlackWinsForfeit;
            // For example, white with '-' against an opponent whose cell also holds '-' gives
            // BothLoseForfeit. If the opponent holds '+', the result is BlackWinsForfeit.
            case '-':
                // Kampflose Niederlage; hat auch der Gegner '-', verlieren beide
                char oppR = round - 1 < opp.Pairings.Count ? char.ToLowerInvariant(opp.Pairings[round - 1].Result) : ' ';
                if (oppR == '-') return GameResult.BothLoseForfeit;
                return selfIsWhite ? GameResult.BlackWinsForfeit : GameResult.WhiteWinsForfeit;
            // A blank result (a space) also reaches this branch, adds a warning and is recorded as
            // a draw.
            default:
                warnings.Add(new TrfImportWarning(round, me.Id, "Unknown result code",
                    $"Unknown result code '{code}' — assumed Draw."));
                return GameResult.Draw;
        }
    }

    /// <summary>
    /// For example, "A, ,B" gives ["A", "B"]; entries are trimmed and empty ones dropped.
    /// </summary>
    private static List<string> ParseList(string body) =>
        body.Split(',')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

    /// <summary>
    /// Only ASCII capital letters count, so lowercase or digit codes are never read as national
    /// rating lines.
    /// </summary>
    private static bool IsIsoCode(string code) => code.Length == 3 && code.All(c => c >= 'A' && c <= 'Z');

    /// <summary>
    /// The body is read as code/value token pairs, and only the first character of each code token
    /// is used. For example, "W 1.0 D 0.5" gives W=1 and D=0.5. A trailing unpaired token is
    /// ignored, and a repeated code keeps the later value.
    /// </summary>
    private static TrfScoringSystem? ParseScoring(string body, List<TrfImportWarning> warnings)
    {
        var ss = new TrfScoringSystem();
        var parts = body.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < parts.Length; i += 2)
        {
            char code = char.ToUpperInvariant(parts[i][0]);
            if ("WDLAXZHPGUBFNMSEICV".IndexOf(code) < 0 || !TryDouble(parts[i + 1], out double val))
                warnings.Add(new TrfImportWarning(null, null, "Invalid point description",
                    $"Invalid scoring entry in header: {parts[i]} {parts[i + 1]}"));
            else
                ss.Points[code] = val;
        }
        // Null is returned when no pair was valid.
        return ss.Points.Count > 0 ? ss : null;
    }

    /// <summary>
    /// Token pairs are accepted only for the keys MP, GP and BP (any case) with an
    /// invariant-culture number. A repeated key keeps the later value.
    /// </summary>
    private static TrfTeamScoring? ParseTeamScoring(string body, List<TrfImportWarning> warnings)
    {
        var tsc = new TrfTeamScoring();
        var parts = body.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < parts.Length; i += 2)
        {
            var key = parts[i].ToUpperInvariant();
            if ((key == "MP" || key == "GP" || key == "BP") && TryDouble(parts[i + 1], out double val))
                tsc.Points[key] = val;
            else
                warnings.Add(new TrfImportWarning(null, null, "Invalid point description",
                    $"Invalid team result entry in header: {parts[i]} {parts[i + 1]}"));
        }
        return tsc.Points.Count > 0 ? tsc : null;
    }

    /// <summary>
    /// The name is read from columns 4–35. Member start numbers are then read as 4-column fields
    /// every 5 columns from column 36, and non-positive or unparsable ones are skipped.
    /// </summary>
    private static TrfTeam ParseTeamLegacy(string line, int pairingNo)
    {
        var team = new TrfTeam { PairingNumber = pairingNo, Name = ReadS(line, 4, 32).Trim(), FromLegacy013 = true };
        for (int col = 36; col + 1 <= line.Length; col += 5)
        {
            var id = ParseInt(ReadS(line, col, 4));
            if (id is > 0) team.PlayerIds.Add(id.Value);
        }
        return team;
    }

    /// <summary>
    /// The team fields sit at fixed columns. Numbers that cannot be parsed become 0, and member
    /// start numbers begin at column 73 in 5-column steps.
    /// </summary>
    private static TrfTeam ParseTeam(string line)
    {
        var team = new TrfTeam
        {
            PairingNumber  = ParseInt(ReadS(line, 4, 3)) ?? 0,
            Name           = ReadS(line, 8, 32).Trim(),
            Nickname       = ReadS(line, 41, 5).Trim(),
            StrengthFactor = ParseInt(ReadS(line, 47, 6)) ?? 0,
            MatchPoints    = TryDouble(ReadS(line, 54, 6).Trim(), out double mp) ? mp : 0,
            GamePoints     = TryDouble(ReadS(line, 61, 6).Trim(), out double gp) ? gp : 0,
            Rank           = ParseInt(ReadS(line, 68, 3)) ?? 0
        };
        for (int col = 73; col + 1 <= line.Length; col += 5)
        {
            var id = ParseInt(ReadS(line, col, 4));
            if (id is > 0) team.PlayerIds.Add(id.Value);
        }
        return team;
    }

    /// <summary>
    /// The expected form is a one-letter type, a round number and then start numbers. For example,
    /// "H 3 5 7" gives type H, round 3 and players 5 and 7.
    /// </summary>
    private static TrfByeRecord? ParseBye(string body, List<TrfImportWarning> warnings)
    {
        var parts = body.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || parts[0].Length != 1 ||
            "PHFURZDC".IndexOf(char.ToUpperInvariant(parts[0][0])) < 0)
        {
            warnings.Add(new TrfImportWarning(null, null, "Invalid bye record", $"Invalid bye record: {body.Trim()}."));
            return null;
        }
        var r = new TrfByeRecord { Type = char.ToUpperInvariant(parts[0][0]), RoundNumber = ParseInt(parts[1]) ?? 0 };
        for (int k = 2; k < parts.Length; k++)
        {
            var id = ParseInt(parts[k]);
            if (id is > 0) r.Ids.Add(id.Value);
        }
        // A record with a round number of 0 or less is dropped without a warning.
        return r.RoundNumber > 0 ? r : null;
    }

    /// <summary>
    /// Six tokens are required: match points, game points, first round, last round, first id and
    /// last id. Only the two point values are checked; unparsable round or id tokens become 0, and
    /// extra tokens are ignored.
    /// </summary>
    private static TrfAcceleration? ParseAcceleration(string body, List<TrfImportWarning> warnings)
    {
        var parts = body.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 6 || !TryDouble(parts[0], out double mp) || !TryDouble(parts[1], out double gp))
        {
            warnings.Add(new TrfImportWarning(null, null, "Invalid acceleration record", $"Invalid acceleration record: {body.Trim()}."));
            return null;
        }
        return new TrfAcceleration
        {
            MatchPoints = mp,
            GamePoints  = gp,
            FirstRound  = ParseInt(parts[2]) ?? 0,
            LastRound   = ParseInt(parts[3]) ?? 0,
            FirstId     = ParseInt(parts[4]) ?? 0,
            LastId      = ParseInt(parts[5]) ?? 0
        };
    }

    /// <summary>
    /// The expected form is first round, last round, then two or more start numbers.
    /// </summary>
    private static TrfForbiddenPairing? ParseForbidden(string body, List<TrfImportWarning> warnings)
    {
        var parts = body.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4)
        {
            warnings.Add(new TrfImportWarning(null, null, "Invalid verboten_Paaren-Record", $"Invalid verboten_Paaren-Record: {body.Trim()}."));
            return null;
        }
        var f = new TrfForbiddenPairing { FirstRound = ParseInt(parts[0]) ?? 0, LastRound = ParseInt(parts[1]) ?? 0 };
        for (int k = 2; k < parts.Length; k++)
        {
            var id = ParseInt(parts[k]);
            if (id is > 0) f.Ids.Add(id.Value);
        }
        // If fewer than two positive start numbers remain, the record is dropped without a
        // warning.
        return f.Ids.Count >= 2 ? f : null;
    }

    /// <summary>
    /// Invariant culture means "0.5" parses on any system while "0,5" does not.
    /// </summary>
    private static bool TryDouble(string s, out double d) =>
        double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out d);

    // ---------------- Helpers ----------------

    private static string? NullIfEmpty(this string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// The substring is clipped to the end of the line, so fields beyond a short line come back
    /// empty instead of throwing. For example, ReadS(line, 48, 4) on a 50-character line returns 2
    /// characters.
    /// </summary>
    private static string ReadS(string line, int startCol, int len)
    {
        if (startCol >= line.Length) return "";
        return line.Substring(startCol, Math.Min(len, line.Length - startCol));
    }

    /// <summary>
    /// Blank or non-numeric text gives null, which callers replace with a default through ??.
    /// </summary>
    private static int? ParseInt(string s)
    {
        if (!int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return null;
        return v;
    }

    private static int? ParseBirthYear(string s)
    {
        var t = s.Trim();
        // Only the first four characters are used, so a field starting with "1987" gives 1987.
        // Years outside the open range 1900 to 2100 become null.
        if (t.Length >= 4 && int.TryParse(t[..4], out int y) && y > 1900 && y < 2100) return y;
        return null;
    }

    private static DateTime? ParseDate(string line)
    {
        // The date is cut from column 4 and must be in a format DateTime.TryParse accepts under
        // invariant culture; otherwise it is null.
        var t = line.Length <= 4 ? "" : line[4..];
        return DateTime.TryParse(t.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : null;
    }

    private static (string Last, string First) SplitName(string name)
    {
        // Text before the first comma becomes the last name and the rest the first name, so any
        // further commas stay in the first name. A name without a comma becomes the last name
        // only.
        int comma = name.IndexOf(',');
        if (comma < 0) return (name.Trim(), "");
        return (name[..comma].Trim(), name[(comma + 1)..].Trim());
    }
}
