/*
 * Renders tournament reports as A4 PDFs with QuestPDF and either returns the bytes or writes them
 * to a file. Every public Render method passes GenerateDocument a content callback, and
 * GenerateDocument wraps that content in one page template with a repeating header (ComposeHeader)
 * and footer (ComposeFooter). Tables share HeaderCell and CellStyle for a uniform look. Each
 * table's cell adders must add exactly as many cells per row as there are columns. The static
 * constructor sets the QuestPDF license and registers embedded fonts before any document is built.
 * The logo is read lazily once and cached.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using System.Reflection;
using System.Text.Json;
using Pribeno.Export.Localization;
using Resources;

namespace Pribeno.Export;

public static class PdfExportService
{
    private const string DarkColor = "#0D1113";
    private const string GoldColor = "#C9A24A";
    private const string BronzeColor = "#826C44";
    private const string GreyColor = "#555555";
    private const string LightGreyColor = "#808080";

    /// <summary>
    /// Null when font registration failed, so ApplyFont leaves the QuestPDF default font in place.
    /// It is set once in the static constructor and never changes afterwards.
    /// </summary>
    private static readonly string? fontFamily;
    /// <summary>
    /// Holds the cached result of the first LogoBytes read. It stays null if the embedded resource
    /// is missing or could not be read.
    /// </summary>
    private static byte[]? logoBytes;  // Embedded logo bytes
    /// <summary>
    /// Marks that a load was attempted, so a missing or failing logo is not looked up again on
    /// every header render.
    /// </summary>
    private static bool logoLoaded;

    /// <summary>
    /// Runs before any member of this class is used, so the QuestPDF license is set and the fonts
    /// are registered before GenerateDocument creates a document.
    /// </summary>
    static PdfExportService()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        fontFamily = RegisterFonts() ? StringResources.GetString030() : null;
    }

    /// <summary>
    /// Loads each embedded font resource in order and registers it with QuestPDF's FontManager. It
    /// returns true only if all resources were found and registered without an exception. On
    /// failure, fonts registered before the failing one stay registered, but fontFamily stays null
    /// and is not applied.
    /// </summary>
    private static bool RegisterFonts()
    {
        try
        {
            var assembly = typeof(PdfExportService).Assembly;
            var fontResources = new[]
            {
                StringResources.GetString031(),
                StringResources.GetString032(),
                StringResources.GetString033(),
            };

            foreach (var resourceName in fontResources)
            {
                using var stream = assembly.GetManifestResourceStream(resourceName);
                // Stops at the first missing resource. The font family is used only when every
                // listed font stream exists.
                if (stream == null)
                    return false;

                QuestPDF.Drawing.FontManager.RegisterFont(stream);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lazy accessor for the header logo. It reads the embedded resource into a byte array on first
    /// access and returns the cached array, or null, afterwards.
    /// </summary>
    private static byte[]? LogoBytes
    {
        get
        {
            if (!logoLoaded)
            {
                // The flag is set before the attempt, so an exception or a missing stream leaves
                // logoBytes null permanently instead of retrying.
                logoLoaded = true;
                try
                {
                    var asm = typeof(PdfExportService).Assembly;
                    using var stream = asm.GetManifestResourceStream(StringResources.GetString034());
                    if (stream != null)
                    {
                        using var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        logoBytes = ms.ToArray();
                    }
                }
                catch { }
            }
            return logoBytes;
        }
    }

    /// <summary>
    /// Applied to the page default style in GenerateDocument, so every text inherits the registered
    /// family unless registration failed.
    /// </summary>
    private static TextStyle ApplyFont(TextStyle textStyle)
    {
        return fontFamily != null ? textStyle.FontFamily(fontFamily) : textStyle;
    }

    /// <summary>
    /// The feature check runs before the PDF is rendered or the file is written. The document is
    /// rendered in portrait because the landscape default is used.
    /// </summary>
    public static void Export(Tournament tournament, List<TournamentPlayer> standings, List<Round> rounds, string filePath)
    {
        LicenseService.Instance.RequireFeature(Feature.PdfExport);
        File.WriteAllBytes(filePath, RenderReportPdf(tournament, standings, rounds));
    }

    /// <summary>
    /// Combined report: the standings section first, then one pairings section per round. The
    /// header shows only the tournament name because docTitle is null.
    /// </summary>
    public static byte[] RenderReportPdf(Tournament tournament, List<TournamentPlayer> standings, List<Round> rounds, bool landscape = false)
    {
        return GenerateDocument(tournament, null, col =>
        {
            col.Item().Element(c => ComposeStandings(c, standings));

            // Sorts by RoundNumber, so the caller's list order does not matter. For example,
            // rounds given as 3, 1, 2 print as 1, 2, 3.
            foreach (var round in rounds.OrderBy(r => r.RoundNumber))
            {
                col.Item().Element(c => ComposePairings(c, round));
            }
        }, landscape);
    }

    /// <summary>
    /// Builds the page header that repeats on every page. The left column holds the title and the
    /// info line; the logo sits on the right when one is available; a horizontal rule and a 6 pt
    /// spacer close the header.
    /// </summary>
    private static void ComposeHeader(IContainer container, Tournament tournament, string? docTitle = null)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(titleCol =>
                {
                    // With a docTitle the heading becomes the tournament name, a separator string
                    // and the docTitle; without one it is the name alone.
                    titleCol.Item()
                        .DefaultTextStyle(s => s.FontSize(16).Bold().FontColor(StringResources.GetString191()))
                        .Text(docTitle == null ? tournament.Name : tournament.Name + StringResources.GetString045() + docTitle);
                    // The info line starts with the location label and location (falling back to a
                    // placeholder when Location is null) and then the formatted start date. The
                    // optional arbiter and the mode are appended with the same separator.
                    var info = $"{ExportStrings.T(StringResources.GetString003())}{StringResources.GetString004()}{tournament.Location ?? StringResources.GetString005()}{StringResources.GetString203()}{tournament.StartDate.ToString(StringResources.GetString008())}";
                    // A null, empty or whitespace-only arbiter omits that segment, so no dangling
                    // label appears.
                    if (!string.IsNullOrWhiteSpace(tournament.Arbiter))
                        info += StringResources.GetString203() + ExportStrings.T(StringResources.GetString009()) + StringResources.GetString004() + tournament.Arbiter;
                    info += StringResources.GetString203() + ExportStrings.T(StringResources.GetString204()) + StringResources.GetString004() + ModeName(tournament.Mode);
                    titleCol.Item().PaddingTop(2)
                        .DefaultTextStyle(s => s.FontSize(9).FontColor(StringResources.GetString192()))
                        .Text(info);
                });
                // The logo cell is fixed at 44 pt wide and 34 pt high. FitArea scales the image to
                // fit inside that box. Without logo bytes the title column takes the full width.
                var logo = LogoBytes;
                if (logo != null)
                    row.ConstantItem(44).AlignRight().AlignTop().Height(34).Image(logo).FitArea();
            });
            col.Item().PaddingTop(6).LineHorizontal(1.5f).LineColor(StringResources.GetString035());
            col.Item().Height(6);
        });
    }

    /// <summary>
    /// Header cell used by every table: a thicker bottom border and bold 7.5 pt text, so header
    /// rows are set apart from body rows drawn with CellStyle.
    /// </summary>
    private static void HeaderCell(IContainer container, string header)
    {
        container.BorderBottom(1.25f).BorderColor(StringResources.GetString035()).PaddingHorizontal(4).PaddingVertical(3)
            .DefaultTextStyle(s => s.FontSize(7.5f).Bold().FontColor(StringResources.GetString191()))
            .Text(header);
    }

    /// <summary>
    /// Shared body cell decoration: a thin bottom border and 4/3 pt padding. Callers chain text
    /// styling and alignment onto the returned container.
    /// </summary>
    private static IContainer CellStyle(IContainer container)
    {
        return container.BorderBottom(0.5f).BorderColor(StringResources.GetString036()).PaddingHorizontal(4).PaddingVertical(3);
    }

    /// <summary>
    /// Standings section for the combined report: a heading above the table. RenderStandingsPdf
    /// uses the table alone because its title is already in the page header.
    /// </summary>
    private static void ComposeStandings(IContainer container, List<TournamentPlayer> players)
    {
        container.Column(col =>
        {
            col.Item().PaddingBottom(4)
                .DefaultTextStyle(s => s.FontSize(13).SemiBold().FontColor(StringResources.GetString193()))
                .Text(ExportStrings.T(StringResources.GetString002()));

            col.Item().Element(c => ComposeStandingsTable(c, players));
        });
    }

    /// <summary>
    /// Standings table with nine columns. The nine header labels and the nine AddCell calls per
    /// player must stay in the same order and count, because cells fill the grid left to right, row
    /// by row.
    /// </summary>
    private static void ComposeStandingsTable(IContainer container, List<TournamentPlayer> players)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // Seven constant columns take 212 pt. On portrait A4 with 1.5 cm margins (about
                // 510 pt usable), the remaining ~298 pt is split 3:2.5 between name and club,
                // roughly 163 pt and 136 pt.
                columns.ConstantColumn(22);
                columns.ConstantColumn(28);
                columns.RelativeColumn(3);
                columns.RelativeColumn(2.5f);
                columns.ConstantColumn(32);
                columns.ConstantColumn(28);
                columns.ConstantColumn(32);
                columns.ConstantColumn(38);
                columns.ConstantColumn(32);
            });

            // Header übernimmt die Seitenumbruch-Wiederholung der Tabelle.
            table.Header(h =>
            {
                foreach (var header in new[] { ExportStrings.T(StringResources.GetString010()), ExportStrings.T(StringResources.GetString011()), ExportStrings.T(StringResources.GetString012()), ExportStrings.T(StringResources.GetString013()), StringResources.GetString014(), ExportStrings.T(StringResources.GetString015()), ExportStrings.T(StringResources.GetString016()), ExportStrings.T(StringResources.GetString017()), ExportStrings.T(StringResources.GetString018()) })
                    HeaderCell(h.Cell(), header);
            });

            // Places come from list position only, so the caller must pass players already sorted.
            // Tied players still get distinct consecutive places.
            int rank = 1;
            foreach (var tp in players)
            {
                // The post-increment gives the first player place 1 and leaves rank ready for the
                // next row.
                int place = rank++;
                AddCell(place.ToString());
                AddCell(tp.Player.Title ?? StringResources.GetString021());
                AddCell(tp.Player.FullName);
                AddCell(tp.Player.Club ?? StringResources.GetString021());
                AddCell(tp.RatingAtStart?.ToString() ?? StringResources.GetString005());
                AddCell(tp.Points.ToString(StringResources.GetString207()), true);
                AddCell(tp.BuchholzCut1.ToString(StringResources.GetString208()));
                AddCell(tp.BuchholzFull.ToString(StringResources.GetString208()));
                AddCell(tp.SonnebornBerger.ToString(StringResources.GetString208()));
            }

            // Local helper that appends one cell to the current table. Bold is used only for the
            // points column.
            void AddCell(string text, bool bold = false)
            {
                Func<TextStyle, TextStyle> style = bold ? s => s.FontSize(8).Bold() : s => s.FontSize(8);
                CellStyle(table.Cell()).DefaultTextStyle(style).Text(text);
            }
        });
    }

    /// <summary>
    /// Per-round pairings section used by the combined report: a round heading (with the date when
    /// known) and a four-column table of board, white, result and black.
    /// </summary>
    private static void ComposePairings(IContainer container, Round round)
    {
        container.Column(col =>
        {
            // The format string chosen depends on whether the round has a date. The round number,
            // and when present the date formatted with the shared date pattern, are passed to
            // ExportStrings.T.
            var dateStr = round.Date.HasValue
                ? ExportStrings.T(StringResources.GetString044(), round.RoundNumber, round.Date.Value.ToString(StringResources.GetString008()))
                : ExportStrings.T(StringResources.GetString024(), round.RoundNumber);
            col.Item().PaddingBottom(4)
                .DefaultTextStyle(s => s.FontSize(11).SemiBold().FontColor(StringResources.GetString193()))
                .Text(dateStr);

            col.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(30);
                    columns.RelativeColumn();
                    columns.ConstantColumn(46);
                    columns.RelativeColumn();
                });

                table.Header(h =>
                {
                    foreach (var header in new[] { ExportStrings.T(StringResources.GetString025()), ExportStrings.T(StringResources.GetString026()), ExportStrings.T(StringResources.GetString027()), ExportStrings.T(StringResources.GetString028()) })
                        HeaderCell(h.Cell(), header);
                });

                // Boards are printed in BoardNumber order regardless of the order of
                // round.Pairings.
                foreach (var pairing in round.Pairings.OrderBy(p => p.BoardNumber))
                {
                    CellStyle(table.Cell()).DefaultTextStyle(s => s.FontSize(8)).Text(pairing.BoardNumber.ToString());
                    CellStyle(table.Cell()).DefaultTextStyle(s => s.FontSize(8)).Text(pairing.WhitePlayer?.Player.FullName ?? StringResources.GetString005());
                    CellStyle(table.Cell()).DefaultTextStyle(s => s.FontSize(8).Bold()).AlignCenter().Text(pairing.Result.ToDisplayString());
                    // For a bye, the black column shows the localized bye label in grey. Otherwise
                    // a missing black player falls back to the same placeholder as a missing white
                    // player.
                    var blackName = pairing.IsBye ? ExportStrings.T(StringResources.GetString029()) : (pairing.BlackPlayer?.Player.FullName ?? StringResources.GetString005());
                    Func<TextStyle, TextStyle> blackStyle = pairing.IsBye ? s => s.FontSize(8).FontColor(StringResources.GetString192()) : s => s.FontSize(8);
                    CellStyle(table.Cell()).DefaultTextStyle(blackStyle).Text(blackName);
                }
            });
        });
    }

    /// <summary>
    /// Footer on every page: the print timestamp on the left, the page counter on the right, and an
    /// extra line unless the WhiteLabel feature is enabled.
    /// </summary>
    private static void ComposeFooter(IContainer container)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem()
                    .DefaultTextStyle(s => s.FontSize(7).FontColor(StringResources.GetString192()))
                    .Text(ExportStrings.T(StringResources.GetString022(), DateTime.Now.ToString(StringResources.GetString023())));
                row.ConstantItem(60)
                    .DefaultTextStyle(s => s.FontSize(7).FontColor(StringResources.GetString192()))
                    .AlignRight()
                    .Text(text =>
                    {
                        // QuestPDF fills in the current page number and the total page count at
                        // layout time, separated by a fixed span, for example 2, the separator,
                        // then 5.
                        text.CurrentPageNumber();
                        text.Span(StringResources.GetString195());
                        text.TotalPages();
                    });
            });
            // The extra line is added only when the WhiteLabel feature is off, so licensed
            // white-label exports have a single footer row.
            if (!LicenseService.Instance.IsFeatureEnabled(Feature.WhiteLabel))
            {
                col.Item().PaddingTop(2)
                    .DefaultTextStyle(s => s.FontSize(7).FontColor(StringResources.GetString192()))
                    .Text(ExportStrings.T(StringResources.GetString194()));
            }
        });
    }

    /// <summary>
    /// Single entry point for building a document: one page template whose content column receives
    /// the caller's callback, with header and footer composed around it. It returns the finished
    /// PDF as a byte array.
    /// </summary>
    private static byte[] GenerateDocument(Tournament tournament, string? docTitle, Action<ColumnDescriptor> content, bool landscape = false)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape swaps the A4 dimensions, which gives wide tables such as the cross
                // table more horizontal room.
                page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                // ApplyFont runs first so the registered family, when present, becomes the default
                // for all text, including headers and footers.
                page.DefaultTextStyle(s => ApplyFont(s).FontSize(9).FontColor(StringResources.GetString191()));
                page.Header().Element(c => ComposeHeader(c, tournament, docTitle));
                page.Content().Column(col =>
                {
                    // Puts 14 pt between the top-level items the callback adds, for example
                    // between consecutive round blocks.
                    col.Spacing(14);
                    content(col);
                });
                page.Footer().Element(ComposeFooter);
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Six-column pairings table with ratings beside each player. It is shared by the single-round
    /// and all-rounds exports. Each pairing adds exactly six cells, matching the six column
    /// definitions and headers.
    /// </summary>
    private static void ComposeRoundPairingsTable(IContainer container, Round round)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(32);
                columns.RelativeColumn();
                columns.ConstantColumn(34);
                columns.ConstantColumn(46);
                columns.ConstantColumn(34);
                columns.RelativeColumn();
            });

            table.Header(h =>
            {
                foreach (var header in new[] { ExportStrings.T(StringResources.GetString025()), ExportStrings.T(StringResources.GetString026()), StringResources.GetString014(), ExportStrings.T(StringResources.GetString027()), StringResources.GetString014(), ExportStrings.T(StringResources.GetString028()) })
                    HeaderCell(h.Cell(), header);
            });

            foreach (var pairing in round.Pairings.OrderBy(p => p.BoardNumber))
            {
                AddCell(pairing.BoardNumber.ToString());
                // A missing player on either side shows the localized label from GetString029 in
                // grey instead of a name.
                AddCell(pairing.WhitePlayer?.Player.FullName ?? ExportStrings.T(StringResources.GetString029()), false, false, pairing.WhitePlayer == null);
                AddCell(pairing.WhitePlayer?.RatingAtStart?.ToString() ?? StringResources.GetString021());
                AddCell(pairing.Result.ToDisplayString(), true, true);
                AddCell(pairing.BlackPlayer?.RatingAtStart?.ToString() ?? StringResources.GetString021());
                AddCell(pairing.BlackPlayer?.Player.FullName ?? ExportStrings.T(StringResources.GetString029()), false, false, pairing.BlackPlayer == null);
            }

            // Applies the bold and grey flags inside the style callback and adds centering to the
            // container. Only the result column is centered and bold.
            void AddCell(string text, bool center = false, bool bold = false, bool grey = false)
            {
                var cell = CellStyle(table.Cell()).DefaultTextStyle(s =>
                {
                    var style = bold ? s.FontSize(8).Bold() : s.FontSize(8);
                    return grey ? style.FontColor(StringResources.GetString192()) : style;
                });
                if (center)
                    cell = cell.AlignCenter();
                cell.Text(text);
            }
        });
    }

    /// <summary>
    /// Builds the round heading with the same two format strings as ComposePairings. It is used for
    /// each block of the all-rounds export.
    /// </summary>
    private static string RoundTitle(Round round)
    {
        return round.Date.HasValue
            ? ExportStrings.T(StringResources.GetString044(), round.RoundNumber, round.Date.Value.ToString(StringResources.GetString008()))
            : ExportStrings.T(StringResources.GetString024(), round.RoundNumber);
    }

    /// <summary>
    /// Appends the separator and the formatted date only when a date exists; otherwise it returns
    /// the base title unchanged.
    /// </summary>
    private static string AppendDate(string baseTitle, DateTime? roundDate)
    {
        return roundDate.HasValue ? $"{baseTitle}{StringResources.GetString045()}{roundDate.Value.ToString(StringResources.GetString008())}" : baseTitle;
    }

    /// <summary>
    /// Maps the known modes to localized names. Any other enum value falls back to its enum
    /// identifier via ToString.
    /// </summary>
    private static string ModeName(TournamentMode mode) => mode switch
    {
        TournamentMode.ParticipantSingle => ExportStrings.T(StringResources.GetString046()),
        TournamentMode.ParticipantTeam => ExportStrings.T(StringResources.GetString047()),
        TournamentMode.ClubTeam => ExportStrings.T(StringResources.GetString048()),
        _ => mode.ToString()
    };

    /// <summary>
    /// The license check precedes rendering and writing; the layout is portrait.
    /// </summary>
    public static void ExportPairingsPdf(Tournament t, Round round, string filePath)
    {
        LicenseService.Instance.RequireFeature(Feature.PdfExport);
        File.WriteAllBytes(filePath, RenderPairingsPdf(t, round));
    }

    /// <summary>
    /// The page header title gets the round number and the tournament's total rounds, plus the
    /// round date when set, and the content holds one pairings table.
    /// </summary>
    public static byte[] RenderPairingsPdf(Tournament t, Round round, bool landscape = false)
    {
        return GenerateDocument(t, AppendDate(ExportStrings.T(StringResources.GetString037(), round.RoundNumber, t.TotalRounds), round.Date), c =>
        {
            c.Item().Element(x => ComposeRoundPairingsTable(x, round));
        }, landscape);
    }

    /// <summary>
    /// The license check precedes rendering and writing; the layout is portrait.
    /// </summary>
    public static void ExportAllPairingsPdf(Tournament t, List<Round> rounds, string filePath)
    {
        LicenseService.Instance.RequireFeature(Feature.PdfExport);
        File.WriteAllBytes(filePath, RenderAllPairingsPdf(t, rounds));
    }

    /// <summary>
    /// The header title is the localized all-pairings label. The rounds are sorted by number, and
    /// each one gets its own heading and table.
    /// </summary>
    public static byte[] RenderAllPairingsPdf(Tournament t, List<Round> rounds, bool landscape = false)
    {
        return GenerateDocument(t, ExportStrings.T(StringResources.GetString038()), col =>
        {
            foreach (var round in rounds.OrderBy(r => r.RoundNumber))
            {
                // Heading and table are grouped in one column item, so the 14 pt spacing falls
                // between rounds and not between a heading and its table.
                col.Item().Column(block =>
                {
                    block.Item().PaddingBottom(4)
                        .DefaultTextStyle(s => s.FontSize(11).SemiBold().FontColor(StringResources.GetString193()))
                        .Text(RoundTitle(round));
                    block.Item().Element(c => ComposeRoundPairingsTable(c, round));
                });
            }
        }, landscape);
    }

    /// <summary>
    /// The license check precedes rendering and writing; the layout is portrait.
    /// </summary>
    public static void ExportStandingsPdf(Tournament t, List<TournamentPlayer> standings, string filePath)
    {
        LicenseService.Instance.RequireFeature(Feature.PdfExport);
        File.WriteAllBytes(filePath, RenderStandingsPdf(t, standings));
    }

    /// <summary>
    /// The title is formatted with t.CurrentRound. Rank order comes from the order of the standings
    /// list, as in ComposeStandingsTable.
    /// </summary>
    public static byte[] RenderStandingsPdf(Tournament t, List<TournamentPlayer> standings, bool landscape = false)
    {
        return GenerateDocument(t, ExportStrings.T(StringResources.GetString039(), t.CurrentRound), col =>
        {
            col.Item().Element(c => ComposeStandingsTable(c, standings));
        }, landscape);
    }

    public static void ExportCrossTablePdf(Tournament t, List<TournamentPlayer> players, List<Pairing> pairings, string filePath)
    {
        LicenseService.Instance.RequireFeature(Feature.PdfExport);
        File.WriteAllBytes(filePath, RenderCrossTablePdf(t, players, pairings));
    }

    /// <summary>
    /// Cross table in which row i and column j refer to the same players list index. Each cell
    /// shows the row player's score against the column player, the diagonal gets a fixed mark, and
    /// the last column repeats the row player's points.
    /// </summary>
    public static byte[] RenderCrossTablePdf(Tournament t, List<TournamentPlayer> players, List<Pairing> pairings, bool landscape = false)
    {
        // Indexes results by the (white id, black id) pair for constant-time lookup. A later
        // pairing with the same pair overwrites an earlier one.
        var results = new Dictionary<(int White, int Black), GameResult>();
        foreach (var p in pairings)
        {
            // Pairings with a missing side, such as byes, have no opponent cell, so they are
            // skipped.
            if (p.WhitePlayerId.HasValue && p.BlackPlayerId.HasValue)
                results[(p.WhitePlayerId.Value, p.BlackPlayerId.Value)] = p.Result;
        }
        return GenerateDocument(t, ExportStrings.T(StringResources.GetString040(), t.CurrentRound), col =>
        {
            col.Item().Table(table =>
            {
                // The column count grows with the player count. With 20 players the fixed columns
                // take 18 + 20×20 + 28 = 446 pt, leaving about 64 pt for names on portrait A4.
                int n = players.Count;
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(18);  // #
                    columns.RelativeColumn(1);   // Name
                    // One 20 pt column per opponent, in the same order as the rows, so column
                    // j+1's header number matches row j+1.
                    for (int j = 0; j < n; j++) columns.ConstantColumn(20);
                    columns.ConstantColumn(28);  // Pkt.
                });

                // Header übernimmt die Seitenumbruch-Wiederholung der Tabelle.
                table.Header(h =>
                {
                    HeaderCell(h.Cell(), ExportStrings.T(StringResources.GetString010()));
                    HeaderCell(h.Cell(), ExportStrings.T(StringResources.GetString012()));
                    for (int j = 0; j < n; j++)
                        HeaderCell(h.Cell(), (j + 1).ToString());
                    HeaderCell(h.Cell(), ExportStrings.T(StringResources.GetString015()));
                });

                // Each row adds 2 + n + 1 cells, matching the column definition exactly.
                for (int i = 0; i < n; i++)
                {
                    var p = players[i];
                    AddCell((i + 1).ToString());
                    AddCell(p.Player.FullName);

                    for (int j = 0; j < n; j++)
                    {
                        // A player's own cell always gets the fixed diagonal mark.
                        if (i == j)
                        {
                            AddCell(StringResources.GetString216(), true);
                        }
                        else
                        {
                            var opp = players[j];
                            string cell = StringResources.GetString005();
                            // The row player as white is tried first, then as black, using
                            // BlackScore for the reversed key. If both games exist, only the one
                            // where the row player had white is shown; if neither exists, the
                            // placeholder stays.
                            if (results.TryGetValue((p.Id, opp.Id), out var r))
                                cell = r.WhiteScore().ToString(StringResources.GetString207());
                            else if (results.TryGetValue((opp.Id, p.Id), out var r2))
                                cell = r2.BlackScore().ToString(StringResources.GetString207());
                            AddCell(cell, true);
                        }
                    }

                    // Total points use a different format string than the individual game cells.
                    AddCell(p.Points.ToString(StringResources.GetString217()), true);
                }

                void AddCell(string text, bool center = false)
                {
                    var cell = CellStyle(table.Cell()).DefaultTextStyle(s => s.FontSize(7));
                    if (center)
                        cell = cell.AlignCenter();
                    cell.Text(text);
                }
            });
        }, landscape);
    }

    public static void ExportPlayerListPdf(Tournament t, List<TournamentPlayer> players, string filePath)
    {
        LicenseService.Instance.RequireFeature(Feature.PdfExport);
        File.WriteAllBytes(filePath, RenderPlayerListPdf(t, players));
    }

    /// <summary>
    /// Player list in the order given. The numbering column shows StartingRank, not the list
    /// position.
    /// </summary>
    public static byte[] RenderPlayerListPdf(Tournament t, List<TournamentPlayer> players, bool landscape = false)
    {
        return GenerateDocument(t, ExportStrings.T(StringResources.GetString041()), col =>
        {
            col.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(24);   // Nr.
                    columns.ConstantColumn(28);   // FIDE-Titel
                    columns.RelativeColumn(3);    // Name
                    columns.RelativeColumn(2.5f); // Verein
                    columns.ConstantColumn(34);   // DWZ
                    columns.ConstantColumn(34);   // ELO
                    columns.ConstantColumn(56);   // Status
                });

                table.Header(header =>
                {
                    foreach (var h in new[] { StringResources.GetString196(), ExportStrings.T(StringResources.GetString011()), ExportStrings.T(StringResources.GetString012()), ExportStrings.T(StringResources.GetString013()), StringResources.GetString014(), StringResources.GetString197(), ExportStrings.T(StringResources.GetString198()) })
                        HeaderCell(header.Cell(), h);
                });

                foreach (var tp in players)
                {
                    // Withdrawn takes precedence over absent. A player flagged both ways shows
                    // only the withdrawn status.
                    var status = tp.IsWithdrawn ? ExportStrings.T(StringResources.GetString220()) : (tp.IsAbsent ? ExportStrings.T(StringResources.GetString219()) : ExportStrings.T(StringResources.GetString218()));
                    // Taken from StartingRank, so gaps or repeats in that field appear as they
                    // are.
                    int num = tp.StartingRank;
                    AddCell(num.ToString());
                    AddCell(tp.Player.Title ?? StringResources.GetString021());
                    AddCell(tp.Player.FullName);
                    AddCell(tp.Player.Club ?? StringResources.GetString021());
                    AddCell(tp.Player.DwzRating?.ToString() ?? StringResources.GetString005());
                    AddCell(tp.Player.FideRating?.ToString() ?? StringResources.GetString005());
                    AddCell(status);
                }

                void AddCell(string text)
                {
                    CellStyle(table.Cell()).DefaultTextStyle(s => s.FontSize(8)).Text(text);
                }
            });
        }, landscape);
    }

    /// <summary>Exportiert die Paarungen einer Mannschaftsrunde als PDF.</summary>
    public static void ExportTeamPairingsPdf(
        Tournament t,
        int roundNumber,
        List<TeamMatchRecord> records,
        IReadOnlyDictionary<int, string> teamNames,
        IReadOnlyDictionary<int, TournamentPlayer> tpMap,
        string filePath,
        DateTime? roundDate = null)
    {
        LicenseService.Instance.RequireFeature(Feature.PdfExport);
        File.WriteAllBytes(filePath, RenderTeamPairingsPdf(t, roundNumber, records, teamNames, tpMap, roundDate));
    }

    /// <summary>
    /// One section per team match, ordered by MatchNumber. Each section has a title with both team
    /// names and the match score, and a board table built from the match's JSON board results, with
    /// players resolved through tpMap.
    /// </summary>
    public static byte[] RenderTeamPairingsPdf(Tournament t, int roundNumber, List<TeamMatchRecord> records,
        IReadOnlyDictionary<int, string> teamNames,
        IReadOnlyDictionary<int, TournamentPlayer> tpMap,
        DateTime? roundDate = null,
        bool landscape = false)
    {
        // Same title pattern as RenderPairingsPdf, except that roundNumber and roundDate come from
        // the parameters rather than a Round object.
        string headerSub = AppendDate(ExportStrings.T(StringResources.GetString042(), roundNumber, t.TotalRounds), roundDate);

        return GenerateDocument(t, headerSub, col =>
        {
            foreach (var m in records.OrderBy(r => r.MatchNumber))
            {
                // TryGetValue leaves the out variable null on a miss, so the ??= fallbacks below
                // apply to unknown team ids.
                teamNames.TryGetValue(m.HomeTeamId, out var homeTeamName);
                teamNames.TryGetValue(m.AwayTeamId, out var awayTeamName);
                // An unknown home team gets a fixed placeholder, while an unknown away team gets
                // the localized label from GetString029.
                homeTeamName ??= StringResources.GetString221();
                awayTeamName ??= ExportStrings.T(StringResources.GetString029());

                // Completed matches show the home and away board points joined by a separator;
                // unfinished ones show a fixed placeholder instead of a score.
                var matchLine = m.IsComplete
                    ? $"{m.HomeBoardPoints.ToString(StringResources.GetString207())}{StringResources.GetString223()}{m.AwayBoardPoints.ToString(StringResources.GetString207())}"
                    : StringResources.GetString222();

                col.Item().Column(sec =>
                {
                    var matchTitle = $"{ExportStrings.T(StringResources.GetString224(), m.MatchNumber)}{StringResources.GetString225()}{homeTeamName}{StringResources.GetString058()}{matchLine}{StringResources.GetString058()}{awayTeamName}";
                    sec.Item().PaddingBottom(4)
                        .DefaultTextStyle(s => s.FontSize(11).SemiBold().FontColor(StringResources.GetString193()))
                        .Text(matchTitle);

                    // JSON "null" yields an empty table via the fallback. Malformed JSON, or a
                    // null BoardResultsJson string, makes JsonSerializer throw, which aborts the
                    // whole document.
                    var boardResults = JsonSerializer.Deserialize<List<BoardResultEntry>>(m.BoardResultsJson) ?? new();

                    sec.Item().Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(32);
                            cols.RelativeColumn();
                            cols.ConstantColumn(34);
                            cols.ConstantColumn(46);
                            cols.ConstantColumn(34);
                            cols.RelativeColumn();
                        });

                        table.Header(hdr =>
                        {
                            foreach (var h in new[] { ExportStrings.T(StringResources.GetString025()), ExportStrings.T(StringResources.GetString026()), StringResources.GetString014(), ExportStrings.T(StringResources.GetString027()), StringResources.GetString014(), ExportStrings.T(StringResources.GetString028()) })
                                HeaderCell(hdr.Cell(), h);
                        });

                        // Boards are sorted by number, so the stored JSON order is irrelevant.
                        foreach (var entry in boardResults.OrderBy(b => b.Board))
                        {
                            TournamentPlayer? wp = null, bp = null;
                            // The ids are nullable and may be absent from tpMap; in both cases the
                            // player stays null and the fallback name and rating are printed.
                            if (entry.WhiteTpId.HasValue) tpMap.TryGetValue(entry.WhiteTpId.Value, out wp);
                            if (entry.BlackTpId.HasValue) tpMap.TryGetValue(entry.BlackTpId.Value, out bp);

                            AddCell(entry.Board.ToString());
                            AddCell(wp?.Player.FullName ?? ExportStrings.T(StringResources.GetString029()));
                            AddCell(wp?.RatingAtStart?.ToString() ?? StringResources.GetString021());
                            // The stored result value is cast to GameResult before formatting, so
                            // it must use the same numbering as that enum.
                            AddCell(((GameResult)entry.Result).ToDisplayString(), true, true);
                            AddCell(bp?.RatingAtStart?.ToString() ?? StringResources.GetString021());
                            AddCell(bp?.Player.FullName ?? ExportStrings.T(StringResources.GetString029()));
                        }

                        void AddCell(string text, bool center = false, bool bold = false)
                        {
                            var cell = CellStyle(table.Cell()).DefaultTextStyle(s => bold ? s.FontSize(8).Bold() : s.FontSize(8));
                            if (center)
                                cell = cell.AlignCenter();
                            cell.Text(text);
                        }
                    });
                });
            }
        }, landscape);
    }

    /// <summary>Exportiert die Mannschaftstabelle als PDF.</summary>
    public static void ExportTeamStandingsPdf(Tournament t, List<Team> teams, string filePath)
    {
        LicenseService.Instance.RequireFeature(Feature.PdfExport);
        File.WriteAllBytes(filePath, RenderTeamStandingsPdf(t, teams));
    }

    /// <summary>
    /// Team standings in the order of the given list. An extra column appears only under one
    /// scoring mode.
    /// </summary>
    public static byte[] RenderTeamStandingsPdf(Tournament t, List<Team> teams, bool landscape = false)
    {
        // The same flag controls the column definition, the header cell and the row cell, keeping
        // 6 columns with the extra column or 5 without it. Changing one of the three without the
        // others would shift every cell.
        bool showBerliner = t.TeamScoringMode == TeamScoringMode.BundesligaForfeit;
        return GenerateDocument(t, ExportStrings.T(StringResources.GetString043(), t.CurrentRound), col =>
        {
            col.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(24);   // Platz
                    columns.RelativeColumn();     // Team
                    columns.ConstantColumn(36);   // MP
                    columns.ConstantColumn(36);   // BP
                    if (showBerliner) columns.ConstantColumn(36); // BW
                    columns.ConstantColumn(44);   // Spieler
                });

                table.Header(header =>
                {
                    HeaderCell(header.Cell(), ExportStrings.T(StringResources.GetString010()));
                    HeaderCell(header.Cell(), ExportStrings.T(StringResources.GetString226()));
                    HeaderCell(header.Cell(), StringResources.GetString227());
                    HeaderCell(header.Cell(), StringResources.GetString228());
                    if (showBerliner) HeaderCell(header.Cell(), StringResources.GetString229());
                    HeaderCell(header.Cell(), ExportStrings.T(StringResources.GetString230()));
                });

                // Places are sequential by list position, so teams must come presorted, and tied
                // teams still get distinct places.
                int platz = 1;
                foreach (var team in teams)
                {
                    AddCell(platz.ToString());
                    AddCell(team.Name);
                    AddCell(team.MatchPoints.ToString(StringResources.GetString175()), true);
                    AddCell(team.BoardPoints.ToString(StringResources.GetString217()));
                    if (showBerliner) AddCell(team.BerlinerPoints.ToString(StringResources.GetString217()));
                    // Counts all members in team.Members, whether or not they played.
                    AddCell(team.Members.Count.ToString());
                    platz++;
                }

                void AddCell(string text, bool bold = false)
                {
                    CellStyle(table.Cell()).DefaultTextStyle(s => bold ? s.FontSize(8).Bold() : s.FontSize(8)).Text(text);
                }
            });
        }, landscape);
    }
}
