/*
 * Runs a two-week trial and a licence key, which is either activated for this device by a signed
 * server answer or provisional for a fixed period. The constructor loads the trial and the key
 * state from the store and the trial file. After that, every rule reads the time through
 * TrustedNow, which never goes back below the latest time seen. Key entry, release and the
 * background check-in go to the service one at a time through a semaphore, while a lock guards the
 * in-memory fields. Each of these updates the store and the fields together, then raises
 * StatusChanged only when the computed status differs from the last one sent.
 */
using System.Reflection;
using OneMoreSync.Core.Storage;

namespace OneMoreSync.Core.Licensing;

/// <summary>
/// Runs the trial and licence rules for the whole tray application.
/// </summary>
public sealed partial class LicenseManager
{
    /// <summary>How long a licence key works with no reply at all from wellatec.com.</summary>
    public static readonly TimeSpan ProvisionalPeriod = TimeSpan.FromDays(7);

    /// <summary>How often an activated PC talks to wellatec.com about its seat.</summary>
    public static readonly TimeSpan CheckInInterval = TimeSpan.FromDays(30);

    /// <summary>How long before trying again when wellatec.com could not be reached.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// A non-forced save is skipped until the last-seen time has moved this far past the last saved
    /// value. For example, sync wake-ups every minute write about once every ten minutes.
    /// </summary>
    private static readonly TimeSpan SaveSeenEvery = TimeSpan.FromMinutes(10);

    /// <summary>The public key baked into the build, or empty when there is none. A build
    /// with no key cannot tell a licence key from any other string, so Enter licence key says
    /// so rather than rejecting everything.</summary>
    public static string ServerPublicKey { get; } = BuildSetting("LicensePublicKey") ?? "";

    /// <summary>Where the licensing service is, baked in with the key.</summary>
    public static string ServiceUrl { get; } = BuildSetting("LicenseServiceUrl") ?? "https://wellatec.com/";

