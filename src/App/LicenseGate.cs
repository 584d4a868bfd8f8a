using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Windows;
using Timer = System.Threading.Timer;

namespace GaldaVio.App;

/// <summary>
/// The benefit check (spec: For-Sale licensing plan). At launch, and every 14 days,
/// GaldaVio asks Polar whether the benefit grants this build: the Apple-style "check
/// at least every N days" rule, with an offline grace so a network-less launch keeps
/// working for the grace window.
///
/// "One switch": flip <see cref="Licensing.Enabled"/> to false and this whole type
/// no-ops (EnsureLicensed returns true, the watcher/status do nothing) -- the rest of
/// the app neither knows nor cares whether a licence exists.
/// </summary>
internal static class LicenseGate {
    /// <summary>Shown to a user whose network\server check could not complete.</summary>
    private const string OfflineMessage =
        "GaldaVio Pro checks your licence online at least every 14 days, and it couldn't " +
        "reach the licence server. Connect to the internet and try again, or enter your key.";

    /// <remarks>Guards the application against multiple concurrent invocations of the dialogue box.</remarks>
    private static int _dialogOpen;

    /// <remarks>
    /// Fires at the instant the bundled professional trial runs out, so a session that keeps
    /// GaldaVio in the foreground past its final moment still gets the key dialogue without
    /// waiting for a check that might be a long time away.
    /// </remarks>
    private static Timer? _trialEnd;

    /// <summary>Whether licensing is in force. See <see cref="Licensing.Enabled"/>.</summary>
    public static bool Enabled => Licensing.Enabled;

    /// <summary>
    /// At launch. A stored key that checks out now, or one checked recently enough to
    /// carry the offline grace, is accepted without a network call. Anything else: ask
    /// the server once. Valid proceeds (and the new stamp is saved); invalid clears the
    /// store and opens the entry dialogue. Returns whether GaldaVio may proceed --
    /// false means the user closed the dialogue without a key, so the launch
    /// should end without taking over the desktop.
    /// </summary>
    /// <remarks>
    /// Two sources of access, in order. The store is consulted first and ALWAYS -- a key
    /// a store customer has entered must keep working even inside the store install, and
    /// the store can never take access away from someone who signed a licence agreement
    /// on the download site.
    /// </remarks>
    public static bool EnsureLicensed(AppPaths paths, DiagnosticsJournal diagnostics) {
        if (!Enabled) return true;  // One switch.

        // Each call opens its own LicenseStore, so every check reads what was last saved on disk.
        var store = new LicenseStore(paths);
        var stored = store.Load();
        string? problem = null;
        string? key = null;
        if (stored is not null) {
            key = stored.Key;
            // Both conditions are needed. A fresh stamp on a licence whose update window ends
            // before this build still goes to the server.
            if (stored.WithinOfflineGrace(DateTimeOffset.UtcNow)
             && stored.CoversBuild(Licensing.BuildDate)) return true;
            problem = CheckStored(store, stored, out bool ok);
            if (ok) return true;
        } else {
            // The legacy plain entry is read only when no current entry exists. A successful check
            // saves it through CheckStored in the current form.
            var legacy = store.LoadLegacyPlain();
            if (legacy is not null) {
                key = legacy.Key;
                problem = CheckStored(store, legacy, out bool ok);
                if (ok) return true;
            }
        }
        // At launch no trial-end callback is given, so no timer is armed here. The periodic checks
        // arm it later.
        if (PackagedApp.IsPackaged && AllowedByStore(StoreLicense.Current(), null))
            return true;

        // ??= keeps a more specific message from the key check, such as offline or updates ended.
        // The trial message is used only when the key path said nothing.
        if (PackagedApp.IsPackaged) problem ??= TrialEndedMessage;
        return AskForKey(paths, diagnostics, problem, key);
    }

    private const string TrialEndedMessage =
        "Your 7-day trial has ended. Buy GaldaVio Pro to keep using it.";

