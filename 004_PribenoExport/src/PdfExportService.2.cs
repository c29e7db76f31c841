/*
 * Renders tournament data as A4 PDF files with QuestPDF: a full report, pairing sheets for one
 * round or all rounds, standings, a cross table, a player list, team pairings and team standings.
 * The static constructor sets the QuestPDF license and tries once to register the bundled fonts,
 * and each page's default text style goes through Family. Each public export runs the PdfExport
 * feature check and then builds a page template whose header, content and footer come from the
 * Compose methods. Every export except Export goes through ExportDocument, which adds a title to
 * the header and lets the caller fill a spaced column. Tables share HeaderCell and CellBase for
 * borders and padding, and cells are placed left to right, so each row must add exactly as many
 * cells as its table defines columns.
 */
using Pribeno.Core.Models;
using Pribeno.Core.Licensing;
using System.Reflection;
using System.Text.Json;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Pribeno.Export.Localization;

namespace Pribeno.Export;

public static class PdfExportService
{
    /// <summary>
    /// Shared palette for text, rules and borders, passed to QuestPDF as hex color strings.
    /// </summary>
    private const string ColBgDark     = "#0D1113";
    private const string ColGold       = "#C9A24A";
    private const string ColGoldDark   = "#826C44";
    private const string ColGray       = "#555555";
    private const string ColGrayMid    = "#808080";

    // ── Bundled font family name (resolved at first use) ──────────────────────
    // Register bundled fonts once at class-init time; fall back to null if the
    // assembly resource is missing. Null means QuestPDF uses its default font.

    private static readonly string? BundledFontFamily;

    /// <summary>
    /// Runs once before the first use of any member, so the license is set and fonts are registered
    /// before Export or ExportDocument builds a document. BundledFontFamily stays null when any
    /// font step fails, and Family then leaves styles unchanged.
    /// </summary>
    static PdfExportService()
    {
        // Set the QuestPDF license before any document is created.
        QuestPDF.Settings.License = LicenseType.Professional;

        BundledFontFamily = TryRegisterBundledFonts() ? "DejaVu Sans" : null;
    }

