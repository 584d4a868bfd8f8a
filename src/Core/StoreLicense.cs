using System.Text.Json;

namespace GaldaVio.Core;

/// <summary>
/// The whole of the Store integration. One question in, one answer out:
/// what does Microsoft Store say this user may do right now.
///
/// The answer is remembered, so starting the app while offline does not
/// suddenly call a trial expired or a license gone.
/// </summary>
internal static class StoreLicense
{
    /// <summary>
    /// The only sellable SKU.
    /// </summary>
    public const string ProductId = "STORE_PRODUCT_ID";

    private static global::Windows.Services.Store.StoreContext? _watched;

    /// <summary>
    /// The last answer we received, kept in process memory so MainForm can
    /// show it on UI thread without making the WinRT call again. Null until
    /// the first <see cref="Current"/>.
    /// </summary>
    public static StoreLicenseState? Last { get; private set; }

    /// <summary>
    /// This blocks the calling thread until the store answers. Task.Run moves the WinRT
    /// continuation off the caller's context so that wait cannot deadlock a UI thread.
    /// </summary>
    public static StoreLicenseState Current() => Task.Run(RefreshAsync).GetAwaiter().GetResult();

    /// <summary>
    /// Asks Microsoft Store. GetAppLicenseAsync, not GetCustomerLicensesAsync:
    /// the app license is what this install has for this app. Customer
    /// licenses exist for when an app spans store products and apply per SKU,
    /// which is not this application.
    /// </summary>
    public static async Task<StoreLicenseState> RefreshAsync()
    {
        StoreLicenseState state;
        try
        {
            var license = await global::Windows.Services.Store.StoreContext.GetDefault().GetAppLicenseAsync();
            var checkedAt = DateTimeOffset.UtcNow;

            // A null or inactive license means no access, not an error, and that answer is still
            // cached.
            if (license is null || !license.IsActive)
                state = new StoreLicenseState(StoreAccess.None, null, checkedAt);
            else if (!license.IsTrial)
                state = new StoreLicenseState(StoreAccess.Purchased, null, checkedAt);
            else
            {
                // A trial ends: it is never a "purchased" product with weaker paywall.
                var remaining = license.TrialTimeRemaining;
                // A trial can report zero remaining time while still active, so the expiration
                // date serves as the second source before the trial is called over.
                if (remaining <= TimeSpan.Zero)
                    remaining = license.ExpirationDate - checkedAt;

                // Remaining time is anchored to checkedAt, so TrialEnds stays a fixed instant. For
                // example, 36 hours left at 10:00 on day one gives an end of 22:00 on day two.
                state = remaining > TimeSpan.Zero
                    ? new StoreLicenseState(StoreAccess.Trial, checkedAt + remaining, checkedAt)
                    : new StoreLicenseState(StoreAccess.None, null, checkedAt);
            }
            // Only answers that actually came from the store are saved. The catch path never
            // overwrites the cache with its fallback.
            Save(state);
        }
        catch (Exception)
        {
            // No license agent, no account, no network the first time and no
            // cache: fall back to the state the app already believes is true,
            // so being away from the store does not stop the app working.
            state = ReadCache() ?? StoreLicenseState.NotLicensed;
        }

        Last = state;
        return state;
    }

    /// <summary>
    /// Opens the platform's purchase window and then re-checks through the
    /// same code path as startup. Returns the fresh state when the purchase
    /// succeeded; null when the user closed the window, the purchase was
    /// blocked, or the platform has no purchase UI — callers fall back to
    /// the Store listing.
    /// </summary>
    public static async Task<StoreLicenseState?> PurchaseAsync(nint window)
    {
        try
        {
            var context = global::Windows.Services.Store.StoreContext.GetDefault();
            // InitializeWithWindow is what turns a Store dialog into a child
            // of our window. Without it the dialog opens unparented and the
            // main window stays clickable behind it.
            WinRT.Interop.InitializeWithWindow.Initialize(context, window);

            var result = await context.RequestPurchaseAsync(ProductId);
            // Any other status: nothing to report, keep the old state.
            if (result.Status is global::Windows.Services.Store.StorePurchaseStatus.AlreadyPurchased
                or global::Windows.Services.Store.StorePurchaseStatus.Succeeded)
            {
                // Microsoft does not promise the license object above is updated
                // on return; ask exactly the same question as at startup.
                var fresh = await RefreshAsync();
                // Purchased is written here even when the fresh check disagrees, because the
                // purchase status is the newer fact. It is saved too, so an offline start soon
                // after keeps it.
                if (fresh.Access is not StoreAccess.Purchased)
                {
                    // The store confirmed the purchase but the license check
                    // has not caught up yet: trust the purchase result and
                    // remember it.
                    fresh = new StoreLicenseState(StoreAccess.Purchased, null, DateTimeOffset.UtcNow);
                    Save(fresh);
                    Last = fresh;
                }
                return fresh;
            }
        }
        catch (Exception)
        {
        }
        // Every non-success status and every exception ends here, which is the cue for callers to
        // open the Store listing.
        return null;
    }

    /// <summary>
    /// Fires when the user buys, cancels, or the license otherwise changes
    /// while the app is running. The handler can arrive on any thread.
    /// </summary>
    public static IDisposable? Watch(Action changed)
    {
        try
        {
            _watched = global::Windows.Services.Store.StoreContext.GetDefault();
            global::Windows.Foundation.TypedEventHandler<global::Windows.Services.Store.StoreContext, object> handler = (_, _) => changed();
            _watched.OfflineLicensesChanged += handler;
            // The context is captured in a local so disposing removes the handler from the context
            // it was added to, even if a later Watch replaces _watched.
            var context = _watched;
            return new Subscription(() => context.OfflineLicensesChanged -= handler);
        }
        catch (Exception)
        {
            // An empty subscription lets callers dispose unconditionally when the store is
            // unavailable.
            return new Subscription(() => { });
        }
    }

    private static void Save(StoreLicenseState state)
    {
        try
        {
            ProtectedFile.Write(
                new AppPaths().StoreLicenseFile,
                JsonSerializer.Serialize(state));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not being able to remember the last state only costs an extra
            // store round trip next start, it does not change what we said.
        }
    }

    /// <summary>
    /// Returns the remembered state only while it is still within the offline
    /// grace period. An expired trial is not a reason to delete the file:
    /// the timestamp check already says none instead.
    /// </summary>
    private static StoreLicenseState? ReadCache()
    {
        try
        {
            var json = ProtectedFile.Read(new AppPaths().StoreLicenseFile);
            if (json is null) return null;

            var state = JsonSerializer.Deserialize<StoreLicenseState>(json);
            var now = DateTimeOffset.UtcNow;

            // The cache lives on the user's own disk, so do not forgive an
            // expiry that has not happened yet from the perspective of a
            // rolled-back clock.
            if (state is null || now < state.CheckedAt - TimeSpan.FromDays(1))
                return null;
            // Past the grace period an old answer is not trusted at all, even a purchase, and the
            // caller falls back to NotLicensed.
            if (now - state.CheckedAt > Licensing.OfflineGrace)
                return null;

            // A cached trial whose end has already passed, or that has no end, reads as no license
            // rather than as a trial with negative days.
            return state.Access == StoreAccess.Trial
                    && (state.TrialEnds is not { } end || end <= now)
                ? null
                : state;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class Subscription(Action onDispose) : IDisposable
    {
        public void Dispose() => onDispose();
    }
}