    /// <summary>
    /// While GaldaVio runs: re-check on a <see cref="Licensing.RecheckInterval"/>
    /// timer (and once shortly after start, off the launch path). A key found invalid (or
    /// not restorable offline) → entry dialogue or exit.
    /// </summary>
    public static IDisposable StartPeriodicChecks(
        AppPaths paths, DiagnosticsJournal diagnostics, TrayAgent tray) {
        // An inert timer lets the caller dispose the result the same way whether or not licensing
        // is on.
        if (!Enabled) return new Timer(_ => { });

        // The first check runs 20 seconds after start, keeping the network call off the launch
        // path, then repeats every RecheckInterval.
        var timer = new Timer(_ => Recheck(paths, diagnostics, tray),
            null, TimeSpan.FromSeconds(20), Licensing.RecheckInterval);

        // The store says the same thing to everyone who has signed into it, and none of
        // those people know our key. This is what cuts off a refund through the store, and
        // what switches the trial off at its 7th day while a capture or editor window is
        // already open -- the two places that check at launch and not again.
        IDisposable? watch = PackagedApp.IsPackaged
            ? StoreLicense.Watch(() => Recheck(paths, diagnostics, tray))
            : null;
        // Watch is null outside a store install. Checks tolerates that.
        return new Checks(timer, watch);
    }

    /// <summary>
    /// Whether a licence is in force without asking anyone: a stored key inside its offline grace
    /// that covers this build, or store access. For the MCP server process, which has no dialogue
    /// to show and answers some tools itself.
    /// </summary>
    public static bool IsLicensedWithoutDialog(AppPaths paths) {
        if (!Enabled) return true;
        var stored = new LicenseStore(paths).Load();
        if (stored is not null && stored.WithinOfflineGrace(DateTimeOffset.UtcNow)
         && stored.CoversBuild(Licensing.BuildDate)) return true;
        return PackagedApp.IsPackaged && AllowedByStore(StoreLicense.Current(), null);
    }

    /// <summary>
    /// Tray-menu status line. Null when licensing is off; under the store this is how the
    /// user learns that their trial is running and when it will run out.
    /// </summary>
    public static string? StatusText(AppPaths paths) {
        if (!Enabled) return null;
        var stored = new LicenseStore(paths).Load();
        if (stored is not null)
            return stored.IsOneTime ? "Licensed — One-time" : "Licensed — Monthly";
        // Last is null until the store has been queried, and then the tray shows no status line.
        return PackagedApp.IsPackaged ? StoreLicense.Last?.Label : null;
    }

    /// <summary>
    /// True for the whole trial -- the free store period and the 7 days our own professional
    /// trial grants on top of it. Captions instead of clicks for this period, see
    /// <see cref="TrialBanner"/>. False once the customer pays.
    /// </summary>
    public static bool IsTrial(AppPaths paths) {
        // Outside a store install there is no trial, so the captions never appear.
        if (!Enabled || !PackagedApp.IsPackaged) return false;
        var state = StoreLicense.Last;
        // A stored key always overrides the store's trial state, so a key holder never sees trial
        // captions.
        return state?.Access == StoreAccess.Trial
            && new LicenseStore(paths).Load() is null;
    }

    /// <summary>Opens the store's purchase confirmation. Returns at once; the switch arrives
    /// through <see cref="StoreLicense.Watch"/>. <paramref name="window"/> is our own.</summary>
    public static async void BuyInStore(nint window) {
        // async void: any exception is caught here because nothing awaits this method to observe
        // it.
        try { await StoreLicense.PurchaseAsync(window); }
        catch (Exception) { /* Closed without paying, or no connection: nothing changed. */ }
    }

    /// <summary>
    /// The key entry dialogue, without the launch check around it (the check already
    /// failed or is outstanding). Returns whether a licence is now installed.
    /// </summary>
    public static bool EnterKey(AppPaths paths, DiagnosticsJournal diagnostics) =>
        AskForKey(paths, diagnostics, reason: null, prefillKey: null);

