using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Licensing;
using Pribeno.Core.Services;
using Pribeno.Data;
using Pribeno.WPF.Localization;

#nullable enable

namespace Pribeno.WPF.Services;

/// <summary>
/// Aktualisiert Elo-Zahlen aus der amtlichen FIDE-Liste und bietet den Abruf
/// beim Start an, wenn sie veraltet ist.
/// </summary>
public static class FideSyncFlow
{
    /// <summary>Wie lange die letzte Synchronisierung zurückliegen darf, bis
    /// sie als veraltet gilt.</summary>
    public const int StaleDays = 35;
    private const int OfferCooldownDays = 7;

    public static bool IsStale =>
        App.Settings.LastFideListSyncUtc is not { } last
        || (DateTime.UtcNow - last).TotalDays > StaleDays;

    /// <summary>Letzte Synchronisierung als Datum (Ortszeit).</summary>
    public static string LastSyncDisplay =>
        App.Settings.LastFideListSyncUtc is { } last
            ? last.ToLocalTime().ToString("dd.MM.yyyy")
            : LocalizationManager.T("Fide_Age_Never");

    /// <summary>Lädt die FIDE-Liste und übernimmt die Zahlen.
    /// <paramref name="progress"/> meldet den Fortschritt für ein Splash-Fenster;
    /// ohne ihn erscheint ein Abschlussdialog.</summary>
    public static async Task<bool> RunAsync(AppDbContext globalDb, Action<string>? progress = null)
    {
        if (!OnlineFeatureGate.Ensure(
                Feature.FideListSync,
                LocalizationManager.T("Pdb_Gate_FideListName"),
                LocalizationManager.T("Pdb_Gate_SyncBody"), LicenseEdition.Verein))
        {
            return false;
        }

        var withFideId = globalDb.Players.AsEnumerable()
            .Select(p => new { Player = p, Id = FideRatingListService.TryParseFideId(p.FideId) })
            .Where(x => x.Id.HasValue)
            .ToList();
        if (withFideId.Count == 0)
        {
            AppDialog.Info(LocalizationManager.T("Pdb_SyncFide_None"), LocalizationManager.T("Pdb_Sync_NoneTitle"));
            return false;
        }
        if (!AppDialog.Confirm(
                string.Format(LocalizationManager.T("Pdb_SyncFide_ConfirmFmt"), withFideId.Count),
                LocalizationManager.T("Pdb_SyncFide_Title")))
        {
            return false;
        }

        string? xmlPath = null;
        try
        {
            progress?.Invoke(LocalizationManager.T("Pdb_SyncFide_Downloading"));
            var service = new FideRatingListService();
            var workDir = Path.Combine(Path.GetTempPath(), "Pribeno_fide_list");
            xmlPath = await service.DownloadAsync(FideRatingListKind.Standard, workDir);

            progress?.Invoke(LocalizationManager.T("Pdb_SyncFide_Matching"));
            var byId = withFideId.GroupBy(x => x.Id!.Value).ToDictionary(g => g.Key, g => g.Select(x => x.Player).ToList());
            var updated = 0;
            var matched = 0;
            await Task.Run(() =>
            {
                foreach (var entry in FideRatingListService.ParseXml(xmlPath))
                {
                    if (!byId.TryGetValue(entry.FideId, out var players)) continue;
                    matched++;
                    foreach (var player in players)
                    {
                        if (FideRatingListService.ApplyTo(player, entry)) updated++;
                    }
                }
            });
            globalDb.SaveChanges();

            App.Settings.LastFideListSyncUtc = DateTime.UtcNow;
            App.Settings.Save();

            var message = string.Format(LocalizationManager.T(""),
                matched, updated, withFideId.Count - matched);
            if (progress != null) progress(message);
            else AppDialog.Info(message, LocalizationManager.T("Pdb_SyncFide_Title"));
            return true;
        }
        catch (Exception ex)
        {
            AppDialog.Error(ex.Message, null);
            progress?.Invoke(LocalizationManager.T("Pdb_SyncFide_Failed"));
            return false;
        }
        finally
        {
            if (xmlPath != null) { try { File.Delete(xmlPath); } catch { } }
        }
    }

    /// <summary>Beim Start anbieten, wenn Spieler mit FIDE-ID vorhanden und die
    /// Zahlen veraltet sind. Nach einem Angebot wird einige Tage nicht erneut
    /// gefragt, sonst fragt die APP bei jedem Start dieselbe Frage.</summary>
    public static async Task OfferOnStartupAsync()
    {
        if (!IsStale) return;
        if (App.Settings.LastFideOfferUtc is { } last && (DateTime.UtcNow - last).TotalDays < OfferCooldownDays) return;
        if (!LicenseService.Instance.IsOnlineFeatureEnabled(Feature.FideListSync)) return;

        using var db = DatabaseFactory.OpenPlayerDatabase();
        if (!db.Players.AsEnumerable().Any(p => FideRatingListService.TryParseFideId(p.FideId).HasValue)) return;

        App.Settings.LastFideOfferUtc = DateTime.UtcNow;
        App.Settings.Save();
        if (!AppDialog.Confirm(
                string.Format(LocalizationManager.T("Fide_Offer_BodyFmt"), LastSyncDisplay),
                LocalizationManager.T("Fide_Offer_Title")))
        {
            return;
        }
        await RunAsync(db);
    }
}
