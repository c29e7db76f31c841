using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.Export.Dsb;
using Pribeno.WPF.Localization;
using Microsoft.EntityFrameworkCore;

namespace Pribeno.WPF.Services;

/// <summary>
/// UI flow around DsbSubmissionService: gathers input data from the DB, validates it with
/// user dialogs, offers submission after a tournament is finished and supports manual triggering.
/// </summary>
public static class DsbOnlineReportFlow
{
    /// <summary>
    /// Eligible: finished, rated, and with a rating system set.
    /// </summary>
    public static bool IsEligible(Tournament t) =>
        t.IsFinished && t.IsRated && t.RatingSystem != RatingSystem.None;

    public static bool AlreadySubmitted(Tournament t) => t.DsbSubmittedAtUtc != null;

    public static DwzReportInput BuildInput(AppDbContext db, Tournament t, Guid? fileUuid = null)
    {
        var players = db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id)
            .OrderBy(tp => tp.StartingRank)
            .ToList();
        var rounds = db.Rounds
            .Include(r => r.Pairings)
            .Where(r => r.TournamentId == t.Id)
            .OrderBy(r => r.RoundNumber)
            .ToList();
        var teamMatches = t.IsTeamTournament
            ? db.TeamMatchRecords.Where(m => m.TournamentId == t.Id).ToList()
            : new List<TeamMatchRecord>();
        return new DwzReportInput
        {
            Tournament = t,
            Players = players,
            Rounds = rounds,
            TeamMatches = teamMatches,
            System = "Pribeno 1.2.3",
            FileUuid = fileUuid,
        };
    }

    public static string FormatIssues(IEnumerable<DwzReportIssue> issues) =>
        string.Join("\n", issues.Select(i => "• " + string.Format(
            LocalizationManager.T($"Exp_Dsb_Issue_{i.Kind}"), i.Detail)));

    /// <summary>
    /// Offer after finishing a tournament: silent when submission is unavailable, the tournament
    /// is not eligible or already submitted, or the online feature is not licensed.
    /// </summary>
    public static async Task OfferAfterFinishAsync(AppDbContext db, Tournament t)
    {
        if (!DsbSubmissionService.CanSubmit) return;
        if (!IsEligible(t) || AlreadySubmitted(t)) return;
        if (!LicenseService.Instance.IsOnlineFeatureEnabled(Feature.DsbOnlineSubmission)) return;
        if (!AppDialog.Confirm(LocalizationManager.T("Exp_DsbOnline_Offer"), LocalizationManager.T("Exp_DsbOnline_Title")))
            return;
        await RunAsync(db, t);
    }

    /// <summary>
    /// Manual submission: checks availability, license, eligibility and previous submission,
    /// validates the input with user dialogs, assigns the tournament id if missing and posts the report.
    /// </summary>
    public static async Task RunAsync(AppDbContext db, Tournament t)
    {
        var title = LocalizationManager.T("Exp_DsbOnline_Title");
        if (!DsbSubmissionService.CanSubmit)
        {
            AppDialog.Info(LocalizationManager.T("Exp_DsbOnline_NotAvailable"), title);
            return;
        }
        if (!OnlineFeatureGate.Ensure(
            Feature.DsbOnlineSubmission,
            LocalizationManager.T("Exp_DsbOnline_GateName"),
            LocalizationManager.T("OnlineFeature_Body"),
            LicenseService.RequiredOnlineEdition))
            return;
        if (!IsEligible(t))
        {
            AppDialog.Warn(LocalizationManager.T("Exp_DsbOnline_NotEligible"), title);
            return;
        }
        if (AlreadySubmitted(t))
        {
            var ts = t.DsbSubmittedAtUtc!.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            AppDialog.Info(string.Format(LocalizationManager.T("Exp_DsbOnline_AlreadyFmt"), ts), title);
            return;
        }

        try
        {
            var uuid = Guid.NewGuid();
            var input = BuildInput(db, t, uuid);
            var validation = DwzReportValidator.Validate(input);
            if (!validation.IsValid)
            {
                AppDialog.Warn(LocalizationManager.T("Exp_Dsb_ErrHeader") + "\n\n" + FormatIssues(validation.Errors), title);
                return;
            }
            if (validation.Warnings.Count > 0 && !AppDialog.Confirm(
                    LocalizationManager.T("Exp_Dsb_WarnHeader") + "\n\n" +
                    FormatIssues(validation.Warnings) + "\n\n" +
                    LocalizationManager.T("Exp_Dsb_ContinueQuestion"), title))
                return;

            if (string.IsNullOrWhiteSpace(t.DsbTournamentUuid))
            {
                t.DsbTournamentUuid = Guid.NewGuid().ToString();
                db.SaveChanges();
            }

            if (!AppDialog.Confirm(LocalizationManager.T("Exp_DsbOnline_FinalWarn"), title))
                return;

            var result = await DsbSubmissionService.SubmitOnlineAsync(input, CancellationToken.None);
            if (result.Submitted)
            {
                t.DsbSubmittedAtUtc = DateTime.UtcNow;
                t.DsbSubmittedFileUuid = result.FileUuid.ToString();
                db.SaveChanges();
                AppDialog.Info(string.Format(LocalizationManager.T("Exp_DsbOnline_SuccessFmt"), result.Message ?? ""), title);
                return;
            }
            AppDialog.Warn(string.Format(LocalizationManager.T("Exp_DsbOnline_FailedFmt"), result.Message ?? "—"), title);
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_ExportFmt"), ex.Message));
        }
    }
}