    /// <summary>
    /// The version-pinned Monthly licence's updates end date (<see cref="Licensing.BuildDate"/>
    /// plus the one year it paid for), or null when no licence is installed. Shown in
    /// Settings → Licence so a paying user has the answer without asking someone.
    /// </summary>
    public static DateTimeOffset? UpdatesUntil(AppPaths paths) =>
        !Enabled ? null : new LicenseStore(paths).Load()?.UpdatesUntil;

    /// <summary>
    /// One stored key against the store, in the order that keeps a licence alive as long as
    /// the server can reach it and honours the benefit while it can't. Returns null when
    /// launch may proceed (updating <paramref name="ok"/>, repinning), else the dialogue's
    /// message, clearing the dead entry so the next launch doesn't repeat it.
    /// </summary>
    private static string? CheckStored(LicenseStore store, StoredLicense stored, out bool ok) {
        ok = false;
        var check = Validate(stored);
        switch (check.Outcome) {
            case LicenseCheckOutcome.Valid:
                if (check.License is { } fresh) {
                    // Saved before the build test, so the new stamp is kept even when this build
                    // is outside the licence's update window.
                    store.Save(fresh);
                    if (fresh.CoversBuild(Licensing.BuildDate)) {
                        ok = true;
                        return null;
                    }
                    return UpdatesEndedMessage(fresh);
                }
                // A Valid outcome that carries no licence falls through to Delete below, like a
                // refusal.
                break;
            case LicenseCheckOutcome.Unreachable:
                // "Checked online at least every N days, with offline working until then" is
                // the promise; honouring it means an entry that hasn't lapsed yet must not be
                // bounced because the THIS launch couldn't reach the server. Past the grace
                // window there is no such entry -- WithinOfflineGrace has already failed --
                // so a permanently offline user still meets the Unreachable rule below.
                return OfflineMessage;
        }
        // Reached for every outcome other than Unreachable and a usable Valid. The dead entry is
        // removed so the next launch asks for a key.
        store.Delete();
        return check.Message;
    }

