using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.Export.Dsb;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Services;

/// <summary>
/// Online-Meldung eines DWZ-ausgewerteten Turniers an den DSB: freiwilliges
/// Angebot nach Turnierabschluss bzw. manueller Aufruf.
/// </summary>
public static class DsbOnlineReportFlow
{
    /// <summary>Turnier ist fuer die DSB-Meldung geeignet (nur DWZ).</summary>
    public static bool IsEligible(Tournament t)
        => t.IsFinished && t.IsRated && t.RatingSystem != RatingSystem.Fide;

    public static bool AlreadySubmitted(Tournament t) => t.DsbSubmittedAtUtc.HasValue;

    public static DwzReportInput BuildInput(AppDbContext db, Tournament t,
        Guid? fileUuid = null)
    {
        var players = db.TournamentPlayers.Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id)
            .OrderBy(tp => tp.StartingRank).ToList();
        var rounds = db.Rounds.Include(r => r.Pairings)
            .Where(r => r.TournamentId == t.Id)
            .OrderBy(r => r.RoundNumber).ToList();
        var team = t.IsTeamTournament
            ? db.TeamMatchRecords.Where(m => m.TournamentId == t.Id).ToList()
            : new List<TeamMatchRecord>();
        return new DwzReportInput
        {
            Tournament = t, Players = players, Rounds = rounds,
            TeamMatches = team, System = "Pribeno 1.2.13",
            FileUuid = fileUuid
        };
    }

    public static string FormatIssues(IEnumerable<DwzReportIssue> issues)
        => string.Join("\n",
            issues.Select(i =>
                "• " + string.Format(
                    LocalizationManager.T("Exp_Dsb_Issue_" + i.Kind), i.Detail)));

    /// <summary>Nach Turnierabschluss anbieten (freiwillig).</summary>
    public static async Task OfferAfterFinishAsync(AppDbContext db, Tournament t)
    {
        if (!DsbSubmissionService.CanSubmit) return;
        if (!IsEligible(t) || AlreadySubmitted(t)) return;
        // Server-gesteuerter Feature-Status.
        if (!LicenseService.Instance.IsOnlineFeatureEnabled(Feature.DwzOnlineSubmit))
            return;
        if (!AppDialog.Confirm(LocalizationManager.T("Exp_DsbOnline_Offer"),
                LocalizationManager.T("Exp_DsbOnline_Title")))
            return;
        await RunAsync(db, t);
    }

    public static async Task RunAsync(AppDbContext db, Tournament t)
    {
        if (!DsbSubmissionService.CanSubmit)
        {
            AppDialog.Info(LocalizationManager.T("Exp_DsbOnline_NotAvailable"),
                LocalizationManager.T("Exp_DsbOnline_Title"));
            return;
        }
        if (!OnlineFeatureGate.Ensure(Feature.DwzOnlineSubmit,
                LocalizationManager.T("Exp_DsbOnline_GateName"), LocalizationManager.T("Connectivity"), LicenseEdition.Profi))
            return;
        if (!IsEligible(t))
        {
            AppDialog.Warn(LocalizationManager.T("Exp_DsbOnline_NotEligible"),
                LocalizationManager.T("Exp_DsbOnline_Title"));
            return;
        }
        if (AlreadySubmitted(t))
        {
            AppDialog.Info(string.Format(
                LocalizationManager.T("Exp_DsbOnline_AlreadyFmt"),
                t.DsbSubmittedAtUtc!.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")),
                LocalizationManager.T("Exp_DsbOnline_Title"));
            return;
        }

        try
        {
            // Neue DWZ-Datei-UUID fuer diese Meldung.
            var fileUuid = Guid.NewGuid();
            var input = BuildInput(db, t, fileUuid);
            var validation = DwzReportValidator.Validate(input);
            if (!validation.IsValid)
            {
                AppDialog.Warn(LocalizationManager.T("Exp_Dsb_ErrHeader") + "\n\n"
                    + FormatIssues(validation.Errors),
                    LocalizationManager.T("Exp_DsbOnline_Title"));
                return;
            }
            if (validation.Warnings.Count > 0 && !AppDialog.Confirm(
                    LocalizationManager.T("Exp_Dsb_WarnHeader") + "\n\n"
                    + FormatIssues(validation.Warnings) + "\n\n"
                    + LocalizationManager.T("Exp_Dsb_ContinueQuestion"),
                    LocalizationManager.T("Exp_DsbOnline_Title")))
                return;

            // DSB-Turnier-UUID beim ersten Mal erzeugen und speichern.
            if (string.IsNullOrWhiteSpace(t.DsbTournamentUuid))
            {
                t.DsbTournamentUuid = Guid.NewGuid().ToString();
                db.SaveChanges();
            }
            if (!AppDialog.Confirm(LocalizationManager.T("Exp_DsbOnline_FinalWarn"),
                    LocalizationManager.T("Exp_DsbOnline_Title")))
                return;

            var outcome = await DsbSubmissionService.SubmitOnlineAsync(input);
            if (outcome.Submitted)
            {
                t.DsbSubmittedAtUtc = DateTime.UtcNow;
                t.DsbSubmittedFileUuid = outcome.FileUuid.ToString();
                db.SaveChanges();
                AppDialog.Info(string.Format(
                    LocalizationManager.T("Exp_DsbOnline_SuccessFmt"),
                    outcome.Message ?? ""),
                    LocalizationManager.T("Exp_DsbOnline_Title"));
            }
            else
                AppDialog.Warn(string.Format(
                    LocalizationManager.T("Exp_DsbOnline_FailedFmt"),
                    outcome.Message ?? "—"),
                    LocalizationManager.T("Exp_DsbOnline_Title"));
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(
                LocalizationManager.T("Exp_Err_ExportFmt"), ex.Message));
        }
    }
}