    /// <summary>
    /// Looks up an assembly metadata attribute by key. It gives null when the build carries none,
    /// and the two properties above turn that into an empty key or the default service address.
    /// </summary>
    private static string? BuildSetting(string name) =>
        typeof(LicenseManager).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == name)?.Value;

    /// <summary>
    /// Name/value storage for dates and licence entries. Writing null clears an entry, and writes
    /// report success as a bool.
    /// </summary>
    private readonly ILicenceStore _store;
    /// <summary>
    /// A second copy of the first run and last seen, so deleting the store entries alone does not
    /// reset the trial.
    /// </summary>
    private readonly TrialStateFile? _trialFile;
    private readonly ILicenceService? _service;
    private readonly string _publicKey;
    /// <summary>
    /// The ID that activations are signed for. When it is empty, entering a key, releasing and
    /// checking in all stop before any request.
    /// </summary>
    private readonly string _device;
    private readonly string _machineName;
    /// <summary>
    /// The injectable clock. It defaults to UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// The earliest surviving first-run record. The trial is measured from here.
    /// </summary>
    private DateTimeOffset _firstRun;
    /// <summary>
    /// The highest time observed so far, only ever raised by TrustedNow. All rules use it as the
    /// current time, so a clock set back changes nothing.
    /// </summary>
    private DateTimeOffset _lastSeen;
    /// <summary>
    /// Null until the first successful save. SaveSeen paces its writes against this.
    /// </summary>
    private DateTimeOffset? _lastSavedSeen;
    /// <summary>
    /// Allows one service request at a time. A check-in waits with a zero timeout, so it is skipped
    /// rather than queued behind another request.
    /// </summary>
    private readonly SemaphoreSlim _requests = new(1, 1);
    /// <summary>
    /// Guards the mutable fields. It is held for in-memory work and store writes but released
    /// before each awaited request.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();

    private LicenceKey? _key;
    private bool _activated;
    /// <summary>
    /// Set only for a key that is not activated, and only while the stored provisional entry names
    /// this device.
    /// </summary>
    private DateTimeOffset? _provisionalSince;
    private DateTimeOffset? _checkedIn;
    /// <summary>
    /// Stored as "1" so the connect prompt is offered once. Every store or forget of a key clears
    /// it.
    /// </summary>
    private bool _askedToConnect;
    /// <summary>
    /// The ID of a withdrawn key. Once the trial has run out, it turns the state into Revoked
    /// instead of Expired.
    /// </summary>
    private string? _revokedId;

    /// <summary>
    /// The earliest time a check-in may contact the service; null means due. It is not stored, so
    /// after a restart the saved check-in date decides instead.
    /// </summary>
    private DateTimeOffset? _nextAttempt;

    /// <summary>Raised when the trial or licence changes, so the tray menus can catch up.</summary>
    public event Action? StatusChanged;

    /// <summary>
    /// The status last sent with StatusChanged, compared with == so the event fires only on a
    /// change.
    /// </summary>
    private LicenseStatus _lastNotified;

    /// <summary>Asks the interface to show a balloon. Raised from the background check, so whoever
    /// handles it must marshal to the UI thread.</summary>
    public event Action<string, string>? Notice;

    public LicenseManager(
        ILicenceStore store,
        TrialStateFile trialFile,
        ILicenceService? service,
        string publicKey,
        string device,
        string machineName,
        Func<DateTimeOffset>? now = null)
    {
        _store = store;
        _trialFile = trialFile;
        _service = service;
        _publicKey = publicKey;
        _device = device;
        _machineName = machineName;
        _now = now ?? (() => DateTimeOffset.UtcNow);

        // The trial must load first: TrustedNow, used from here on, depends on the _lastSeen value
        // it sets.
        LoadTrial();
        LoadLicence();
        // A baseline, so the first NotifyStatusChange fires only if something actually changes.
        _lastNotified = ReadStatus(TrustedNow());
    }

    /// <summary>The manager the running app uses: its registry store, this build's key and
    /// this PC's identity.</summary>
    public static LicenseManager ForApp(AppRegistry registry) => new(
        new RegistryLicenceStore(registry),
        new TrialStateFile(TrialStateFile.PathFor(registry)),
        ServerPublicKey.Length == 0 ? null : new HttpLicenceService(ServiceUrl, null),
        ServerPublicKey,
        DeviceId.Current(),
        DeviceId.MachineName());

    /// <summary>
    /// Parses the round-trip format. A missing or unreadable entry gives null and counts as never
    /// recorded.
    /// </summary>
    private DateTimeOffset? ReadDate(string name) =>
        DateTimeOffset.TryParse(
            _store.Read(name),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var value)
            ? value
            : null;

    /// <summary>
    /// Writes the round-trip "O" format, or clears the entry when the value is null, and returns
    /// the store's success.
    /// </summary>
    private bool WriteDate(string name, DateTimeOffset? value) => _store.Write(
        name,
        value?.ToString("O", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Reads the trial as however many of the recorded copies survive.</summary>
    private void LoadTrial()
    {
        var registryFirstRun = ReadDate("FirstRun");
        var (fileFirstRun, fileLastSeen) = _trialFile?.Read() ?? (null, null);
        var now = _now();
        // The earliest of three first-run records (the registry entry, the file, and the licence
        // area's own mark) wins. When none survives, the trial starts now.
        _firstRun = TrialClock.FirstRun(registryFirstRun, fileFirstRun, ReadDate("License\\FirstRunAt")) ?? now;

        // LastSeen is only a record of the latest time this PC knew about, kept between runs so
        // that winding the clock back and closing the app does not look like a fresh start.
        // The latest of the surviving copies counts.
        var lastSeen = ReadDate("LastSeen");
        var lastSeenAt = ReadDate("License\\LastSeenAt");
        var survivingSeen = new[] { lastSeen, fileLastSeen, lastSeenAt }.Where(d => d.HasValue).Select(d => d!.Value).ToList();
        // When the latest saved time is ahead of the clock, it is kept. For example, if the last
        // seen time is day 10 and the clock reads day 8, the trial still counts from day 10.
        _lastSeen = TrialClock.Effective(now, survivingSeen.Count == 0 ? null : survivingSeen.Max());
        // A first run later than every other known time would give negative elapsed time. Raising
        // last seen to it makes the elapsed time zero.
        if (_lastSeen < _firstRun)
        {
            _lastSeen = _firstRun;
        }

        // Restores the registry copy, for example from the file's earlier date after the entry was
        // deleted. It does not rewrite an entry that already matches.
        if (registryFirstRun != _firstRun)
        {
            WriteDate("FirstRun", _firstRun);
        }

        // Forced so that both copies hold the current values at every start.
        SaveSeen(force: true);
    }

    private void LoadLicence()
    {
        // Null when there is no stored key or it fails the signature check.
        _key = LicenceVerifier.Verify(_store.Read("Licence"), _publicKey);
        // The activation counts only when it is signed for this key ID and this device, so one
        // copied from another PC fails.
        _activated = _key != null
                     && LicenceVerifier.VerifyActivation(_store.Read("LicenceActivation"), _key.Id, _device, _publicKey);

        _provisionalSince = null;
        if (_key != null && !_activated)
        {
            var parts = _store.Read("LicenceProvisional")?.Split('|');
            // The provisional entry is "time|device". It is accepted only with exactly two parts,
            // a non-empty device equal to this PC's, and a readable time.
            if (parts is { Length: 2 } && parts[1].Length > 0 && parts[1] == _device
                && DateTimeOffset.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var since))
            {
                _provisionalSince = since;
            }
        }

        // The check-in date only matters for an activated key.
        _checkedIn = _activated ? ReadDate("LicenceCheckedIn") : null;
        _askedToConnect = _store.Read("LicenceAskedToConnect") == "1";
        _revokedId = _store.Read("LicenceRevoked");
    }

    // ---- reading the rules

    /// <summary>What is allowed right now.</summary>
    public LicenseStatus Status
    {
        get
        {
            using var _ = _gate.EnterScope();
            return ReadStatus(TrustedNow());
        }
    }

    /// <summary>True when the app should keep synchronising.</summary>
    public bool CanContinueSyncing
    {
        get
        {
            using var _ = _gate.EnterScope();
            var now = TrustedNow();
            // Null for last seen here because the current time already comes from TrustedNow.
            return IsLicensed(now) || !TrialClock.HasEnded(_firstRun, now, null);
        }
    }

    private bool IsLicensed(DateTimeOffset now)
    {
        if (_key == null)
        {
            return false;
        }

        if (_activated)
        {
            return true;
        }

        // A provisional key works for less than seven days from its start. Started on day 0, it
        // works at day 6.9 but not at day 7.
        return _provisionalSince is { } since && now - since < ProvisionalPeriod;
    }

    private LicenseStatus ReadStatus(DateTimeOffset now)
    {
        if (IsLicensed(now))
        {
            var provisional = !_activated;
            // The days are rounded up and kept at least 1. For example, 2.5 days left reads 3, and
            // 0.2 days reads 1.
            var daysUntilActivationNeeded = provisional
                ? Math.Max(1, (int)Math.Ceiling((ProvisionalPeriod - (now - _provisionalSince!.Value)).TotalDays))
                : 0;
            return new LicenseStatus(LicenseState.Licensed, 0, _key!.Id, _key.Name, provisional, daysUntilActivationNeeded, _checkedIn);
        }

        // Computed whether or not a key exists, because a key that no longer licenses the PC falls
        // back on the trial.
        var days = TrialClock.DaysLeft(_firstRun, now, null);
        if (AwaitingActivation)
        {
            return new LicenseStatus(LicenseState.ActivationRequired, days, _key!.Id, _key.Name, true, 0, null);
        }

        if (days > 0)
        {
            return new LicenseStatus(LicenseState.Trial, days, "", "", false, 0, null);
        }

        // The trial has ended and there is no licence. Say why, if that is what happened.
        return new LicenseStatus(_revokedId != null ? LicenseState.Revoked : LicenseState.Expired, 0, _revokedId ?? "", "", false, 0, null);
    }

    /// <summary>
    /// Returns the later of the clock and the last time seen, raising _lastSeen as it goes. Callers
    /// hold _gate, except during construction.
    /// </summary>
    private DateTimeOffset TrustedNow()
    {
        var now = _now();
        if (now > _lastSeen)
        {
            _lastSeen = now;
        }

        return _lastSeen;
    }

    /// <summary>Records the latest known time, so a clock that is wound back cannot restart the
    /// trial on the next start. Called on every sync wake-up.</summary>
    public void RememberTime()
    {
        using var _ = _gate.EnterScope();
        TrustedNow();
        SaveSeen(force: false);
    }

    private void SaveSeen(bool force)
    {
        // Unforced saves within ten minutes of the last saved time are skipped.
        if (!force && _lastSavedSeen is { } saved && _lastSeen - saved < SaveSeenEvery)
        {
            return;
        }

        var toRegistry = WriteDate("LastSeen", _lastSeen);
        var toFile = _trialFile?.Write(_firstRun, _lastSeen) ?? true;
        // One copy being written is enough to count as saved. If both fail, _lastSavedSeen stays
        // as it was, so the next call tries again. A missing file counts as written.
        if (toRegistry || toFile)
        {
            _lastSavedSeen = _lastSeen;
        }
    }

    private void NotifyStatusChange()
    {
        LicenseStatus status;
        // The status is compared and recorded under the lock, but the event is raised after the
        // lock is released, so handlers do not run while it is held.
        using (_gate.EnterScope())
        {
            status = ReadStatus(TrustedNow());
            if (status == _lastNotified)
            {
                return;
            }

            _lastNotified = status;
        }

        StatusChanged?.Invoke();
    }

    // ---- keys

    /// <summary>Registers the PC with wellatec.com: the key goes to the server, and the answer
    /// to the store. Answers are taken only when they verify against the key inside this build.</summary>
    public async Task<LicenseActionResult> EnterKeyAsync(string text, CancellationToken cancellation = default)
    {
        // With no built-in key or no service, no key can be checked, so any text is refused with
        // this message.
        if (_publicKey.Length == 0 || _service == null)
        {
            return new LicenseActionResult(false, "This build of One More Sync can’t check licence keys.");
        }

        // The local signature check comes first, so an invalid key never reaches the network.
        var key = LicenceVerifier.Verify(text, _publicKey);
        if (key == null)
        {
            return new LicenseActionResult(false, "This key isn’t valid.");
        }

        if (_device.Length == 0)
        {
            return new LicenseActionResult(false, "One More Sync couldn’t read this PC’s Windows installation ID, so it can’t be activated.");
        }

        // Waits for any release or check-in in progress, instead of skipping as a check-in does.
        await _requests.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var reply = await _service.ActivateAsync(key.Text, _device, _machineName, cancellation).ConfigureAwait(false);
            bool saved;
            string message;
            switch (reply.Kind)
            {
                case LicenceReplyKind.Done:
                    // A Done answer whose activation is not signed for this key and device stores
                    // nothing.
                    if (!LicenceVerifier.VerifyActivation(reply.Activation, key.Id, _device, _publicKey))
                    {
                        return new LicenseActionResult(false, "The answer from wellatec.com couldn’t be verified. Try again later, or ask our support.");
                    }

                    using (_gate.EnterScope())
                    {
                        saved = StoreActivated(key, reply.Activation!);
                    }

                    message = "One More Sync is licensed to " + key.Name + "." + PlacesInUse(reply);
                    break;

                case LicenceReplyKind.DeviceLimit:
                case LicenceReplyKind.Refused:
                case LicenceReplyKind.Revoked:
                    // These replies leave any existing key and state untouched.
                    return new LicenseActionResult(false, reply.Message);

                // Any other reply kind counts as the service being unreachable. The key is kept as
                // provisional, with its seven days counted from now.
                default:
                    using (_gate.EnterScope())
                    {
                        saved = StoreProvisional(key);
                    }

                    message = "One More Sync is licensed to " + key.Name + ". We couldn’t reach wellatec.com to activate this PC. "
                              + "The key works for " + (int)ProvisionalPeriod.TotalDays + " days; we try again each time One More Sync starts. "
                              + "Connect this PC to the internet once before then.";
                    break;
            }

            NotifyStatusChange();
            // Success reflects only the key and activation writes (or the key and provisional
            // writes), not the clearing writes.
            return saved
                ? new LicenseActionResult(true, message)
                : new LicenseActionResult(false, "The key was accepted, but Windows couldn’t save it. Restart One More Sync and enter it again.");
        }
        finally
        {
            _requests.Release();
        }
    }

    /// <summary>
    /// Empty when the reply gives no limit. For example, Active 2 and Max 3 read "in use on 2 of
    /// the 3 PCs".
    /// </summary>
    private static string PlacesInUse(LicenceReply reply) =>
        reply.Max <= 0 ? "" : $" It is in use on {reply.Active} of the {reply.Max} PCs it covers at once.";

    private bool StoreActivated(LicenceKey key, string activation)
    {
        // The non-short-circuit & makes sure both writes are attempted even when the first fails.
        // Both must succeed.
        var saved = _store.Write("Licence", key.Text)
                    & _store.Write("LicenceActivation", LicenceVerifier.Normalise(activation));
        var checkedInAt = TrustedNow();
        WriteDate("LicenceCheckedIn", checkedInAt);
        // Clears every trace of a provisional, prompted or revoked state, so LoadLicence on the
        // next start sees only the activation.
        _store.Write("LicenceProvisional", null);
        _store.Write("LicenceAskedToConnect", null);
        _store.Write("LicenceRevoked", null);

        _key = key;
        _activated = true;
        _checkedIn = checkedInAt;
        _provisionalSince = null;
        _askedToConnect = false;
        _revokedId = null;
        // The next check-in is a full interval away.
        _nextAttempt = checkedInAt + CheckInInterval;

        return saved;
    }

    private bool StoreProvisional(LicenceKey key)
    {
        var since = TrustedNow();
        // Written as "time|device", the format LoadLicence parses.
        var saved = _store.Write("Licence", key.Text)
                    & _store.Write("LicenceProvisional", since.ToString("O", System.Globalization.CultureInfo.InvariantCulture) + "|" + _device);
        _store.Write("LicenceActivation", null);
        _store.Write("LicenceCheckedIn", null);
        _store.Write("LicenceAskedToConnect", null);
        _store.Write("LicenceRevoked", null);

        _key = key;
        _activated = false;
        _checkedIn = null;
        _provisionalSince = since;
        _askedToConnect = false;
        _revokedId = null;
        // The service is asked again after six hours.
        _nextAttempt = since + RetryInterval;

        return saved;
    }

    /// <summary>Gives the PC's place back to wellatec.com and removes the licence from this PC.
    /// The trial goes on here, with the time already used.</summary>
    public async Task<LicenseActionResult> ReleaseAsync(CancellationToken cancellation = default)
    {
        LicenceKey? key;
        using (_gate.EnterScope())
        {
            // Takes a snapshot of the key under the lock, so the request below works on a fixed
            // key.
            key = _key;
        }

        if (key == null)
        {
            return new LicenseActionResult(true, "");
        }

        // Without a service or device ID, this reports that the service could not be reached and
        // keeps the key.
        if (_service == null || _device.Length == 0)
        {
            return new LicenseActionResult(false, "We couldn’t reach wellatec.com. Check the internet connection and try again.", CouldNotReach: true);
        }

        await _requests.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var reply = await _service.ReleaseAsync(key.Text, _device, cancellation).ConfigureAwait(false);

            // The server got an answer. If this PC was never activated there is nothing of its to
            // give back, so forgetting the key here is the right answer too.
            if (reply.Kind is LicenceReplyKind.Done or LicenceReplyKind.Refused or LicenceReplyKind.Revoked)
            {
                using (_gate.EnterScope())
                {
                    // Forgets the key without a revoked mark. The trial entries are untouched, so
                    // the time already used still counts.
                    Forget(null);
                }

                NotifyStatusChange();
                return new LicenseActionResult(true, "This PC is released and its place is free for another PC. One More Sync is back on its trial here, or stops syncing if the trial has ended.");
            }

            // Unreachable or other replies keep the key and return the service's message.
            return new LicenseActionResult(false, reply.Message, CouldNotReach: true);
        }
        finally
        {
            _requests.Release();
        }
    }

    /// <summary>Removes the key from this PC. The trial does not come back: its time was used.</summary>
    public void RemoveLicence()
    {
        using (_gate.EnterScope())
        {
            // Local only: the service is not told, so the seat is not given back.
            Forget(null);
        }

        NotifyStatusChange();
    }

    private void Forget(string? revokedId)
    {
        // Clears every licence entry but leaves the trial entries alone.
        foreach (var name in new[] { "Licence", "LicenceActivation", "LicenceCheckedIn", "LicenceProvisional", "LicenceAskedToConnect" })
        {
            _store.Write(name, null);
        }

        // Stores the withdrawn ID, or clears the entry when it is null.
        _store.Write("LicenceRevoked", revokedId);

        _key = null;
        _activated = false;
        _checkedIn = null;
        _provisionalSince = null;
        _askedToConnect = false;
        _revokedId = revokedId;
    }

    // ---- checking in, once a month

    /// <summary>Checks in with wellatec.com once every 30 days, in the background on each sync wake-up.
    /// A revocation takes effect here, and so does a refusal of a key that was never activated on
    /// this PC. Two calls at once coalesce into one.</summary>
    public async Task CheckInIfDueAsync(CancellationToken cancellation = default)
    {
        // Records the time and raises any change that time alone caused, such as the trial ending,
        // before deciding whether a request is due.
        RememberTime();
        NotifyStatusChange();

        // A zero-timeout wait returns false at once while another request holds the semaphore.
        // That return happens before the try, so nothing is released.
        if (_service == null || _device.Length == 0 || !await _requests.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            return;
        }

        // Declared outside the try so the notice below can be raised after the lock and semaphore
        // are let go.
        LicenceReply? reply = null;
        try
        {
            LicenceKey? key;
            bool activated;
            using (_gate.EnterScope())
            {
                if (_key == null)
                {
                    return;
                }

                var now = TrustedNow();
                if (_nextAttempt is { } later && now < later)
                {
                    return;
                }

                // An activated key that checked in within the last 30 days makes no request; now
                // >= done ignores a check-in date in the future. For example, with a check-in on
                // day 5 and now at day 20, the next attempt becomes day 35.
                if (_activated && _checkedIn is { } done && now >= done && now - done < CheckInInterval)
                {
                    _nextAttempt = done + CheckInInterval;
                    return;
                }

                key = _key;
                activated = _activated;
                // Set before the request, so a failed attempt waits six hours. StoreActivated
                // replaces it after a success.
                _nextAttempt = now + RetryInterval;
            }

            // The same activation call serves as the check-in.
            reply = await _service.ActivateAsync(key.Text, _device, _machineName, cancellation).ConfigureAwait(false);

            using (_gate.EnterScope())
            {
                // Entered while this was on its way to the server, or removed. The answer is for a
                // key this PC no longer has, so it says nothing about the one it has now.
                if (_key?.Text != key.Text)
                {
                    reply = null;
                    return;
                }

                if (reply.Kind == LicenceReplyKind.Done)
                {
                    // An unverifiable Done answer changes nothing.
                    if (!LicenceVerifier.VerifyActivation(reply.Activation, key.Id, _device, _publicKey))
                    {
                        return;
                    }

                    StoreActivated(key, reply.Activation!);
                }
                else if (reply.Kind == LicenceReplyKind.Revoked)
                {
                    // Keeping the ID lets the status show Revoked once the trial has run out.
                    Forget(key.Id);
                }
                else if (!activated && (reply.Kind == LicenceReplyKind.DeviceLimit || reply.Kind == LicenceReplyKind.Refused))
                {
                    // A key that was only provisional here and that the server turns down is gone.
                    Forget(null);
                }
                else
                {
                    // Other replies leave the state as it is, including a device limit or refusal
                    // for a key already activated here.
                    return;
                }
            }
        }
        finally
        {
            _requests.Release();
            // The release and the notification happen on every path past the zero-timeout wait,
            // including the early returns.
            NotifyStatusChange();
        }

        // Reply is null when the key changed while the request was away, so no notice is raised
        // then.
        if (reply is { Kind: LicenceReplyKind.Revoked })
        {
            Notice?.Invoke("Licence Withdrawn", reply.Message);
        }
        else if (reply is { Kind: not LicenceReplyKind.Done })
        {
            // Any other non-Done reply that got this far raises this notice with the service's
            // message, including one that left the state unchanged.
            Notice?.Invoke("Licence Not Activated", reply.Message);
        }
    }

    /// <summary>True once, while the trial is over and only wellatec.com can say more. The wizard
    /// then gets the PC to do that.</summary>
    public bool TakeConnectRequest()
    {
        using var _ = _gate.EnterScope();
        // False once already asked, and false unless the current status is ActivationRequired.
        if (_askedToConnect || ReadStatus(TrustedNow()).State != LicenseState.ActivationRequired)
        {
            return false;
        }

        _askedToConnect = true;
        // Stored so the prompt is not repeated after a restart.
        _store.Write("LicenceAskedToConnect", "1");
        return true;
    }

    /// <summary>Tries again now, whatever the month says.</summary>
    public Task CheckInNowAsync(CancellationToken cancellation = default)
    {
        using (_gate.EnterScope())
        {
            // Only the retry wait is cleared. An activated key that checked in within 30 days
            // still makes no request, and a request already running makes this call return at
            // once.
            _nextAttempt = null;
        }

        return CheckInIfDueAsync(cancellation);
    }
}