    /// <summary>
    /// Whether any store access is in force while NOT watching the clock: a current
    /// subscription, or a fully paid lifetime licence on any version. A trial that is still
    /// running opens the app -- and because nothing stops a machine being asleep for day 7,
    /// its end is also WATCHED through <paramref name="onTrialEnd"/>: a session that is still
    /// running at the moment the period ends gets the licence dialogue then, not whenever
    /// something happens to recheck.
    /// </summary>
    private static bool AllowedByStore(StoreLicenseState state, Action? onTrialEnd) {
        if (state.Access == StoreAccess.None) return false;
        if (state is { Access: StoreAccess.Trial, TrialEnds: { } ends }) {
            if (onTrialEnd is not null) {
                // Only one trial-end timer lives at a time. A recheck replaces the previous one
                // instead of stacking another.
                _trialEnd?.Dispose();
                // Fires two seconds past the store's end so the recheck sees the trial as over.
                // For example, ends in 1 hour means the timer fires after 1 hour 2 seconds. An end
                // already passed gives a negative wait, clamped to zero, so it fires at once.
                var wait = ends - DateTimeOffset.UtcNow + TimeSpan.FromSeconds(2);
                // One-shot timer: the infinite period means it fires exactly once.
                _trialEnd = new Timer(_ => onTrialEnd(),
                    null, wait > TimeSpan.Zero ? wait : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }
        }
        return true;
    }

    /// <summary>One re-check, after the interval or a store sign-in change.</summary>
    private static void Recheck(AppPaths paths, DiagnosticsJournal diagnostics, TrayAgent tray) {
        try {
            var store = new LicenseStore(paths);
            var stored = store.Load();
            string? problem = null;
            if (stored is not null) {
                var check = Validate(stored);
                switch (check.Outcome) {
                    case LicenseCheckOutcome.Valid:
                        // A still-valid licence ends here: stamp it, say nothing.
                        if (check.License is { } fresh) { store.Save(fresh); return; }
                        store.Delete();
                        problem = check.Message;
                        break;
                    case LicenseCheckOutcome.Unreachable:
                        // The server just couldn't be reached -- offline work the
                        // same over the full grace window, not just at launch.
                        if (stored.WithinOfflineGrace(DateTimeOffset.UtcNow)) return;
                        problem = OfflineMessage;
                        break;
                    default:
                        // At one of these the server HAD an answer and it was "no":
                        // the benefit is revoked/expired or the key is unknown.
                        store.Delete();
                        problem = check.Message;
                        break;
                }
            }
            if (PackagedApp.IsPackaged
             && AllowedByStore(StoreLicense.Current(), () => Recheck(paths, diagnostics, tray))) return;
            if (PackagedApp.IsPackaged) problem ??= TrialEndedMessage;
            // The stored key, if any, prefills the dialogue even after its entry was deleted
            // above.
            if (!AskForKey(paths, diagnostics, problem, stored?.Key)) {
                // No licence: the user closed the dialogue when nudged it. GaldaVio
                // doesn't run unlicensed; ending the host is the whole response.
                tray.HandleIntentAsync(new CaptureIntent(CaptureIntentKind.Exit));
            }
        } catch (Exception ex) {
            // A check must never crash the app it exists to guard.
            diagnostics.RecordStartupFailure("licence-recheck", ex);
        }
    }

    /// <summary>
    /// The entry dialogue, with the shell's current appearance. A reentrancy guard
    /// stops a slow dialogue overlapping the next timer tick with a second dialogue.
    /// </summary>
    private static bool AskForKey(
        AppPaths paths, DiagnosticsJournal diagnostics, string? reason, string? prefillKey) {
        // Exchange sets the flag and returns its old value, so only the first caller gets the
        // dialogue. A caller that arrives while one is open gets true at once and sees no second
        // dialogue.
        if (Interlocked.Exchange(ref _dialogOpen, 1) != 0) return true;
        try {
            var settingsStore = new SettingsStore(paths);
            var settings = settingsStore.Load();
            GaldaVioThemeCatalog.Activate(
                settings.ThemeId, settings.UiFont, settings.UiFontWeightShift, settings.UiFontItalic);
            MotionPolicy.Initialize(settings.Animations);
            var result = LicenseDialog.Run(
                settings.EditorTheme, settings.ThemeId, reason, prefillKey);
            if (result is null) return false;  // Closed without a key.
            // A result without a licence still counts as success and saves nothing.
            if (result.Value.License is { } adopted) new LicenseStore(paths).Save(adopted);
            return true;
        } catch (Exception ex) {
            // Failures in the dialogue are recorded and reported as no licence, so the caller
            // exits rather than crashing.
            diagnostics?.RecordStartupFailure("licence-dialog", ex);
            return false;
        } finally {
            // Cleared in finally so that a throwing or cancelled dialogue never leaves the guard
            // set, which would suppress every later prompt.
            Volatile.Write(ref _dialogOpen, 0);
        }
    }

    /// <summary>Runs the async check to completion on the calling thread (off the UI
    /// thread where possible: the callers are launch and the timer callback).</summary>
    private static LicenseCheck Validate(StoredLicense stored) {
        using var client = new PolarLicenseClient();
        // Task.Run moves the async call to the thread pool, so blocking on the result cannot
        // deadlock on a UI synchronization context.
        return Task.Run(() => client.ValidateAsync(
            stored.Key, stored.ActivationId, CancellationToken.None)).GetAwaiter().GetResult();
    }

    private static string UpdatesEndedMessage(StoredLicense license) =>
        $"Your One-time licence includes updates released until {license.UpdatesUntil:d MMMM yyyy}, and this version is " +
        "newer. Reinstall an earlier version from your account, or enter a Monthly key.";

    /// <summary>The two timers one checking session owns, dropped together.</summary>
    private sealed class Checks(IDisposable periodic, IDisposable? watch) : IDisposable {
        public void Dispose() {
            periodic.Dispose();
            watch?.Dispose();
            // The trial-end timer is static and shared, so ending the session drops it too.
            // Otherwise it could reopen the dialogue after shutdown.
            _trialEnd?.Dispose();
        }
    }
}