    /// <summary>
    /// Registers the three DejaVu Sans TTF variants bundled in Resources/Fonts.
    /// Returns true on success; false if any resource is missing.
    /// </summary>
    private static bool TryRegisterBundledFonts()
    {
        // Any exception while reading or registering a font becomes false, so a bad font resource
        // does not stop the class from initialising. Fonts registered earlier in the loop are not
        // removed, but the family name is then not applied.
        try
        {
            var asm = typeof(PdfExportService).Assembly;
            var resources = new[]
            {
                "Pribeno.Export.Resources.Fonts.DejaVuSans.ttf",
                "Pribeno.Export.Resources.Fonts.DejaVuSans-Bold.ttf",
                "Pribeno.Export.Resources.Fonts.DejaVuSans-Oblique.ttf",
            };
            foreach (var name in resources)
            {
                // Each stream is disposed at the end of its loop pass, after RegisterFont has read
                // it.
                using var stream = asm.GetManifestResourceStream(name);
                // One missing resource ends the method with false even if earlier variants were
                // registered; the regular, bold and oblique files are checked in that order.
                if (stream is null) return false;
                FontManager.RegisterFont(stream);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private const string LogoResourceName = "Pribeno.Export.Resources.LogoExport.png";

    // Lazy-cached PNG logo bytes.
    private static byte[]? _logoBytes;
    /// <summary>
    /// Set before loading is attempted, so a missing resource or a failed read is tried only once.
    /// Later calls return null without touching the assembly again.
    /// </summary>
    private static bool _logoLoaded;

    private static byte[]? LogoBytes
    {
        get
        {
            if (!_logoLoaded)
            {
                _logoLoaded = true;
                try
                {
                    // A null stream means the resource is not embedded; _logoBytes then stays null
                    // and the header leaves out the logo box.
                    using var stream = typeof(PdfExportService).Assembly.GetManifestResourceStream(LogoResourceName);
                    if (stream is not null)
                    {
                        using var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        // The bytes are copied into an array so the stream can be disposed and the
                        // same array reused for every page header in every document.
                        _logoBytes = ms.ToArray();
                    }
                }
                catch { }
            }
            return _logoBytes;
        }
    }

    /// <summary>
    /// Applies the bundled font family to a text style if it was successfully
    /// registered; otherwise returns the style unchanged (QuestPDF's default).
    /// </summary>
    private static TextStyle Family(TextStyle s) =>
        BundledFontFamily is null ? s : s.FontFamily(BundledFontFamily);

    /// <summary>
    /// Builds the full tournament report: the header with no title suffix, the participant table,
    /// then one result table per round, and the footer. Standings are printed in the order given.
    /// </summary>
    public static void Export(
        Tournament tournament,
        List<TournamentPlayer> standings,
        List<Round> rounds,
        string filePath)
    {
        // The feature check runs before any document is built or any file is written.
        LicenseService.Instance.RequireFeature(Feature.PdfExport);

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                // Base text style for the page: Family adds the bundled font only when
                // registration succeeded.
                page.DefaultTextStyle(s => Family(s).FontSize(9).FontColor(ColBgDark));

                // The header and footer repeat on every page the content spills onto, and the
                // content flows over as many A4 pages as the standings and rounds need.
                page.Header().Element(c => ComposeTournamentHeader(c, tournament));
                page.Content().Element(c => ComposeStandingsTable(c, standings, rounds));
                page.Footer().Element(ComposeFooter);
            });
        }).GeneratePdf(filePath);
    }

    // ── Tournament header (Metadata) ──────────────────────────────────────────

    private static void ComposeTournamentHeader(
        IContainer container, Tournament tournament, string? docTitle = null)
    {
        // With docTitle null, as from Export, the title is the tournament name alone;
        // ExportDocument passes its title, which is appended after ExportStrings.Separator.
        container.Column(col =>
        {
            // Logo row — title + metadata + embedded logo
            col.Item().Row(row =>
            {
                // The text column takes all the width left after the optional 44-point logo item.
                row.RelativeItem(1).Column(textCol =>
                {
                    // Document title: tournament name + optional suffix
                    textCol.Item()
                        .DefaultTextStyle(s => s.FontSize(16).Bold().FontColor(ColBgDark))
                        .Text(docTitle is null
                            ? tournament.Name
                            : tournament.Name + ExportStrings.Separator + docTitle);

                    // Place falls back to ExportStrings.Dash when Location is null; the start date
                    // uses the shared date-only format.
                    var meta = $"{ExportStrings.T(ExportStrings.Place)}: {tournament.Location ?? ExportStrings.Dash}  ·  {tournament.StartDate.ToString(ExportStrings.DateOnlyFormat)}";

                    // The chief arbiter part is added only when Arbiter has visible characters, so
                    // a null, empty or whitespace name leaves no dangling separator.
                    if (!string.IsNullOrWhiteSpace(tournament.Arbiter))
                        meta = meta + "  ·  " + ExportStrings.T(ExportStrings.ChiefArbiter) + ": " + tournament.Arbiter;

                    // Mode text goes through GetTournamentModeText, so only Swiss is localised and
                    // other modes print their enum name.
                    meta = meta + "  ·  " + ExportStrings.T(ExportStrings.Mode) + ": " + GetTournamentModeText(tournament.Mode);

                    textCol.Item().PaddingTop(2)
                        .DefaultTextStyle(s => s.FontSize(9).FontColor(ColGray))
                        .Text(meta);
                });
                // The logo box is added only when embedded bytes were found; FitArea scales the
                // image to fit inside the 44 by 34 point box while keeping its proportions.
                if (LogoBytes is { } logoBytes)
                    row.ConstantItem(44).AlignRight().AlignTop()
                        .Height(34)
                        .Image(logoBytes)
                        .FitArea();
            });

            // A gold rule under the title block, then a fixed 6-point gap before the page content.
            col.Item()
                .PaddingTop(6)
                .LineHorizontal(1.5f)
                .LineColor(ColGold);

            col.Item().Height(6);
        });
    }

    // ── Participant list followed by the results of every round ──────────────

    private static void ComposeStandingsTable(
        IContainer container, List<TournamentPlayer> standings, List<Round> rounds)
    {
        // The participant list comes first, then one block per round sorted by RoundNumber,
        // whatever order the rounds list has; Spacing puts 14 points between all these blocks.
        container.Column(col =>
        {
            col.Spacing(14);

            col.Item().Element(c => ComposeParticipantList(c, standings));

            foreach (var round in rounds.OrderBy(r => r.RoundNumber))
                col.Item().Element(c => ComposeRoundTable(c, round));
        });
    }

    /// <summary>
    /// Participant list heading followed by the participant table.
    /// </summary>
    private static void ComposeParticipantList(
        IContainer container, List<TournamentPlayer> standings)
    {
        // A heading in the section style above the participant table.
        container.Column(col =>
        {
            col.Item()
                .PaddingBottom(4)
                .DefaultTextStyle(s => s.FontSize(13).SemiBold().FontColor(ColGoldDark))
                .Text(ExportStrings.T(ExportStrings.ParticipantList));

            col.Item().Element(c => ComposeParticipantTable(c, standings));
        });
    }

    /// <summary>
    /// Columns: rank, title, full name, club, rating, points and tiebreaks.
    /// </summary>
    private static void ComposeParticipantTable(
        IContainer container, List<TournamentPlayer> standings)
    {
        // Nine columns, nine header texts and nine Cell calls per player must stay in step. Cells
        // are placed left to right, so a missing or extra cell would shift every later row.
        container.Table(table =>
        {
            table.ColumnsDefinition(cols =>
            {
                cols.ConstantColumn(22);    // Rang
                cols.ConstantColumn(28);    // Titel
                cols.RelativeColumn(3);     // Name
                cols.RelativeColumn(2.5f);  // Verein
                cols.ConstantColumn(32);    // Wertzahl
                cols.ConstantColumn(28);    // Punkte
                cols.ConstantColumn(32);    // Buchholz (Streichwertung)
                cols.ConstantColumn(38);    // Buchholz
                cols.ConstantColumn(32);    // Sonneborn-Berger
            });

            // A table header repeats at the top of each page when the table breaks across pages.
            table.Header(header =>
            {
                foreach (var text in new[]
                {
                    ExportStrings.T(ExportStrings.Rank),
                    ExportStrings.T(ExportStrings.Title),
                    ExportStrings.T(ExportStrings.PlayerName),
                    ExportStrings.T(ExportStrings.ClubColumn),
                    ExportStrings.Dwz,
                    ExportStrings.T(ExportStrings.Points),
                    ExportStrings.T(ExportStrings.BuchholzCut1),
                    ExportStrings.T(ExportStrings.Buchholz),
                    ExportStrings.T(ExportStrings.SonnebornBerger),
                })
                    HeaderCell(header.Cell(), text);
            });

            // Rank is the 1-based position in standings and is not computed from points. The list
            // must already be sorted, and equal scores still get different ranks: for example, two
            // players on 4 points at positions 3 and 4 print 3 and 4.
            int rank = 1;
            foreach (var tp in standings)
            {
                var n = rank++;
                Cell(n.ToString());
                Cell(tp.Player.Title ?? ExportStrings.DashOnly);
                Cell(tp.Player.FullName);
                Cell(tp.Player.Club ?? ExportStrings.DashOnly);
                // A missing start rating prints ExportStrings.Dash, while a missing title or club
                // prints ExportStrings.DashOnly.
                Cell(tp.RatingAtStart?.ToString() ?? ExportStrings.Dash);
                // Points use 0.#, so 4.0 prints as 4 and 3.5 as 3.5; only this column is bold.
                Cell($"{tp.Points:0.#}", bold: true);
                Cell(tp.BuchholzCut1.ToString(ExportStrings.TiebreakFormat));
                Cell(tp.BuchholzFull.ToString(ExportStrings.TiebreakFormat));
                Cell(tp.SonnebornBerger.ToString(ExportStrings.TiebreakFormat));
            }

            // Each call adds exactly one cell in the next free slot, which keeps the row aligned
            // with the nine columns.
            void Cell(string text, bool bold = false)
            {
                // The cast gives the conditional a delegate type; the two untyped lambdas have no
                // common type of their own, and the line would not compile without it.
                var style = bold
                    ? (Func<TextStyle, TextStyle>)(s => s.FontSize(8).Bold())
                    : (s => s.FontSize(8));
                CellBase(table.Cell()).DefaultTextStyle(style).Text(text);
            }
        });
    }

    /// <summary>
    /// Results of one round: board, white, result, black.
    /// Byes are shown with "Bye" in the black slot.
    /// </summary>
    private static void ComposeRoundTable(IContainer container, Round round)
    {
        // Uses RoundWithDate with the number and formatted date when the round has a date,
        // otherwise RoundNumber with just the number; RoundTitle builds the same text for the
        // all-rounds pairing export.
        var dateStr = round.Date.HasValue
            ? ExportStrings.T(ExportStrings.RoundWithDate, new object[] { round.RoundNumber, round.Date.Value.ToString(ExportStrings.DateOnlyFormat) })
            : ExportStrings.T(ExportStrings.RoundNumber, new object[] { round.RoundNumber });

        container.Column(col =>
        {
            col.Item().PaddingBottom(4)
                .DefaultTextStyle(s => s.FontSize(11).SemiBold().FontColor(ColGoldDark))
                .Text(dateStr);

            col.Item().Table(table =>
            {
                table.ColumnsDefinition(cols =>
                {
                    cols.ConstantColumn(30);    // Brett
                    cols.RelativeColumn(1);     // Weiß
                    cols.ConstantColumn(46);    // Ergebnis
                    cols.RelativeColumn(1);     // Schwarz
                });

                table.Header(header =>
                {
                    foreach (var text in new[]
                    {
                        ExportStrings.T(ExportStrings.Board),
                        ExportStrings.T(ExportStrings.White),
                        ExportStrings.T(ExportStrings.Result),
                        ExportStrings.T(ExportStrings.Black),
                    })
                        HeaderCell(header.Cell(), text);
                });

                // Pairings are sorted by BoardNumber, and each adds four cells to match the four
                // defined columns.
                foreach (var pairing in round.Pairings.OrderBy(p => p.BoardNumber))
                {
                    CellBase(table.Cell()).DefaultTextStyle(s => s.FontSize(8))
                        .Text(pairing.BoardNumber.ToString());
                    // A missing white player prints ExportStrings.Dash.
                    CellBase(table.Cell()).DefaultTextStyle(s => s.FontSize(8))
                        .Text(pairing.WhitePlayer?.Player.FullName ?? ExportStrings.Dash);
                    CellBase(table.Cell()).DefaultTextStyle(s => s.FontSize(8).Bold()).AlignCenter()
                        .Text(pairing.Result.ToDisplayString());

                    // IsBye decides the black cell before BlackPlayer is read. A bye shows the
                    // localised bye text in gray even if a black player is set, and a non-bye with
                    // no black player shows the dash.
                    var black = pairing.IsBye
                        ? ExportStrings.T(ExportStrings.Bye)
                        : pairing.BlackPlayer?.Player.FullName ?? ExportStrings.Dash;
                    var blackStyle = pairing.IsBye
                        ? (Func<TextStyle, TextStyle>)(s => s.FontSize(8).FontColor(ColGray))
                        : (s => s.FontSize(8));

                    CellBase(table.Cell()).DefaultTextStyle(blackStyle).Text(black);
                }
            });
        });
    }

    /// <summary>
    /// Pairing table of one round: board, white, rating, result, rating, black.
    /// Missing players are shown as "Bye" in gray.
    /// </summary>
    private static void ComposeHangelist(IContainer container, Round round)
    {
        // Six columns put a rating column beside each player name; this table serves the
        // single-round and all-rounds pairing exports. It does not read IsBye: whichever side has
        // a null player shows the bye text in gray, and that side's rating shows DashOnly.
        container.Table(table =>
        {
            table.ColumnsDefinition(cols =>
            {
                cols.ConstantColumn(32);    // Brett
                cols.RelativeColumn(1);     // Weiß
                cols.ConstantColumn(34);    // Wertzahl Weiß
                cols.ConstantColumn(46);    // Ergebnis
                cols.ConstantColumn(34);    // Wertzahl Schwarz
                cols.RelativeColumn(1);     // Schwarz
            });

            table.Header(header =>
            {
                foreach (var text in new[]
                {
                    ExportStrings.T(ExportStrings.Board),
                    ExportStrings.T(ExportStrings.White),
                    ExportStrings.Dwz,
                    ExportStrings.T(ExportStrings.Result),
                    ExportStrings.Dwz,
                    ExportStrings.T(ExportStrings.Black),
                })
                    HeaderCell(header.Cell(), text);
            });

            foreach (var pairing in round.Pairings.OrderBy(p => p.BoardNumber))
            {
                Cell(pairing.BoardNumber.ToString());
                Cell(pairing.WhitePlayer?.Player.FullName ?? ExportStrings.T(ExportStrings.Bye), gray: pairing.WhitePlayer is null);
                // The two null-conditional steps mean that a missing player and a missing rating
                // both print DashOnly.
                Cell(pairing.WhitePlayer?.RatingAtStart?.ToString() ?? ExportStrings.DashOnly);
                Cell(pairing.Result.ToDisplayString(), center: true, bold: true);
                Cell(pairing.BlackPlayer?.RatingAtStart?.ToString() ?? ExportStrings.DashOnly);
                Cell(pairing.BlackPlayer?.Player.FullName ?? ExportStrings.T(ExportStrings.Bye), gray: pairing.BlackPlayer is null);
            }

            // center, bold and gray can be combined; gray is applied after size and weight, so a
            // bold gray cell is possible.
            void Cell(string text, bool center = false, bool bold = false, bool gray = false)
            {
                var cell = CellBase(table.Cell()).DefaultTextStyle(s =>
                {
                    var style = bold ? s.FontSize(8).Bold() : s.FontSize(8);
                    return gray ? style.FontColor(ColGray) : style;
                });
                if (center) cell = cell.AlignCenter();
                cell.Text(text);
            }
        });
    }

    // ── Footer ────────────────────────────────────────────────────────────────

    private static void ComposeFooter(IContainer container)
    {
        // The left side shows the generation year from DateTime.Now at build time. The right side
        // shows the current and total page numbers, which QuestPDF fills in during layout.
        container.Row(row =>
        {
            row.RelativeItem(1)
                .DefaultTextStyle(s => s.FontSize(7).FontColor(ColGray))
                .Text(ExportStrings.T(ExportStrings.Generated, new object[] { DateTime.Now.ToString(ExportStrings.YearFormat) }));
            row.ConstantItem(60)
                .DefaultTextStyle(s => s.FontSize(7).FontColor(ColGray))
                .AlignRight()
                .Text(text =>
                {
                    text.CurrentPageNumber();
                    text.Span(ExportStrings.PageSeparator);
                    text.TotalPages();
                });
        });
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static void HeaderCell(IContainer cell, string text)
    {
        // Header cells get a heavier gold bottom border and smaller bold text than body cells.
        // They use the same 4 by 3 point padding as CellBase, so header and body text line up.
        cell.BorderBottom(1.25f).BorderColor(ColGold)
            .PaddingHorizontal(4)
            .PaddingVertical(3)
            .DefaultTextStyle(s => s.FontSize(7.5f).Bold().FontColor(ColBgDark))
            .Text(text);
    }

    /// <summary>
    /// The common body cell frame is a thin gray bottom rule plus padding; callers chain text
    /// style, alignment and text onto the returned container.
    /// </summary>
    private static IContainer CellBase(IContainer container) =>
        container
            .BorderBottom(0.5f).BorderColor(ColGrayMid)
            .PaddingHorizontal(4)
            .PaddingVertical(3);

    /// <summary>
    /// Creates a single-page A4 document with the tournament header, the given
    /// content column and the footer.
    /// </summary>
    private static void ExportDocument(
        string filePath,
        Tournament t,
        string docTitle,
        Action<ColumnDescriptor> content)
    {
        // Shared template for the titled exports: it runs the feature check, passes docTitle to
        // the header and gives content a column with 14-point spacing, so callers add their blocks
        // through col.Item(). Long content continues on further pages with the same header and
        // footer.
        LicenseService.Instance.RequireFeature(Feature.PdfExport);

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                page.DefaultTextStyle(s => Family(s).FontSize(9).FontColor(ColBgDark));

                page.Header().Element(c => ComposeTournamentHeader(c, t, docTitle));
                page.Content().Column(col =>
                {
                    col.Spacing(14);
                    content(col);
                });
                page.Footer().Element(ComposeFooter);
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Same wording as the round heading in ComposeRoundTable: with a date when Date is set, number
    /// only otherwise.
    /// </summary>
    private static string RoundTitle(Round round) =>
        round.Date.HasValue
            ? ExportStrings.T(ExportStrings.RoundWithDate, new object[] { round.RoundNumber, round.Date.Value.ToString(ExportStrings.DateOnlyFormat) })
            : ExportStrings.T(ExportStrings.RoundNumber, new object[] { round.RoundNumber });

    /// <summary>
    /// Appends Separator and the date-only form when a date is set; with a null date the text is
    /// returned unchanged.
    /// </summary>
    private static string WithOptionalDate(string text, DateTime? date) =>
        date.HasValue
            ? text + ExportStrings.Separator + date.Value.ToString(ExportStrings.DateOnlyFormat)
            : text;

    /// <summary>
    /// Only Swiss has a localised label; every other mode falls back to mode.ToString(), the enum
    /// member name.
    /// </summary>
    private static string GetTournamentModeText(TournamentMode mode) => mode switch
    {
        TournamentMode.Swiss => ExportStrings.T(ExportStrings.ModeSwiss),
        _ => mode.ToString()
    };

    // ── Single-round pairing export ───────────────────────────────────────────

    /// <summary>
    /// Exports the pairing sheet of a single round as PDF.
    /// </summary>
    public static void ExportPairingsPdf(Tournament t, Round round, string filePath)
    {
        // The title is PairingsForRound filled with the round number and t.TotalRounds, with the
        // round date appended when present.
        ExportDocument(filePath, t,
            WithOptionalDate(
                ExportStrings.T(ExportStrings.PairingsForRound, new object[] { round.RoundNumber, t.TotalRounds }),
                round.Date),
            col => col.Item().Element(c => ComposeHangelist(c, round)));
    }

    // ── All-rounds pairing export ─────────────────────────────────────────────

    /// <summary>
    /// Exports all rounds as a pairing PDF (one table per round).
    /// </summary>
    public static void ExportAllPairingsPdf(Tournament t, List<Round> rounds, string filePath)
    {
        // Each round becomes its own column item, with a RoundTitle heading above its pairing
        // table, in RoundNumber order.
        ExportDocument(filePath, t, ExportStrings.T(ExportStrings.Paarungen), col =>
        {
            foreach (var round in rounds.OrderBy(r => r.RoundNumber))
                col.Item().Column(roundCol =>
                {
                    roundCol.Item().PaddingBottom(4)
                        .DefaultTextStyle(s => s.FontSize(11).SemiBold().FontColor(ColGoldDark))
                        .Text(RoundTitle(round));
                    roundCol.Item().Element(c => ComposeHangelist(c, round));
                });
        });
    }

    // ── Standings export ──────────────────────────────────────────────────────

    /// <summary>
    /// Exports the current standings as a PDF table.
    /// </summary>
    public static void ExportStandingsPdf(Tournament t, List<TournamentPlayer> standings, string filePath)
    {
        // The title uses t.CurrentRound. The table is the same one the full report uses, so
        // standings must already be in rank order.
        ExportDocument(filePath, t,
            ExportStrings.T(ExportStrings.TabellenstandNachRunde, new object[] { t.CurrentRound }),
            col => col.Item().Element(c => ComposeParticipantTable(c, standings)));
    }

    // ── Cross table export ────────────────────────────────────────────────────

    /// <summary>
    /// Exports the cross table as PDF, with the players numbered in the header row.
    /// </summary>
    public static void ExportCrossTablePdf(
        Tournament t,
        List<TournamentPlayer> players,
        List<Pairing> pairings,
        string filePath)
    {
        // Maps (white id, black id) to the game result. Pairings missing either id, such as byes,
        // are skipped, and a repeated pair with the same colours overwrites the earlier entry, so
        // only the last such game counts.
        var pairedResults = new Dictionary<(int, int), GameResult>();
        foreach (var p in pairings)
        {
            if (p.WhitePlayerId is not null && p.BlackPlayerId is not null)
            {
                pairedResults[(p.WhitePlayerId.Value, p.BlackPlayerId.Value)] = p.Result;
            }
        }

        ExportDocument(filePath, t,
            ExportStrings.T(ExportStrings.Kreuztabelle, new object[] { t.CurrentRound }),
            col => col.Item().ScaleToFit().Table(table =>
            {
                // One constant 20-point column per player, so table width grows with the player
                // count and the table is scaled down when it is wider than the page. With 30
                // players the result columns alone take 600 points.
                int n = players.Count;
                // The table has 3 + n columns, and the header and each row also add 3 + n cells:
                // rank, name, n result cells and points.
                table.ColumnsDefinition(cols =>
                {
                    // A4 minus two 1.5 cm margins leaves about 510 points. With 23 players the
                    // fixed columns already take 46 + 460 = 506 points, leaving almost nothing for
                    // the relative name column, and ScaleToFit then shrinks the table.
                    cols.ConstantColumn(18f);
                    cols.RelativeColumn(1f);
                    for (int i = 0; i < n; i++) cols.ConstantColumn(20f);
                    cols.ConstantColumn(28f);
                });
                table.Header(header =>
                {
                    HeaderCell(header.Cell(), ExportStrings.T(ExportStrings.Rank));
                    HeaderCell(header.Cell(), ExportStrings.T(ExportStrings.PlayerName));
                    for (int i = 0; i < n; i++)
                        HeaderCell(header.Cell(), (i + 1).ToString());
                    HeaderCell(header.Cell(), ExportStrings.T(ExportStrings.Points));
                });

                // Rows follow the order of players, and column j refers to the player in row j, so
                // the header numbers 1 to n match the row numbers.
                for (int i = 0; i < n; i++)
                {
                    var p1 = players[i];
                    Cell((i + 1).ToString());
                    Cell(p1.Player.FullName);

                    for (int j = 0; j < n; j++)
                    {
                        if (i == j)
                        {
                            // The diagonal, where a player would meet themselves, is marked
                            // instead of looked up.
                            Cell("#", true);
                        }
                        else
                        {
                            var p2 = players[j];
                            string val = ExportStrings.Dash;
                            // Each cell looks up p1 as white first, then as black. For example, if
                            // the player with Id 5 had white against the player with Id 9 and
                            // WhiteScore is 1, then 1 shows in Id 5's row under Id 9's column, and
                            // BlackScore shows in the mirrored cell. If the two met with both
                            // colours, the game where p1 was white is shown; pairs that never met
                            // show ExportStrings.Dash.
                            if (pairedResults.TryGetValue((p1.Id, p2.Id), out var r))
                                val = r.WhiteScore().ToString("0.#");
                            else if (pairedResults.TryGetValue((p2.Id, p1.Id), out var r2))
                                val = r2.BlackScore().ToString("0.#");
                            Cell(val, true);
                        }
                    }

                    // The total is the stored Points value, not a sum of the cells in this row.
                    Cell(p1.Points.ToString(ExportStrings.ScoreFormat), true);
                }

                void Cell(string text, bool center = false)
                {
                    var cell = CellBase(table.Cell()).DefaultTextStyle(s => s.FontSize(7));
                    if (center) cell = cell.AlignCenter();
                    cell.Text(text);
                }
            }));
    }

    // ── Player list export ────────────────────────────────────────────────────

    /// <summary>
    /// Exports the registered player list as PDF.
    /// </summary>
    public static void ExportPlayerListPdf(Tournament t, List<TournamentPlayer> players, string filePath)
    {
        // Rows follow the order of players, and the number column prints StartingRank rather than
        // the list position.
        ExportDocument(filePath, t, ExportStrings.T(ExportStrings.Meldeliste), col =>
            col.Item().Table(table =>
            {
                table.ColumnsDefinition(cols =>
                {
                    cols.ConstantColumn(24f);
                    cols.ConstantColumn(28f);
                    cols.RelativeColumn(3f);
                    cols.RelativeColumn(2.5f);
                    cols.ConstantColumn(34f);
                    cols.ConstantColumn(34f);
                    cols.ConstantColumn(56f);
                });
                table.Header(header =>
                {
                    foreach (var text in new[]
                    {
                        ExportStrings.StartNo,
                        ExportStrings.T(ExportStrings.Title),
                        ExportStrings.T(ExportStrings.PlayerName),
                        ExportStrings.T(ExportStrings.ClubColumn),
                        ExportStrings.Dwz,
                        ExportStrings.Fide,
                        ExportStrings.T(ExportStrings.Status),
                    })
                        HeaderCell(header.Cell(), text);
                });

                foreach (var tp in players)
                {
                    // Withdrawn takes precedence over absent; a player with neither flag is shown
                    // as active.
                    var statusText = tp.IsWithdrawn ? ExportStrings.T(ExportStrings.Withdrawn) :
                                     tp.IsAbsent ? ExportStrings.T(ExportStrings.Absent) : ExportStrings.T(ExportStrings.Active);

                    Cell(tp.StartingRank.ToString());
                    Cell(tp.Player.Title ?? ExportStrings.DashOnly);
                    Cell(tp.Player.FullName);
                    Cell(tp.Player.Club ?? ExportStrings.DashOnly);
                    // The DWZ and FIDE columns come from the player record, not from RatingAtStart
                    // as in the other tables.
                    Cell(tp.Player.DwzRating?.ToString() ?? ExportStrings.Dash);
                    Cell(tp.Player.FideRating?.ToString() ?? ExportStrings.Dash);
                    Cell(statusText);
                }

                void Cell(string text) =>
                    CellBase(table.Cell()).DefaultTextStyle(s => s.FontSize(8)).Text(text);
            }));
    }

    // ── Team pairings export ──────────────────────────────────────────────────

    /// <summary>
    /// Exports the team pairings for a single round as PDF.
    /// </summary>
    public static void ExportTeamPairingsPdf(
        Tournament t,
        int roundNumber,
        List<TeamMatchRecord> records,
        IReadOnlyDictionary<int, string> teamNames,
        IReadOnlyDictionary<int, TournamentPlayer> tpMap,
        string filePath,
        DateTime? roundDate = null)
    {
        ExportDocument(filePath, t,
            WithOptionalDate(
                ExportStrings.T(ExportStrings.TeamPairings, new object[] { roundNumber, t.TotalRounds }),
                roundDate),
            col =>
            {
                // Matches are sorted by MatchNumber, and each gets a heading line and its own
                // board table.
                foreach (var rec in records.OrderBy(r => r.MatchNumber))
                {
                    // A team id missing from teamNames leaves null, so the home side then prints
                    // UnknownTeam and the away side prints the bye text.
                    teamNames.TryGetValue(rec.HomeTeamId, out var home);
                    teamNames.TryGetValue(rec.AwayTeamId, out var away);
                    home ??= ExportStrings.UnknownTeam;
                    away ??= ExportStrings.T(ExportStrings.Bye);
                    // Board points are shown only when the record is complete, e.g. 2.5 and 1.5
                    // formatted with 0.# around TeamScoreSeparator; otherwise the score reads
                    // NotPlayed.
                    var score = rec.IsComplete
                        ? $"{rec.HomeBoardPoints:0.#}{ExportStrings.TeamScoreSeparator}{rec.AwayBoardPoints:0.#}"
                        : ExportStrings.NotPlayed;

                    col.Item().Column(matchCol =>
                    {
                        matchCol.Item().PaddingBottom(4)
                            .DefaultTextStyle(s => s.FontSize(11).SemiBold().FontColor(ColGoldDark))
                            .Text($"{ExportStrings.T(ExportStrings.Match, new object[] { rec.MatchNumber })}{ExportStrings.Vs}{home}{ExportStrings.Emdash}{score}{ExportStrings.Emdash}{away}");

                        // Board results are stored as JSON on each record and parsed per match; a
                        // JSON null literal gives an empty table with only its header.
                        var boardResults = JsonSerializer.Deserialize<List<BoardResultEntry>>(rec.BoardResultsJson)
                                        ?? new List<BoardResultEntry>();

                        matchCol.Item().Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.ConstantColumn(32f);
                                cols.RelativeColumn(1f);
                                cols.ConstantColumn(34f);
                                cols.ConstantColumn(46f);
                                cols.ConstantColumn(34f);
                                cols.RelativeColumn(1f);
                            });
                            table.Header(header =>
                            {
                                HeaderCell(header.Cell(), ExportStrings.T(ExportStrings.Board));
                                HeaderCell(header.Cell(), ExportStrings.T(ExportStrings.White));
                                HeaderCell(header.Cell(), ExportStrings.Dwz);
                                HeaderCell(header.Cell(), ExportStrings.T(ExportStrings.Result));
                                HeaderCell(header.Cell(), ExportStrings.Dwz);
                                HeaderCell(header.Cell(), ExportStrings.T(ExportStrings.Black));
                            });

                            // Boards are sorted by Board. A missing id, or an id not found in
                            // tpMap, shows the bye text for the name and DashOnly for the rating.
                            foreach (var br in boardResults.OrderBy(b => b.Board))
                            {
                                TournamentPlayer? white = null;
                                TournamentPlayer? black = null;
                                if (br.WhiteTpId.HasValue)
                                    tpMap.TryGetValue(br.WhiteTpId.Value, out white);
                                if (br.BlackTpId.HasValue)
                                    tpMap.TryGetValue(br.BlackTpId.Value, out black);

                                Cell(br.Board.ToString());
                                Cell(white?.Player.FullName ?? ExportStrings.T(ExportStrings.Bye));
                                Cell(white?.RatingAtStart?.ToString() ?? ExportStrings.DashOnly);
                                // The result is stored as a number and cast to GameResult to reuse
                                // ToDisplayString.
                                Cell(((GameResult)br.Result).ToDisplayString(), center: true, bold: true);
                                Cell(black?.RatingAtStart?.ToString() ?? ExportStrings.DashOnly);
                                Cell(black?.Player.FullName ?? ExportStrings.T(ExportStrings.Bye));
                            }

                            void Cell(string text, bool center = false, bool bold = false)
                            {
                                var cell = CellBase(table.Cell())
                                    .DefaultTextStyle(s => bold ? s.FontSize(8).Bold() : s.FontSize(8));
                                if (center) cell = cell.AlignCenter();
                                cell.Text(text);
                            }
                        });
                    });
                }
            });
    }

    // ── Team standings export ─────────────────────────────────────────────────

    /// <summary>
    /// Exports the team standings as a PDF table.
    /// </summary>
    public static void ExportTeamStandingsPdf(Tournament t, List<Team> teams, string filePath)
    {
        // Decides once whether the extra points column exists. The column definitions, the header
        // and every row check this same flag, so the cell count stays equal to the column count.
        bool berlinerActive = t.TeamScoringMode == TeamScoringMode.BerlinerWertung;

        ExportDocument(filePath, t,
            ExportStrings.T(ExportStrings.TeamStandings, new object[] { t.CurrentRound }),
            col => col.Item().Table(table =>
            {
                table.ColumnsDefinition(cols =>
                {
                    cols.ConstantColumn(24f); // #
                    cols.RelativeColumn(1f);  // Team name
                    cols.ConstantColumn(36f); // MatchPts
                    cols.ConstantColumn(36f); // BoardPts
                    if (berlinerActive) cols.ConstantColumn(36f); // BerlinerPts
                    cols.ConstantColumn(44f); // Members
                });

                table.Header(header =>
                {
                    HeaderCell(header.Cell(), ExportStrings.T(ExportStrings.Rank));
                    HeaderCell(header.Cell(), ExportStrings.T(ExportStrings.Team));
                    HeaderCell(header.Cell(), ExportStrings.MatchPointsShort);
                    HeaderCell(header.Cell(), ExportStrings.BoardPoints);
                    if (berlinerActive) HeaderCell(header.Cell(), ExportStrings.BerlinerPoints);
                    HeaderCell(header.Cell(), ExportStrings.T(ExportStrings.Members));
                });

                // As in the participant table, rank is the list position, so teams must arrive
                // already sorted.
                int rank = 1;
                foreach (var tm in teams)
                {
                    Cell(rank.ToString());
                    Cell(tm.Name);
                    // Match points use their own format and are the only bold column; the last
                    // column is the member count of the team.
                    Cell(tm.MatchPoints.ToString(ExportStrings.MatchPointsFormat), true);
                    Cell(tm.BoardPoints.ToString(ExportStrings.ScoreFormat));
                    if (berlinerActive) Cell(tm.BerlinerPoints.ToString(ExportStrings.ScoreFormat));
                    Cell(tm.Members.Count.ToString());
                    rank++;
                }

                void Cell(string text, bool bold = false) =>
                    CellBase(table.Cell())
                        .DefaultTextStyle(s => bold ? s.FontSize(8).Bold() : s.FontSize(8))
                        .Text(text);
            }));
    }
}
