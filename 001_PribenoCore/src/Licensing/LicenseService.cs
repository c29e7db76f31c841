/*
 * Keeps one in-memory license state that starts as Free, is rebuilt from the signed, cached
 * license file at start-up, and is replaced after online activation, background revalidation or
 * deactivation. Activation and revalidation both validate the key against the license server,
 * register this machine when the server reports it unregistered, check out a fresh license file,
 * verify it and persist it together with a settings record holding key, license id, machine id,
 * fingerprint, last validation time and machine count. Feature queries only read the in-memory
 * entitlements and, for three online services, compare the subscription date with a clock that
 * never runs behind the last validation. Every change of effective state is announced through one
 * event.
 */
namespace Pribeno.Core.Licensing;

/// <summary>
/// Singleton coordinating the license lifecycle: activation, validation and transparent
/// offline fallback to the cached license file. Has no dependency on the UI.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Created lazily on the first access of Instance; the private constructor keeps it the only
    /// instance.
    /// </summary>
    private static LicenseService? _instance;

    public static LicenseService Instance => _instance ??= new LicenseService();

    private readonly KeygenClient _keygen = new();
    /// <summary>
    /// Starts as Free, so any feature query before Initialize answers as for an unlicensed install;
    /// only LoadCachedLicense, ActivateAsync, RevalidateAsync and DeactivateAsync replace it.
    /// </summary>
    private LicenseInfo _current = LicenseInfo.Free();

    /// <summary>
    /// These features need, beyond their entitlement, a subscription date that has not passed.
    /// DwzExport maps to the same entitlement as DsbSearch but is not listed here, so it stays
    /// available after the subscription ends.
    /// </summary>
    private static readonly HashSet<Feature> _onlineFeatures = new()
    {
        Feature.DsbSearch,
        Feature.FideListSync,
        Feature.DwzOnlineSubmit
    };

    private LicenseService() { }

    // ----------------------------------------------------------------------------------
    // Start-up
    // ----------------------------------------------------------------------------------

    /// <summary>
    /// Loads the cached license synchronously (so the application starts with the correct
    /// license state) and starts an optional background revalidation. Call once at
    /// application start.
    /// </summary>
    public static void Initialize()
    {
        var service = Instance;
        // Runs before anything is awaited, so the first feature query already sees the cached
        // edition.
        service.LoadCachedLicense();

        // Background revalidation - deliberately not awaited here, the application must
        // start regardless of network status.
        if (KeygenConfig.IsConfigured && LicenseStorage.HasLicenseFile())
        {
            // Any state this task changes reaches listeners later through LicenseChanged; without
            // a license file no revalidation is started at all.
            _ = service.RevalidateAsync();
        }
    }

    /// <summary>
    /// Computes the effective state from the cached license file. Deliberately *not*
    /// guarded by <see cref="KeygenConfig.IsConfigured"/>: an existing valid license
    /// remains effective offline, i.e. without network access. Cache invalid, license
    /// key empty or the activation belongs to another machine -> Free.
    /// </summary>
    private void LoadCachedLicense()
    {
        // Reset first, so each early return below leaves the service at Free rather than at a
        // previously loaded state.
        _current = LicenseInfo.Free();

        var content = LicenseStorage.ReadLicenseFile();
        if (content == null) return;

        // A null result, whatever its cause, keeps Free; the error text is discarded because
        // start-up has no one to report it to.
        var data = LicenseFile.VerifyAndParse(content, out _);
        if (data == null)
            return;

        // An empty fingerprint list means the file is not bound to machines; otherwise this
        // machine's fingerprint must appear in it.
        if (data.MachineFingerprints.Count > 0 &&
            !data.MachineFingerprints.Contains(MachineFingerprint.Current))
            return;

        // A verified file alone does not count as an activation; the stored key must also exist.
        var settings = LicenseStorage.LoadSettings();
        if (settings == null || string.IsNullOrEmpty(settings.LicenseKey))
            return;

        // Activation bound to another machine.
        if (!string.IsNullOrEmpty(settings.MachineFingerprint) &&
            !string.Equals(settings.MachineFingerprint, MachineFingerprint.Current,
                StringComparison.OrdinalIgnoreCase))
            return;

        // License file expired (file expiry set, independent of the maintenance period).
        var now = GetSecureCurrentTime();
        // Uses the secure time, so setting the system clock back does not revive an expired file.
        // The maintenance date is handled separately in BuildLicenseInfo and never drops the
        // license to Free.
        if (data.FileExpiry.HasValue && now > data.FileExpiry.Value)
            return;

        // The stored machine count may be null, which BuildLicenseInfo turns into zero active
        // machines.
        _current = BuildLicenseInfo(data, now, settings.MachineCount);
        // Raised only when a license was actually loaded; the early returns to Free raise nothing.
        RaiseLicenseChanged();
    }

    // ----------------------------------------------------------------------------------
    // Activation
    // ----------------------------------------------------------------------------------

    /// <summary>
    /// Activates a license key for this machine: validate, register the machine if
    /// needed, fetch the license file and cache it. On success the
    /// <see cref="LicenseInfo"/> change is broadcast via <see cref="LicenseChanged"/>.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string licenseKey)
    {
        // Null and whitespace-only input both become an empty string, which the next check
        // rejects.
        licenseKey = licenseKey?.Trim() ?? "";
        if (licenseKey.Length == 0)
            return new ActivationResult(false, "No license key entered.");
        if (!KeygenConfig.IsConfigured)
            return new ActivationResult(false, "License server is not configured.");

        // The same fingerprint is used for validation, machine activation and the saved settings,
        // so the start-up binding check later compares against exactly this value.
        var fingerprint = MachineFingerprint.Current;

        // --- Step 1: validate the key for this machine ---------------------------------
        var validation = await _keygen.ValidateKeyAsync(licenseKey, fingerprint);

        // Stays null when no machine had to be registered; it then also keeps the reported machine
        // count from being raised below and is saved as the settings' MachineId.
        string? machineBackendId = null;
        var validateCode = validation.Code;
        // Each of these three codes means the key itself was accepted but this machine is not
        // registered, so all of them lead to machine activation.
        if (validateCode == "NO_MACHINE" ||
            validateCode == Pribeno.Features.Strings.Strings.Entitlements.NoMachinesCode() ||
            validateCode == Pribeno.Features.Strings.Strings.Entitlements.MachineScopeCode())
        {
            // --- Step 2: activate this machine -------------------------------------------
            var machine = await _keygen.ActivateMachineAsync(
                licenseKey, validation.LicenseId ?? "", fingerprint);

            // On failure nothing is written locally and the current state is left unchanged.
            if (!machine.Success)
            {
                // Machine limit reached etc. - nothing registered, no activation.
                var message2 = machine.Code == "MACHINE_LIMIT_EXCEEDED"
                    ? "The maximum number of machines for this license is already reached."
                    : "Machine activation failed: " + machine.Detail;
                return new ActivationResult(false, message2);
            }

            machineBackendId = machine.MachineId;
        }
        else if (validateCode != "MAINTENANCE_EXPIRED")
        {
            // Every code other than the three machine codes and MAINTENANCE_EXPIRED ends
            // activation here; unknown codes are shown verbatim in parentheses.
            var message = validateCode switch
            {
                "NOT_FOUND" => "The license key is not known.",
                "SUSPENDED" => "The license is suspended.",
                "EXPIRED" => "The license has expired.",
                "TOTP_MISSING" =>
                    "The license for this application requires a protected checkout file. "
                  + "Contact support.",
                _ => "The license could not be validated (" + validateCode + ")."
            };
            return new ActivationResult(false, message);
        }

        // --- Step 3: fetch + cache the license file ------------------------------------
        var checkout = await _keygen.CheckoutLicenseFileAsync(
            licenseKey, validation.LicenseId ?? "", 730 * 24 * 3600);

        // The checkout above asks for 730 × 24 × 3600 = 63,072,000 seconds, that is 730 days.
        var checkoutCertificate = checkout.Certificate;
        // If this fails after step 2, the machine stays registered on the server while nothing is
        // saved locally.
        if (!checkout.Success || checkoutCertificate == null)
            return new ActivationResult(false, "Checkout failed: " + checkout.Detail);

        // The file is verified before it is saved, so a file that fails verification never reaches
        // disk.
        var certificate = LicenseFile.VerifyAndParse(checkoutCertificate, out var parseError);

        if (certificate == null)
            return new ActivationResult(false, parseError ?? "Invalid license file.");

        // A machine registered in step 2 is not yet part of the count reported by the
        // validation.
        var effectiveMachineCount = validation.MachineCount;
        // Example: the validation reported 2 machines and step 2 registered this one, so 3 is
        // stored; a null count stays null.
        if (machineBackendId != null && effectiveMachineCount.HasValue)
            effectiveMachineCount = effectiveMachineCount + 1;

        // The file and the settings are both needed: LoadCachedLicense returns Free if either is
        // missing.
        LicenseStorage.SaveLicenseFile(checkoutCertificate);

        // LastValidation prefers the file's issue time; the secure clock later treats it as a
        // lower bound for the current time.
        var settings = new LicenseSettings
        {
            LicenseKey = licenseKey,
            LicenseId = validation.LicenseId,
            MachineId = machineBackendId,
            MachineFingerprint = fingerprint,
            LastValidation = certificate.Issued ?? DateTime.UtcNow,
            MachineCount = effectiveMachineCount
        };
        LicenseStorage.SaveSettings(settings);

        // The new state is built from the certificate just verified, not by rereading the saved
        // file.
        _current = BuildLicenseInfo(certificate, GetSecureCurrentTime(), effectiveMachineCount);
        RaiseLicenseChanged();

        // The success message names the edition derived from the new file's entitlements.
        var edition = DescribeEdition(_current.Edition);
        return new ActivationResult(true, edition + " license activated successfully.");
    }

    // ----------------------------------------------------------------------------------
    // Revalidation
    // ----------------------------------------------------------------------------------

    /// <summary>True if a cached license file exists.</summary>
    public bool HasActivation => LicenseStorage.HasLicenseFile();

    /// <summary>
    /// Reads the settings from storage on every access.
    /// </summary>
    public string? CurrentLicenseKey => LicenseStorage.LoadSettings()?.LicenseKey;

    /// <summary>Result of the last background revalidation.</summary>
    public RevalidationStatus? LastRevalidation { get; private set; }

    /// <summary>
    /// Revalidates the license against the backend and refreshes the cached license
    /// file. A revoked license falls back to Free; network problems keep the cached
    /// license.
    /// </summary>
    public async Task RevalidateAsync()
    {
        if (!KeygenConfig.IsConfigured)
            return;

        var settings = LicenseStorage.LoadSettings();
        // LicenseId is only written by ActivateAsync, so without a completed activation nothing is
        // revalidated.
        if (settings?.LicenseKey == null || settings.LicenseId == null)
            return;

        var fingerprint = MachineFingerprint.Current;
        var result = await _keygen.ValidateKeyAsync(settings.LicenseKey, fingerprint);

        // Reported through LastRevalidation so callers can tell a silent re-registration happened.
        var machineSwapped = false;

        // Machine registration dropped (license server lost this machine, e.g.
        // after a reinstall) -> re-register so the license is usable again,
        // without asking the customer.
        if (!result.Valid && result.Code == "NO_MACHINE" && settings.MachineId != null)
        {
            // Removes the stale registration before registering again; its outcome is not checked.
            await _keygen.DeactivateMachineAsync(settings.LicenseKey, settings.MachineId);
            var machine = await _keygen.ActivateMachineAsync(
                settings.LicenseKey, settings.LicenseId, fingerprint);
            // If re-registration fails, result keeps the original NO_MACHINE answer, which the
            // check further down treats as revoked.
            if (machine.Success && machine.MachineId != null)
            {
                settings.MachineId = machine.MachineId;
                LicenseStorage.SaveSettings(settings);
                // Validated again so the decisions below use the answer for the newly registered
                // machine.
                result = await _keygen.ValidateKeyAsync(settings.LicenseKey, fingerprint);
                machineSwapped = true;
            }
        }

        // MAINTENANCE_EXPIRED counts as usable, as in activation: the license stays, only
        // MaintenanceExpired reflects the date.
        if (result.Valid || result.Code == "MAINTENANCE_EXPIRED")
        {
            // A missing count from the server keeps the previously stored one.
            if (result.MachineCount != null)
                settings.MachineCount = result.MachineCount;

            DateTime? serverTime = null;
            var checkoutValid = false;

            // Refresh the license file. Every failure below simply leaves the cached
            // license file untouched.
            var checkout = await _keygen.CheckoutLicenseFileAsync(
                settings.LicenseKey, settings.LicenseId, 730 * 24 * 3600);
            var checkoutCertificate = checkout.Certificate;
            if (checkout.Success && checkoutCertificate != null)
            {
                var refreshed = LicenseFile.VerifyAndParse(checkoutCertificate, out _);
                if (refreshed != null)
                {
                    LicenseStorage.SaveLicenseFile(checkoutCertificate);
                    // The issue time of the fresh file serves as server-side time for
                    // LastValidation.
                    serverTime = refreshed.Issued;
                    // The state is replaced only when the new file verifies; otherwise the state
                    // loaded from the cache stays in effect.
                    _current = BuildLicenseInfo(refreshed, GetSecureCurrentTime(), settings.MachineCount);
                    checkoutValid = true;
                }
            }

            // Without a fresh file the system time is stored, which may be earlier than a previous
            // LastValidation.
            settings.LastValidation = serverTime ?? DateTime.UtcNow;
            // Only a missing fingerprint is filled in; an existing one is never overwritten here.
            if (settings.MachineFingerprint == null)
                settings.MachineFingerprint = fingerprint;
            LicenseStorage.SaveSettings(settings);

            LastRevalidation = new RevalidationStatus(
                DateTime.UtcNow, "MAINTENANCE_EXPIRED", checkoutValid, machineSwapped);
            // Raised on every usable answer, even when the checkout failed and the state did not
            // change.
            RaiseLicenseChanged();
            return;
        }

        // Only explicit answers of the license server revoke the license; network
        // failures keep the cached license running.
        var code = result.Code;
        // The machine codes appear here too: reaching this point with one of them means
        // re-registration did not happen or did not help.
        var licenseRevoked = code == "NOT_FOUND"
                          || code == "SUSPENDED" || code == "EXPIRED"
                          || code == "NO_MACHINE"
                          || code == Pribeno.Features.Strings.Strings.Entitlements.NoMachinesCode()
                          || code == Pribeno.Features.Strings.Strings.Entitlements.MachineScopeCode()
                          || code == Pribeno.Features.Strings.Strings.Entitlements.RevokedCode();

        if (licenseRevoked)
        {
            // Only the license file is deleted; the settings stay, so CurrentLicenseKey still
            // returns the key, while the next start loads Free and Initialize starts no
            // revalidation.
            LicenseStorage.DeleteLicenseFile();
            _current = LicenseInfo.Free();
            LastRevalidation = new RevalidationStatus(
                DateTime.UtcNow, code, false, machineSwapped);
            RaiseLicenseChanged();
        }
        else
        {
            // Any other code, such as a network failure, keeps the current state and raises no
            // event.
            LastRevalidation = new RevalidationStatus(
                DateTime.UtcNow, code, false, machineSwapped);
        }
    }

    /// <summary>
    /// Deactivates the machine on the backend and deletes the local license state.
    /// Used to move a license to another computer.
    /// </summary>
    public async Task DeactivateAsync()
    {
        // The server is contacted only when both key and machine id are stored; otherwise only
        // local state is cleared.
        var settings = LicenseStorage.LoadSettings();
        if (settings?.LicenseKey != null && settings.MachineId != null)
            await _keygen.DeactivateMachineAsync(settings.LicenseKey, settings.MachineId);

        // The settings record is not deleted, but without the license file the next start loads
        // Free.
        LicenseStorage.DeleteLicenseFile();
        _current = LicenseInfo.Free();
        // SetReadOnly raises its own event if the mode changes, so listeners may receive two
        // events here.
        SetReadOnly(false);
        RaiseLicenseChanged();
    }

    // ----------------------------------------------------------------------------------
    // License state and limits
    // ----------------------------------------------------------------------------------

    /// <summary>Current license state (Free/Verein/Profi).</summary>
    public LicenseInfo Current => _current;

    /// <summary>Edition of the active license; <see cref="LicenseEdition.Free"/> without one.</summary>
    public LicenseEdition Edition => _current.Edition;

    /// <summary>True while the application runs in read-only mode.</summary>
    public bool IsReadOnlyMode { get; private set; }

    /// <summary>Reason given for the read-only mode, if any.</summary>
    public string? ReadOnlyReason { get; private set; }

    /// <summary>
    /// Maximum tournament size: 8 players without the unlimited-players entitlement.
    /// </summary>
    public int MaxPlayersPerTournament =>
        IsFeatureEnabled(Feature.UnlimitedPlayers) ? int.MaxValue : 8;

    /// <summary>
    /// Maximum number of sync clients for multi-device sync: ten with the multi-sync
    /// entitlement, one with plain sync, none otherwise.
    /// </summary>
    public int MaxSyncClients =>
        IsFeatureEnabled(Feature.MultiDeviceSyncMulti) ? 10 :
        IsFeatureEnabled(Feature.MultiDeviceSync) ? 1 : 0;

    /// <summary>
    /// Maximum player database size: small by default; medium and large are separate
    /// entitlements carrying the higher values.
    /// </summary>
    public int MaxPlayerDatabaseSize =>
        IsFeatureEnabled(Feature.PlayerDbLarge) ? 1000 :
        IsFeatureEnabled(Feature.PlayerDbMedium) ? 100 : 20;

    /// <summary>Whether a feature is available in the current license state.</summary>
    public bool IsFeatureEnabled(Feature f) => CheckOfflineFeature(f);

    /// <summary>Offline entitlement check.</summary>
    internal bool CheckOfflineFeature(Feature feature)
    {
        // A null entitlement means the feature is not gated and is enabled in every edition,
        // including Free; a gated feature needs its exact entitlement string in the current state.
        var entitlement = GetEntitlement(feature);
        return entitlement == null || _current.Entitlements.Contains(entitlement);
    }

    /// <summary>
    /// Guard for feature entry points: throws <see cref="LicenseViolationException"/> if
    /// the feature is disabled, which the UI catches to show the upgrade dialog.
    /// </summary>
    public void RequireFeature(Feature f)
    {
        // Uses the same check as IsFeatureEnabled, so a guard and a query never disagree.
        if (!CheckOfflineFeature(f))
            throw new LicenseViolationException(f, LicenseViolationReason.NotLicensed);
    }

    // ----------------------------------------------------------------------------------
    // Online features
    //
    // DSB search, FIDE list sync and DWZ online submit additionally need an active
    // online subscription.
    // ----------------------------------------------------------------------------------

    /// <summary>
    /// True while the online-service subscription (<see cref="LicenseInfo.UpdatesUntil"/>)
    /// is still active or the license has no such date. No network involved - the date
    /// is part of the signed license file.
    /// </summary>
    public bool IsOnlineSubscriptionActive => !IsOnlineSubscriptionExpired();

    private bool IsOnlineSubscriptionExpired()
    {
        // A license without a subscription date never expires here, and Free has none either.
        if (_current.UpdatesUntil is not { } until)
            return false;
        var now = DateTime.UtcNow;
        var settings = LicenseStorage.LoadSettings();
        // Whichever is later of the system clock and the last validation counts as now, so turning
        // the clock back cannot extend the subscription. Unlike GetSecureCurrentTime it writes
        // nothing back.
        var trueNow = settings?.LastValidation is { } last && last > now ? last : now;
        // Strictly later: at exactly the end instant the subscription still counts as active.
        return trueNow > until;
    }

    /// <summary>Online check: offline entitlement plus, for online services, an active subscription.</summary>
    internal bool CheckOnlineFeature(Feature feature) =>
        CheckOfflineFeature(feature) && (!_onlineFeatures.Contains(feature) || IsOnlineSubscriptionActive);

    /// <summary>
    /// Throws unless the feature is entitled and, for online services, the online
    /// subscription is current.
    /// </summary>
    internal void EnsureOnlineFeature(Feature feature)
    {
        // The entitlement is checked first, so a missing entitlement is reported as NotLicensed
        // even when the subscription has also ended.
        if (!CheckOfflineFeature(feature))
            throw new LicenseViolationException(feature, LicenseViolationReason.NotLicensed);
        if (_onlineFeatures.Contains(feature) && IsOnlineSubscriptionExpired())
            throw new LicenseViolationException(feature, LicenseViolationReason.SubscriptionExpired);
    }

    /// <summary>Whether a feature is entitled and, for online services, the subscription is active.</summary>
    public bool IsOnlineFeatureEnabled(Feature f) => CheckOnlineFeature(f);

    /// <summary>
    /// Guard for online services - like <see cref="RequireFeature"/>, but additionally
    /// requires an active online subscription.
    /// </summary>
    public void RequireOnlineFeature(Feature f) => EnsureOnlineFeature(f);

    // Entitlement that unlocks a feature; null means the feature is not gated.
    private static string? GetEntitlement(Feature feature) => feature switch
    {
        Feature.DoubleRoundRobin => Pribeno.Features.Strings.Strings.Entitlements.DoubleRoundRobin(),
        Feature.Knockout => Pribeno.Features.Strings.Strings.Entitlements.Knockout(),
        Feature.TeamTournament => Pribeno.Features.Strings.Strings.Entitlements.TeamTournament(),
        Feature.Serpentine => Pribeno.Features.Strings.Strings.Entitlements.Serpentine(),
        Feature.BursteinPairing => Pribeno.Features.Strings.Strings.Entitlements.BursteinPairing(),
        Feature.ManualPairing => Pribeno.Features.Strings.Strings.Entitlements.ManualPairing(),
        Feature.AbsenceWithdrawal => Pribeno.Features.Strings.Strings.Entitlements.AbsenceWithdrawal(),
        Feature.TiebreakConfig => Pribeno.Features.Strings.Strings.Entitlements.TiebreakConfig(),
        Feature.CrossTable => Pribeno.Features.Strings.Strings.Entitlements.CrossTable(),
        Feature.DwzCalculation => Pribeno.Features.Strings.Strings.Entitlements.DwzCalculation(),
        Feature.EloCalculation => Pribeno.Features.Strings.Strings.Entitlements.EloCalculation(),
        Feature.RatingPreview => Pribeno.Features.Strings.Strings.Entitlements.RatingPreview(),
        Feature.DsbSearch => Pribeno.Features.Strings.Strings.Entitlements.DsbSearch(),
        Feature.DwzExport => Pribeno.Features.Strings.Strings.Entitlements.DsbSearch(),
        Feature.FideListSync => Pribeno.Features.Strings.Strings.Entitlements.DsbSearch(),
        Feature.DwzOnlineSubmit => Pribeno.Features.Strings.Strings.Entitlements.DsbSearch(),
        Feature.ClubImport => Pribeno.Features.Strings.Strings.Entitlements.ClubImport(),
        Feature.PdfExport => Pribeno.Features.Strings.Strings.Entitlements.PdfExport(),
        Feature.XlsxExport => Pribeno.Features.Strings.Strings.Entitlements.XlsxExport(),
        Feature.TrfExport => Pribeno.Features.Strings.Strings.Entitlements.TrfExport(),
        Feature.TrfImport => Pribeno.Features.Strings.Strings.Entitlements.TrfExport(),
        Feature.TournamentReport => Pribeno.Features.Strings.Strings.Entitlements.TournamentReport(),
        Feature.PrintAllRounds => Pribeno.Features.Strings.Strings.Entitlements.PrintAllRounds(),
        Feature.LogoBranding => Pribeno.Features.Strings.Strings.Entitlements.LogoBranding(),
        Feature.UnbrandedExport => Pribeno.Features.Strings.Strings.Entitlements.UnbrandedExport(),
        Feature.UnlimitedPlayers => Pribeno.Features.Strings.Strings.Entitlements.UnlimitedPlayers(),
        Feature.AllThemes => Pribeno.Features.Strings.Strings.Entitlements.AllThemes(),
        Feature.MultiDeviceSync => Pribeno.Features.Strings.Strings.Entitlements.MultiDeviceSync(),
        Feature.MultiDeviceSyncMulti => Pribeno.Features.Strings.Strings.Entitlements.MultiDeviceSyncMulti(),
        Feature.PlayerDbMedium => Pribeno.Features.Strings.Strings.Entitlements.PlayerDbMedium(),
        Feature.PlayerDbLarge => Pribeno.Features.Strings.Strings.Entitlements.PlayerDbLarge(),
        Feature.DisplayBoard => Pribeno.Features.Strings.Strings.Entitlements.DisplayBoard(),
        Feature.DataExport => Pribeno.Features.Strings.Strings.Entitlements.DataExport(),
        _ => null
    };

    // ----------------------------------------------------------------------------------
    // State propagation
    // ----------------------------------------------------------------------------------

    /// <summary>
    /// Enters/leaves read-only mode and raises <see cref="LicenseChanged"/> when the
    /// state changes.
    /// </summary>
    public void SetReadOnly(bool readOnly, string? reason = null)
    {
        // A call that would change neither the mode nor the reason is a no-op and raises no event.
        if (IsReadOnlyMode == readOnly && ReadOnlyReason == reason)
            return;
        IsReadOnlyMode = readOnly;
        ReadOnlyReason = reason;
        RaiseLicenseChanged();
    }

    /// <summary>
    /// Raised whenever the effective license state changes (activation, deactivation).
    /// </summary>
    public event EventHandler? LicenseChanged;

    /// <summary>
    /// Handlers run synchronously on the calling thread; from RevalidateAsync that is whichever
    /// thread resumes its awaits.
    /// </summary>
    private void RaiseLicenseChanged() => LicenseChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Takes the later of the system clock and the stored LastValidation and persists it through
    /// UpdateSecureTime. Example: if the clock was set a day back, the stored validation time is
    /// later and is returned instead.
    /// </summary>
    private static DateTime GetSecureCurrentTime()
    {
        var systemNow = DateTime.UtcNow;
        var stored = LicenseStorage.LoadSettings()?.LastValidation;
        var now = stored != null && stored.Value > systemNow ? stored.Value : systemNow;
        LicenseStorage.UpdateSecureTime(now);
        return now;
    }

    private static LicenseInfo BuildLicenseInfo(
        LicenseFileData cert,
        DateTime now,
        int? activeMachines = null)
    {
        // The edition comes only from the entitlements, never from the maintenance date.
        var edition = DetectEdition(cert.Entitlements);
        // Expiry is the maintenance date: once passed, MaintenanceExpired is set but the
        // entitlements stay, so features keep working.
        var maintenanceExpired = cert.Expiry is { } until && now > until;

        // MachineId holds this machine's fingerprint, not the backend machine id from the
        // settings; ExpiresAt is always null.
        return new LicenseInfo
        {
            Edition = edition,
            LicenseeName = cert.Name,
            LicenseeEmail = cert.Email,
            ExpiresAt = null,
            UpdatesUntil = cert.Expiry,
            MaintenanceExpired = maintenanceExpired,
            MachineId = MachineFingerprint.Current,
            MaxMachines = cert.MaxMachines,
            ActiveMachines = activeMachines ?? 0,
            Entitlements = cert.Entitlements
        };
    }

    /// <summary>
    /// Derives the edition from the entitlements: the Profi marker means Profi, the
    /// Verein marker or any other entitlement means Verein, none means Free.
    /// </summary>
    private static LicenseEdition DetectEdition(
        System.Collections.Generic.IReadOnlySet<string> entitlements)
    {
        // The Profi marker is checked first, so a file carrying both markers counts as Profi.
        if (entitlements.Contains(Pribeno.Features.Strings.Strings.Entitlements.FeatureLicense()))
            return LicenseEdition.Profi;
        if (entitlements.Contains(Pribeno.Features.Strings.Strings.Entitlements.VereinMarker()))
            return LicenseEdition.Verein;
        // Example: a file with one feature entitlement and neither marker is Verein; an empty set
        // is Free.
        return entitlements.Count > 0 ? LicenseEdition.Verein : LicenseEdition.Free;
    }

    /// <summary>
    /// Every value other than Verein and Profi, Free included, gets the Free display name.
    /// </summary>
    private static string DescribeEdition(LicenseEdition edition) => edition switch
    {
        LicenseEdition.Verein => Pribeno.Features.Strings.Strings.Entitlements.VereinDisplayName(),
        LicenseEdition.Profi => Pribeno.Features.Strings.Strings.Entitlements.ProfiDisplayName(),
        _ => Pribeno.Features.Strings.Strings.Entitlements.FreeDisplayName()
    };
}
