/*
 * Keeps the process-wide license state: it loads a stored signed license file and activation
 * record, talks to the licensing server to activate, revalidate or deactivate a key, and answers
 * feature and limit questions from the current entitlement set. Initialize runs LoadFromStore
 * synchronously and then, when configured and activated, starts RevalidateAsync without awaiting
 * it. Each path that replaces _current or the read-only flag raises LicenseChanged. Time checks go
 * through NextForwardOnlyUtcNow, which reads and bumps the stored LastSeen so the effective clock
 * does not move backwards across runs.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pribeno.Core.Licensing;

public sealed class LicenseService
{
    private static LicenseService? _instance;
    /// <summary>
    /// Lazily created on first access; the private constructor makes this the only way to get an
    /// instance.
    /// </summary>
    public static LicenseService Instance => _instance ??= new LicenseService();

    private const int LicenseFileTtlSeconds = 63072000;

    private readonly KeygenClient _client = new();
    /// <summary>
    /// Starts as the free license and is reset to it when loading fails, when revalidation finds
    /// the key revoked, and on deactivation; feature checks read its Entitlements.
    /// </summary>
    private LicenseInfo _current = LicenseInfo.Free();
    /// <summary>
    /// Changed only through SetReadOnly and independent of the edition; DeactivateAsync switches it
    /// off.
    /// </summary>
    private bool _readOnly;
    private string? _readOnlyReason;

    public event EventHandler? LicenseChanged;

    private LicenseService() { }

    public static void Initialize()
    {
        var svc = Instance;
        svc.LoadFromStore();
        // The discarded task makes revalidation fire-and-forget: callers get the cached license at
        // once and a later LicenseChanged when the server answers.
        if (KeygenConfig.IsConfigured && LicenseStore.HasActivation())
            _ = svc.RevalidateAsync();
    }

    private void LoadFromStore()
    {
        // Reset first so every early return below leaves the free license in place rather than a
        // stale one.
        _current = LicenseInfo.Free();

        var certificate = LicenseStore.LoadLicenseFile();
        if (certificate == null) return;

        // A certificate that fails verification is ignored and the free license stays.
        var data = LicenseFile.VerifyAndParse(certificate, out _);
        if (data == null) return;

        // An empty fingerprint list means the file is not bound to machines; otherwise the current
        // machine must be listed.
        if (data.MachineFingerprints.Count > 0
            && !data.MachineFingerprints.Contains(MachineFingerprint.Current))
            return;

        var material = LicenseStore.LoadActivation();
        if (material == null || string.IsNullOrEmpty(material.Key)) return;
        // A stored machine id, when present, must match the current fingerprint ignoring case, so
        // a record copied from another machine yields the free license.
        if (!string.IsNullOrEmpty(material.MachineId) &&
            !string.Equals(material.MachineId, MachineFingerprint.Current,
                StringComparison.OrdinalIgnoreCase)) return;

        // Anti-clock-rollback: a license whose lastSeen is later than the
        // embedded FileExpiry is treated as expired, even when wall clock
        // says otherwise.
        var now = NextForwardOnlyUtcNow();
        // Past FileExpiry the stored file is no longer accepted and the app stays on the free
        // license until RevalidateAsync fetches a new one.
        if (data.FileExpiry is { } licExpiry && now > licExpiry)
            return;

        _current = From(data, now);
        // Raised only on success; the early returns leave _current free without an event.
        OnChanged();
    }

    public async Task<ActivationResult> ActivateAsync(string licenseKey)
    {
        // Null and whitespace-only keys both become empty and are rejected before any network
        // call.
        licenseKey = licenseKey?.Trim() ?? "";
        if (licenseKey.Length == 0)
            return new ActivationResult(false, LicenseMessages.EnterKey);

        if (!KeygenConfig.IsConfigured)
            return new ActivationResult(false, LicenseMessages.NotConfigured);

        var fp = MachineFingerprint.Current;
        var validate = await _client.ValidateKeyAsync(licenseKey, fp);

        string? machineId = null;
        var code = validate.Code;
        // These codes mean the key is known but this machine is not registered, so the machine is
        // activated before continuing; on the Valid path machineId stays null.
        if (code == "NO_MACHINE" || code == "NO_MACHINES" || code == "FINGERPRINT_SCOPE_MISMATCH")
        {
            var act = await _client.ActivateMachineAsync(licenseKey, validate.LicenseId ?? "", fp);
            if (!act.Success)
            {
                var msg = act.Code == "MACHINE_LIMIT_EXCEEDED"
                    ? LicenseMessages.DeviceLimit
                    : LicenseMessages.ActivationFailed + act.Detail;
                return new ActivationResult(false, msg);
            }
            machineId = act.MachineId;
        }
        else if (code == KeygenCodes.Expired)
            return new ActivationResult(false, LicenseMessages.KeyExpired);
        else if (code == KeygenCodes.Suspended)
            return new ActivationResult(false, LicenseMessages.KeySuspended);
        else if (code == KeygenCodes.NotFound)
            return new ActivationResult(false, LicenseMessages.KeyNotFound);
        else if (code == KeygenCodes.NetworkError)
            return new ActivationResult(false, LicenseMessages.ServerUnreachable);
        else if (code != KeygenCodes.Valid)
            return new ActivationResult(false,
                LicenseMessages.UnexpectedCode + code + LicenseMessages.UnexpectedCodeSuffix);

        // Reached only for a Valid code or after a successful machine activation.
        var checkout = await _client.CheckoutLicenseFileAsync(
            licenseKey, validate.LicenseId ?? "", LicenseFileTtlSeconds);
        if (!checkout.Success || checkout.Certificate is null)
            return new ActivationResult(false, LicenseMessages.DownloadFailed + checkout.Detail);

        var data = LicenseFile.VerifyAndParse(checkout.Certificate, out var verifyError);
        if (data == null)
            return new ActivationResult(false, verifyError ?? LicenseMessages.NoFingerprint);

        // Both files are written only after the certificate verified, so a failed download or
        // verification leaves the previous stored state untouched.
        LicenseStore.StoreLicenseFile(checkout.Certificate);
        // LastSeen is seeded from the certificate's issue time when present, so the forward-only
        // clock starts from server time rather than the local clock.
        LicenseStore.StoreActivation(new ActivationMaterial
        {
            Key = licenseKey,
            LicenseId = validate.LicenseId,
            MachineId = machineId,
            Fingerprint = fp,
            LastSeen = data.Issued ?? DateTime.UtcNow
        });

        _current = From(data, NextForwardOnlyUtcNow());
        OnChanged();

        return new ActivationResult(true,
            EditionName(_current.Edition) + LicenseMessages.ActivatedCoverage);
    }

    public bool HasActivation => LicenseStore.HasActivation();
    public string? CurrentLicenseKey => LicenseStore.LoadActivation()?.Key;

    public async Task RevalidateAsync()
    {
        if (!KeygenConfig.IsConfigured) return;
        var mat = LicenseStore.LoadActivation();
        // Without both key and license id there is nothing to validate, so stored state is left as
        // is.
        if (mat?.Key == null || mat.LicenseId == null) return;

        var fp = MachineFingerprint.Current;
        var validate = await _client.ValidateKeyAsync(mat.Key, fp);
        // Failure codes outside the revoked list, such as a network error, keep the current
        // license and stored files so offline use continues.
        if (!validate.Valid && validate.Code != KeygenCodes.Valid)
        {
            var code = validate.Code;
            var revoked = code == KeygenCodes.Expired
                || code == KeygenCodes.Banned
                || code == "NO_MACHINE"
                || code == "NO_MACHINES"
                || code == KeygenCodes.Suspended
                || code == KeygenCodes.NotFound
                || code == "FINGERPRINT_SCOPE_MISMATCH";
            if (revoked)
            {
                // Deleting both stored files means the next LoadFromStore also yields the free
                // license.
                LicenseStore.Clear();
                _current = LicenseInfo.Free();
                OnChanged();
            }
            return;
        }

        if (mat.MachineId != null)
            await _client.PingMachineAsync(mat.Key, mat.MachineId);

        DateTime? serverNow = null;
        // If checkout or verification fails, the previous file and _current are kept and only
        // LastSeen and the fingerprint are updated.
        var checkout = await _client.CheckoutLicenseFileAsync(mat.Key, mat.LicenseId, LicenseFileTtlSeconds);
        if (checkout.Success && checkout.Certificate != null)
        {
            var refreshed = LicenseFile.VerifyAndParse(checkout.Certificate, out _);
            if (refreshed != null)
            {
                LicenseStore.StoreLicenseFile(checkout.Certificate);
                // The refreshed file's issue time becomes LastSeen; the local clock is used when
                // it is missing or the checkout failed.
                serverNow = refreshed.Issued;
                _current = From(refreshed, NextForwardOnlyUtcNow());
            }
        }

        mat.LastSeen = serverNow ?? DateTime.UtcNow;
        // Fills only a missing fingerprint; an existing one is kept.
        mat.Fingerprint ??= fp;
        LicenseStore.StoreActivation(mat);
        // Raised after every successful validation, even when the checkout failed and _current is
        // unchanged.
        OnChanged();
    }

    public async Task DeactivateAsync()
    {
        var mat = LicenseStore.LoadActivation();
        // Server deactivation is attempted only with both key and machine id; local state is
        // cleared whatever its result.
        if (mat?.Key != null && mat.MachineId != null)
            await _client.DeactivateMachineAsync(mat.Key, mat.MachineId);

        LicenseStore.Clear();
        _current = LicenseInfo.Free();
        SetReadOnly(false);
        OnChanged();
    }

    /// <summary>
    /// Returns the later of the wall clock and the stored LastSeen and saves it back. Example: with
    /// LastSeen at 10:00 and a clock rolled back to 09:00 it returns 10:00; with the clock at 11:00
    /// it returns 11:00 and stores it. Without an activation record the wall clock is returned
    /// unchanged.
    /// </summary>
    private static DateTime NextForwardOnlyUtcNow()
    {
        var now = DateTime.UtcNow;
        var last = LicenseStore.LoadActivation()?.LastSeen;
        var effective = last is { } l && l > now ? l : now;
        LicenseStore.BumpLastSeen(effective);
        return effective;
    }

    /// <summary>
    /// ExpiresAt is always null; Expiry only sets UpdatesUntil and MaintenanceExpired. Because now
    /// is the forward-only time, rolling the clock back cannot clear MaintenanceExpired.
    /// </summary>
    private static LicenseInfo From(LicenseFileData data, DateTime now)
    {
        var edition = EditionFromEntitlements(data.Entitlements);
        var scopeMismatch = data.Expiry is { } licExpiry && now > licExpiry;
        return new LicenseInfo
        {
            Edition = edition,
            LicenseeName = data.Name,
            LicenseeEmail = data.Email,
            ExpiresAt = null,
            UpdatesUntil = data.Expiry,
            MaintenanceExpired = scopeMismatch,
            MachineId = MachineFingerprint.Current,
            MaxMachines = data.MaxMachines,
            Entitlements = data.Entitlements
        };
    }

    /// <summary>
    /// Profi wins when both edition entitlements are present; any other non-empty set still counts
    /// as Verein, and only an empty set is Free.
    /// </summary>
    private static LicenseEdition EditionFromEntitlements(IReadOnlySet<string> ents)
    {
        if (ents.Contains(EntitlementMap.EditionProfi)) return LicenseEdition.Profi;
        if (ents.Contains(EntitlementMap.EditionVerein)) return LicenseEdition.Verein;
        return ents.Count > 0 ? LicenseEdition.Verein : LicenseEdition.Free;
    }

    private static string EditionName(LicenseEdition e) => e switch
    {
        LicenseEdition.Verein => LicenseMessages.EditionVerein,
        LicenseEdition.Profi => LicenseMessages.EditionProfi,
        _ => LicenseMessages.EditionFree
    };

    public LicenseInfo Current => _current;
    public LicenseEdition Edition => _current.Edition;
    public bool IsReadOnlyMode => _readOnly;
    public string? ReadOnlyReason => _readOnlyReason;

    /// <summary>
    /// Without the unlimited-players entitlement a tournament is capped at 8 players.
    /// </summary>
    public int MaxPlayersPerTournament =>
        IsFeatureEnabled(Feature.UnlimitedPlayers) ? int.MaxValue : 8;

    /// <summary>
    /// The multi-device entitlement is checked first: 10 clients with it, 1 with basic sync only,
    /// otherwise 0.
    /// </summary>
    public int MaxSyncClients =>
        IsFeatureEnabled(Feature.MultiDeviceSyncMulti) ? 10
        : IsFeatureEnabled(Feature.MultiDeviceSync) ? 1 : 0;

    /// <summary>
    /// The larger tier is checked first, so holding both gives 1000; holding neither gives 20.
    /// </summary>
    public int MaxPlayerDatabaseSize =>
        IsFeatureEnabled(Feature.PlayerDbLarge) ? 1000
        : IsFeatureEnabled(Feature.PlayerDbMedium) ? 100
        : 20;

    public bool IsFeatureEnabled(Feature f) =>
        IsEntitlementSatisfied(f);

    /// <summary>
    /// Features in this set also need unexpired maintenance; all others need only their
    /// entitlement.
    /// </summary>
    private static readonly HashSet<Feature> _onlineFeatures = new()
    {
        Feature.DsbSearch,
        Feature.ClubImport,
        Feature.FideSearch,
        Feature.FideListSync,
        Feature.DwzOnlineSubmit
    };

    internal bool IsEntitlementSatisfied(Feature feature)
    {
        var ent = MapFeatureToEntitlement(feature);
        // A feature with no mapped entitlement is always allowed, so a Feature value without a
        // case in MapFeatureToEntitlement counts as free.
        return ent == null || _current.Entitlements.Contains(ent);
    }

    public void RequireFeature(Feature f)
    {
        if (!IsEntitlementSatisfied(f))
            throw new LicenseViolationException(f, LicenseViolationReason.NotLicensed);
    }

    public bool IsOnlineSubscriptionActive => !_current.MaintenanceExpired;

    /// <summary>
    /// Example: FideSearch with its entitlement but MaintenanceExpired true gives false, while
    /// PdfExport in the same state gives true because it is not in the online set.
    /// </summary>
    internal bool IsOnlineFeatureGranted(Feature feature) =>
        IsEntitlementSatisfied(feature) && !(_onlineFeatures.Contains(feature) && _current.MaintenanceExpired);

    internal void RequireOnlineFeatureGranted(Feature feature)
    {
        if (!IsEntitlementSatisfied(feature))
            throw new LicenseViolationException(feature, LicenseViolationReason.NotLicensed);
        // Checked after the entitlement so an unlicensed feature reports NotLicensed rather than
        // SubscriptionExpired.
        if (_onlineFeatures.Contains(feature) && _current.MaintenanceExpired)
            throw new LicenseViolationException(feature, LicenseViolationReason.SubscriptionExpired);
    }

    public bool IsOnlineFeatureEnabled(Feature f) => IsOnlineFeatureGranted(f);
    public void RequireOnlineFeature(Feature f) => RequireOnlineFeatureGranted(f);

    /// <summary>
    /// Several features share one entitlement: DsbSearch, DwzExport, FideListSync and
    /// DwzOnlineSubmit all need RatingDsbSearch, and TrfExport and TrfImport both need ExportTrf.
    /// </summary>
    private static string? MapFeatureToEntitlement(Feature feature) => feature switch
    {
        Feature.DoubleRoundRobin => EntitlementMap.PairingDoubleRoundRobin,
        Feature.Knockout => EntitlementMap.PairingKnockout,
        Feature.TeamTournament => EntitlementMap.PairingTeams,
        Feature.Serpentine => EntitlementMap.PairingSerpentine,
        Feature.BursteinPairing => EntitlementMap.PairingBurstein,
        Feature.ManualPairing => EntitlementMap.PairingManual,
        Feature.AbsenceWithdrawal => EntitlementMap.PairingWithdraw,
        Feature.TiebreakConfig => EntitlementMap.PairingTiebreaks,
        Feature.CrossTable => EntitlementMap.PairingCrosstable,
        Feature.DwzCalculation => EntitlementMap.RatingDwz,
        Feature.EloCalculation => EntitlementMap.RatingElo,
        Feature.RatingPreview => EntitlementMap.RatingPreview,
        Feature.DsbSearch => EntitlementMap.RatingDsbSearch,
        Feature.DwzExport => EntitlementMap.RatingDsbSearch,
        Feature.FideListSync => EntitlementMap.RatingDsbSearch,
        Feature.DwzOnlineSubmit => EntitlementMap.RatingDsbSearch,
        Feature.FideSearch => EntitlementMap.RatingFideSearch,
        Feature.ClubImport => EntitlementMap.RatingClubImport,
        Feature.PdfExport => EntitlementMap.ExportPdf,
        Feature.XlsxExport => EntitlementMap.ExportXlsx,
        Feature.TrfExport => EntitlementMap.ExportTrf,
        Feature.TrfImport => EntitlementMap.ExportTrf,
        Feature.TournamentReport => EntitlementMap.ExportReport,
        Feature.PrintAllRounds => EntitlementMap.ExportPrintFull,
        Feature.LogoBranding => EntitlementMap.ExportLogoUpload,
        Feature.UnbrandedExport => EntitlementMap.ExportNoBranding,
        Feature.UnlimitedPlayers => EntitlementMap.PlayersUnlimited,
        Feature.AllThemes => EntitlementMap.ThemesAll,
        Feature.MultiDeviceSync => EntitlementMap.SyncEnabled,
        Feature.MultiDeviceSyncMulti => EntitlementMap.SyncMulti,
        Feature.PlayerDbMedium => EntitlementMap.PlayerDb100,
        Feature.PlayerDbLarge => EntitlementMap.PlayerDbUnlimited,
        Feature.DisplayBoard => EntitlementMap.DisplayBoard,
        Feature.DataExport => Entitlement.DataExport,
        _ => null
    };

    public void SetReadOnly(bool readOnly, string? reason = null)
    {
        // Repeating the same flag and reason returns early, so listeners are not notified for
        // redundant calls.
        if (_readOnly == readOnly && _readOnlyReason == reason) return;
        _readOnly = readOnly;
        _readOnlyReason = reason;
        OnChanged();
    }

    private void OnChanged() => LicenseChanged?.Invoke(this, EventArgs.Empty);
}
