/*
 * Decides which license features an export needs and which output formats each kind of export
 * content offers. GatesFor turns a content and format pair into a sequence of gates, one for each
 * required feature. MissingEdition walks that sequence, asks the license service about each
 * feature, and keeps the highest edition among the features that are not enabled. Matrix is a
 * separate static table of reachable formats per content. GatesFor does not consult it, so a pair
 * can yield gates even when Matrix does not list that format for the content.
 */
using System.Collections.Generic;

namespace Pribeno.WPF.Services
{
    /// <summary>
    /// Pairs a required feature with the edition that unlocks it and two key strings for its name
    /// and message; every gate built in GatesFor uses the Verein edition.
    /// </summary>
    public sealed record ExportGate(Pribeno.Core.Licensing.Feature Feature,
        Pribeno.Core.Licensing.LicenseEdition Edition, string NameKey, string MsgKey);

    /// <summary>What an export holds.</summary>
    public enum ExportContent { PlayerList, Pairings, AllRounds, Standings, CrossTable, TeamPairings, TeamStandings, Report }

    /// <summary>Where an export goes: the printer or a file format.</summary>
    public enum ExportFormat { Print, Pdf, Html, Csv, Txt, Excel }

    /// <summary>Lizenzregeln und erreichbare Formate je Exportinhalt.</summary>
    public static class ExportCatalog
    {
        /// <summary>Lizenzmerkmale, die eine Kombination aus Inhalt und Format voraussetzt.</summary>
        public static IEnumerable<ExportGate> GatesFor(ExportContent content, ExportFormat format)
        {
            // The conditions are independent, so one pair can yield several gates: AllRounds with
            // Pdf yields DataExport, PrintAllRounds and PdfExport, while PlayerList with Print
            // yields none.
            if (format != ExportFormat.Print)
                yield return new ExportGate(Pribeno.Core.Licensing.Feature.DataExport,
                    Pribeno.Core.Licensing.LicenseEdition.Verein, "Exp_Gate_DataName", "Exp_Gate_DataMsg");
            if (content == ExportContent.CrossTable)
                yield return new ExportGate(Pribeno.Core.Licensing.Feature.CrossTable,
                    Pribeno.Core.Licensing.LicenseEdition.Verein, "Exp_Gate_CrossName", "Exp_Gate_CrossMsg");
            if (content == ExportContent.AllRounds && (format == ExportFormat.Print || format == ExportFormat.Pdf))
                yield return new ExportGate(Pribeno.Core.Licensing.Feature.PrintAllRounds,
                    Pribeno.Core.Licensing.LicenseEdition.Verein, "Exp_Gate_PrintAllName", "Exp_Gate_PrintAllMsg");
            // Report reuses the PrintAllRounds feature and keys, but only for the printer and not
            // for Pdf.
            if (content == ExportContent.Report && format == ExportFormat.Print)
                yield return new ExportGate(Pribeno.Core.Licensing.Feature.PrintAllRounds,
                    Pribeno.Core.Licensing.LicenseEdition.Verein, "Exp_Gate_PrintAllName", "Exp_Gate_PrintAllMsg");
            if (format == ExportFormat.Pdf)
                yield return new ExportGate(Pribeno.Core.Licensing.Feature.PdfExport,
                    Pribeno.Core.Licensing.LicenseEdition.Verein, "Exp_Gate_PdfName", "Exp_Gate_PdfMsg");
            if (format == ExportFormat.Excel)
                yield return new ExportGate(Pribeno.Core.Licensing.Feature.XlsxExport,
                    Pribeno.Core.Licensing.LicenseEdition.Verein, "Exp_Gate_ExcelName", "Exp_Gate_ExcelMsg");
        }

        /// <summary>Ausstattung, die für alle fehlenden Merkmale dieser Kombination nötig ist
        /// (null = bereits freigegeben).</summary>
        public static Pribeno.Core.Licensing.LicenseEdition? MissingEdition(ExportContent content, ExportFormat format)
        {
            // Stays null when no gate is produced or when every gated feature is enabled, which
            // the summary defines as already unlocked.
            Pribeno.Core.Licensing.LicenseEdition? missing = null;
            foreach (var g in GatesFor(content, format))
                if (!Pribeno.Core.Licensing.LicenseService.Instance.IsFeatureEnabled(g.Feature))
                    if (missing == null || g.Edition > missing)
                        missing = g.Edition;
            return missing;
        }

        /// <summary>Erreichbare Formate je Exportinhalt.</summary>
        public static readonly IReadOnlyDictionary<ExportContent, ExportFormat[]> Matrix = new Dictionary<ExportContent, ExportFormat[]>
        {
            [ExportContent.PlayerList]   = new[] { ExportFormat.Print, ExportFormat.Pdf, ExportFormat.Html, ExportFormat.Csv, ExportFormat.Txt },
            [ExportContent.Pairings]     = new[] { ExportFormat.Print, ExportFormat.Pdf, ExportFormat.Html, ExportFormat.Csv, ExportFormat.Txt },
            [ExportContent.AllRounds]    = new[] { ExportFormat.Print, ExportFormat.Pdf, ExportFormat.Html, ExportFormat.Csv, ExportFormat.Txt },
            [ExportContent.Standings]    = new[] { ExportFormat.Print, ExportFormat.Pdf, ExportFormat.Html, ExportFormat.Csv, ExportFormat.Txt },
            [ExportContent.CrossTable]   = new[] { ExportFormat.Print, ExportFormat.Pdf, ExportFormat.Html, ExportFormat.Csv },
            [ExportContent.TeamPairings] = new[] { ExportFormat.Print, ExportFormat.Pdf },
            [ExportContent.TeamStandings]= new[] { ExportFormat.Print, ExportFormat.Pdf, ExportFormat.Html, ExportFormat.Csv, ExportFormat.Txt },
            [ExportContent.Report]       = new[] { ExportFormat.Print, ExportFormat.Pdf, ExportFormat.Excel, ExportFormat.Html },
        };
    }
}
