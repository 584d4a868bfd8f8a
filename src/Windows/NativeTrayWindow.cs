/*
 * Runs a hidden native popup window that owns the notification-area icon and turns its callbacks,
 * global hotkey messages and queued cross-thread work into the TrayCommand and HotkeyAction
 * callbacks passed to the constructor. RunMessageLoop pumps messages on the creating thread,
 * WindowProcedure routes each message by id, and InvokeAsync queues delegates that a posted
 * message later runs on that thread. Capture Quick Access popups and recording popups are tracked
 * in locked lists, and the last closed capture is remembered so it can be reopened. Command menus
 * are rebuilt on each show with the current theme and the labels of hotkeys that actually
 * registered. Dispose unregisters hotkeys, disposes popups, removes the icon and destroys the
 * window, whose destroy message cancels queued work and ends the loop.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using GaldaVio.App;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed class NativeTrayWindow : IDisposable
{
    /// <summary>
    /// Private message ids handled only by this window: the icon's callback, the All-In-One menu
    /// request, the signal to run queued work, and hotkeys forwarded by FullscreenHotkeyHook.
    /// </summary>
    private const uint TrayCallbackMessage = 0x8007;
    private const uint ShowAllInOneMessage = 0x8008;
    private const uint DispatchMessage = 0x8009;
    private const uint FullscreenHotkeyMessage = 0x800A;
    /// <summary>
    /// Holds an EditorThemePreference as an int so Volatile can read and write it from any thread;
    /// the constructor overwrites the initial value before any popup can read it.
    /// </summary>
    private static int s_currentThemePreference = 2;
    private FullscreenHotkeyHook? _fullscreenHotkeys;
    /// <summary>
    /// Kept in a field so the delegate stays reachable while the window class holds a native
    /// pointer to it; if it were collected, native code would call into a freed thunk.
    /// </summary>
    private readonly NativeMethods.WindowProc _windowProcedure;
    private readonly Action<TrayCommand> _commandHandler;
    private readonly Action<HotkeyAction> _hotkeyHandler;
    private readonly string _className;
    /// <summary>
    /// Each entry pairs the work to run on the window thread with the cancel used if the window is
    /// destroyed before that work runs.
    /// </summary>
    private readonly ConcurrentQueue<(Action Dispatch, Action Cancel)> _dispatch = new();
    /// <summary>
    /// Maps the ids passed to RegisterHotKey, starting at 100, to their actions; WindowProcedure
    /// looks up wParam here for both native and forwarded hotkeys.
    /// </summary>
    private readonly Dictionary<int, HotkeyAction> _registeredHotkeys = new();
    /// <summary>
    /// Canonical shortcut text for each action that registered successfully, shown next to menu
    /// items by MenuCommand.
    /// </summary>
    private readonly Dictionary<HotkeyAction, string> _activeShortcutLabels = new();
    /// <summary>
    /// Open capture popups in creation order; the last entry is the default target for completions.
    /// Every access locks on the list itself.
    /// </summary>
    private readonly List<QuickAccessHost> _quickAccessHosts = [];
    private readonly List<RecordingQuickAccessHost> _recordingQuickAccess = [];
    private EditorThemePalette _theme;
    private QuickAccessHost? _quickAccess;
    private TrayCommandPopupForm? _commandMenu;
    /// <summary>
    /// Snapshot of the most recently closed capture popup, read by RestoreQuickAccess and
    /// CompleteQuickAccess.
    /// </summary>
    private CapturePreview? _recentPreview;
    private CaptureResult? _recentCompletion;
    private AppSettings? _recentSettings;
    private IntPtr _windowHandle;
    private bool _disposed;
    private bool _iconAdded;
    /// <summary>
    /// Set by ShowAllInOneMenuAsync and taken by the next ShowCommandMenu, so closing that menu
    /// completes the task the caller awaits.
    /// </summary>
    private TaskCompletionSource? _commandMenuClosed;
    public IntPtr Handle => _windowHandle;

    /// <summary>
    /// Order matters: the class must be registered before the window is created, and the window
    /// handle must exist before the icon is added because the icon data carries it. A failing
    /// FullscreenHotkeyHook is reported and left null, so hotkeys then rely on RegisterHotKey
    /// alone.
    /// </summary>
    public NativeTrayWindow(Action<TrayCommand> commandHandler, Action<HotkeyAction> hotkeyHandler, AppSettings settings)
    {
        _commandHandler = commandHandler;
        _hotkeyHandler = hotkeyHandler;
        // EditorForm publishes explicit changes, but the long-lived tray window
        // owns the first-run boundary: every subsequently shown child surface
        // must use this exact startup snapshot until settings are saved.
        Volatile.Write(ref s_currentThemePreference, (int)settings.EditorTheme);
        _theme = EditorThemePalette.Resolve(settings.EditorTheme);
        _windowProcedure = WindowProcedure;
        // Including the process id gives each running process its own class name.
        _className = $"GaldaVio.Pro.Tray.{Environment.ProcessId}";
        RegisterWindowClass();
        _windowHandle = CreateWindow();
        AddTrayIcon();
        try
        {
            _fullscreenHotkeys = new FullscreenHotkeyHook(_windowHandle, FullscreenHotkeyMessage);
        }
        catch (Exception ex)
        {
            UiWorkJournal.Report("fullscreen-hotkeys", ex);
        }
    }

    public static string Tooltip => "GaldaVio Pro — capture crisp physical pixels";

    /// <summary>
    /// Tray popups have no editor document of their own. They must still
    /// honor an explicit Light/Dark editor preference rather than whichever
    /// Windows theme signal happened to be generation 0 at startup.
    /// </summary>
    internal static EditorThemePreference CurrentThemePreference =>
        (EditorThemePreference)Volatile.Read(ref s_currentThemePreference);

    /// <summary>
    /// The open menu is closed so the next one is built with the new palette; open Quick Access
    /// popups are not changed here.
    /// </summary>
    public void UpdateTheme(EditorThemePreference preference)
    {
        Volatile.Write(ref s_currentThemePreference, (int)preference);
        _theme = EditorThemePalette.Resolve(preference);
        _commandMenu?.Close();
    }

    /// <summary>
    /// GetMessage returns 0 once the quit message arrives and -1 on failure. Passing IntPtr.Zero
    /// pulls messages for every window of this thread, so forms shown by this class are pumped too.
    /// Must run on the thread that created the window.
    /// </summary>
    public static void RunMessageLoop()
    {
        while (true)
        {
            var result = NativeMethods.GetMessage(out var message, IntPtr.Zero, 0, 0);
            if (result == 0)
            {
                return;
            }
            if (result == -1)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    "The GaldaVio Pro tray message loop failed.");
            }

            NativeMethods.TranslateMessage(ref message);
            NativeMethods.DispatchMessage(ref message);
        }
    }

    /// <summary>
    /// Replaces every registration: old ids are released first, then bindings are processed in
    /// HotkeyAction order and each problem is returned as an "action: reason" string. An empty
    /// result means all bindings registered.
    /// </summary>
    public IReadOnlyList<string> ConfigureHotkeys(IReadOnlyDictionary<HotkeyAction, string> configured)
    {
        foreach (var id in _registeredHotkeys.Keys)
        {
            NativeMethods.UnregisterHotKey(_windowHandle, id);
        }
        _registeredHotkeys.Clear();
        _activeShortcutLabels.Clear();

        var failures = new List<string>();
        var seen = new HashSet<(uint Modifiers, uint Key)>();
        var nextId = 100;
        var activeForFullscreenHook = new List<(int Id, uint Modifiers, uint Key)>();
        // Ordering by action makes both id assignment and duplicate detection deterministic: when
        // two actions share a combination, the one earlier in the enum keeps it.
        foreach (var item in configured.OrderBy(pair => pair.Key))
        {
            if (!HotkeyBinding.TryParse(item.Value, out var binding, out var error))
            {
                failures.Add($"{item.Key}: {error}");
                continue;
            }
            // Duplicates are found on the parsed modifiers and key, so two spellings that parse to
            // the same combination still clash.
            if (!seen.Add((binding.Modifiers, binding.VirtualKey)))
            {
                failures.Add($"{item.Key}: duplicate {binding.Canonical}");
                continue;
            }

            // The id is used up even if registration fails, so after a failure at 100 the next
            // action gets 101.
            var id = nextId++;
            if (!NativeMethods.RegisterHotKey(_windowHandle, id, binding.Modifiers, binding.VirtualKey))
            {
                failures.Add($"{item.Key}: {binding.Canonical}");
                continue;
            }

            _registeredHotkeys[id] = item.Key;
            _activeShortcutLabels[item.Key] = binding.Canonical;
            activeForFullscreenHook.Add((id, binding.Modifiers, binding.VirtualKey));
        }
        // The hook receives only registrations that succeeded, under the same ids, so its
        // forwarded messages resolve through _registeredHotkeys.
        _fullscreenHotkeys?.Configure(activeForFullscreenHook);
        return failures;
    }

    public static async Task<bool> ShowCountdownAsync(int seconds, CancellationToken cancellation) =>
        await CountdownHost.ShowAsync(seconds, CurrentThemePreference, cancellation).ConfigureAwait(false);

    /// <summary>
    /// The closure reads host, which is assigned before any callback can run. A compact popup
    /// replaces only expanded ones, while an expanded popup replaces all: with compact C1 and
    /// expanded E1 open, a new compact popup disposes E1 and keeps C1.
    /// </summary>
    public void ShowQuickAccess(CapturePreview preview, AppSettings settings)
    {
        QuickAccessHost? host = null;
        host = new QuickAccessHost(
            preview,
            settings,
            (closedPreview, completion, closedSettings, failure) =>
                OnQuickAccessClosed(host!, closedPreview, completion, closedSettings, failure));
        List<QuickAccessHost> previousExpandedHosts;
        lock (_quickAccessHosts)
        {
            previousExpandedHosts = host.IsCompact
                ? _quickAccessHosts.FindAll(static existing => !existing.IsCompact)
                : [.. _quickAccessHosts];
            foreach (var previous in previousExpandedHosts)
            {
                _quickAccessHosts.Remove(previous);
            }
            _quickAccessHosts.Add(host);
            _quickAccess = host;
        }
        // Disposal happens outside the lock. The replaced hosts are already out of the list, so if
        // a close is reported, OnQuickAccessClosed finds nothing to remove and leaves the recent
        // snapshot untouched.
        foreach (var previous in previousExpandedHosts)
        {
            previous.Dispose();
        }
        host.Show();
    }

    /// <summary>
    /// A result without a frame shows nothing. A missing delivery action falls back to the default,
    /// and a missing render graph falls back to the original frame only.
    /// </summary>
    public void ShowQuickAccess(CaptureResult result, AppSettings settings)
    {
        if (result.Frame is null)
        {
            return;
        }
        var preview = new CapturePreview(
            result.Frame,
            result.DeliveryAction.GetValueOrDefault(),
            result.RenderGraph ?? EnhancedRenderGraph.CreateOriginalOnly(result.Frame));
        ShowQuickAccess(preview, settings);
        // After ShowQuickAccess, _quickAccess is the host just created, so the result completes
        // that host.
        _quickAccess?.Complete(result);
    }

    /// <summary>
    /// Prefers the newest host showing the very same frame object, otherwise the current host. With
    /// no host open, the result is stored against the closed snapshot so a later restore applies
    /// it.
    /// </summary>
    public void CompleteQuickAccess(CaptureResult result)
    {
        QuickAccessHost? target;
        lock (_quickAccessHosts)
        {
            target = result.Frame is null
                ? _quickAccess
                : _quickAccessHosts.FindLast(existing => ReferenceEquals(existing.Preview.Frame, result.Frame)) ?? _quickAccess;
        }
        if (target is not null)
        {
            target.Complete(result);
        }
        else if (_recentPreview is not null)
        {
            _recentCompletion = result;
        }
    }

    /// <summary>
    /// Recording popups never replace each other; each one stays in the list until its own close
    /// callback removes it.
    /// </summary>
    public void ShowRecordingQuickAccess(RecordingResult result, AppSettings settings)
    {
        RecordingQuickAccessHost? host = null;
        host = new RecordingQuickAccessHost(
            result,
            settings,
            (closedHost, failure) => OnRecordingQuickAccessClosed(host!, closedHost, failure));
        lock (_recordingQuickAccess)
        {
            _recordingQuickAccess.Add(host);
        }
        host.Show();
    }

    /// <summary>
    /// Reopens the last closed capture through the same replacement rules as a new capture, then
    /// reapplies its completion, if any.
    /// </summary>
    public void RestoreQuickAccess()
    {
        if (_recentPreview is not null && _recentSettings is not null)
        {
            ShowQuickAccess(_recentPreview, _recentSettings);
            if (_recentCompletion is not null)
            {
                _quickAccess?.Complete(_recentCompletion);
            }
        }
        else
        {
            ShowNotification("Quick Access", "There is no recently closed capture to restore.", false);
        }
    }

    /// <summary>
    /// The source is published before the menu is shown so ShowCommandMenu, running inside the
    /// synchronous SendMessage, can take it. RunContinuationsAsynchronously keeps awaiting code out
    /// of the FormClosed handler. If no menu was created, for example after disposal, the task
    /// completes at once.
    /// </summary>
    public Task ShowAllInOneMenuAsync()
    {
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Volatile.Write(ref _commandMenuClosed, closed);
        ShowAllInOneMenu();
        if (_commandMenu is null)
        {
            closed.TrySetResult();
        }
        return closed.Task;
    }

    public void ShowAllInOneMenu()
    {
        if (_disposed || _windowHandle == IntPtr.Zero)
        {
            return;
        }
        // SendMessage makes the menu get built on the window's thread and blocks the caller until
        // that is done.
        NativeMethods.SendMessage(_windowHandle, ShowAllInOneMessage, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Each tuple goes through MenuCommand, so items bound to a registered hotkey show its label.
    /// </summary>
    private void ShowAllInOneMenuCore() => ShowCommandMenu(
        (TrayCommand.CaptureArea, "Area"),
        (TrayCommand.CaptureWindow, "Window"),
        (TrayCommand.CapturePrimary, "Fullscreen — display under cursor"),
        (TrayCommand.CaptureAllDisplays, "Fullscreen — all displays"),
        (TrayCommand.CapturePreviousArea, "Previous Area"),
        (TrayCommand.SelfTimer, "Self-Timer Area"),
        (TrayCommand.CaptureScrolling, "Scrolling capture"),
        (TrayCommand.RecordDisplay, "Record display under cursor"),
        (TrayCommand.RecordArea, "Record area"),
        (TrayCommand.RecordWindow, "Record window"),
        (TrayCommand.OcrPreserveLines, "OCR area — preserve lines"),
        (TrayCommand.OcrNormalized, "OCR area — normalized text"),
        (TrayCommand.ImportClipboard, "Import from clipboard"));

    public static void ShowSettings(
        AppSettings settings,
        Func<AppSettings, bool, Task<SettingsSaveResult>> saved,
        string? initialSection = null) => SettingsHost.Show(settings, saved, initialSection);

    /// <summary>
    /// Work is queued before the message is posted, and each DispatchMessage message dequeues one
    /// entry in FIFO order. Exceptions from the action go to the task rather than into the window
    /// procedure.
    /// </summary>
    public Task<T> InvokeAsync<T>(Func<T> action)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_disposed || _windowHandle == IntPtr.Zero)
        {
            completion.SetCanceled();
            return completion.Task;
        }

        _dispatch.Enqueue((
            () =>
            {
                // Skips entries whose task already ended, for example one canceled because posting
                // failed but still left in the queue.
                if (completion.Task.IsCompleted)
                {
                    return;
                }

                try
                {
                    completion.TrySetResult(action());
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            },
            () => completion.TrySetCanceled()));
        if (!NativeMethods.PostMessage(_windowHandle, DispatchMessage, IntPtr.Zero, IntPtr.Zero))
        {
            completion.TrySetCanceled();
        }
        return completion.Task;
    }

    /// <summary>
    /// WM_CLOSE is handled by destroying the window, which runs the WM_DESTROY path and stops
    /// RunMessageLoop.
    /// </summary>
    public void RequestClose()
    {
        if (_windowHandle != IntPtr.Zero)
        {
            NativeMethods.SendMessage(_windowHandle, NativeMethods.WmClose, IntPtr.Zero, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Shows a balloon by modifying the existing icon, so it does nothing before the icon is added
    /// or after disposal. The success flag picks the info icon or the error icon.
    /// </summary>
    public void ShowNotification(string title, string message, bool success)
    {
        const uint NiifError = 0x00000003;
        if (!_iconAdded || _windowHandle == IntPtr.Zero)
        {
            return;
        }

        var data = CreateNotifyIconData();
        data.Flags |= NativeMethods.NifInfo;
        data.InfoTitle = title;
        data.Info = message;
        data.InfoFlags = success ? NativeMethods.NiifInfo : NiifError;
        NativeMethods.Shell_NotifyIcon(NativeMethods.NimModify, ref data);
    }

    /// <summary>
    /// Only hosts still in the list count, so a host that was replaced or already handled returns
    /// early. Otherwise the newest remaining host becomes current, and the closed popup's state
    /// overwrites the restore snapshot.
    /// </summary>
    private void OnQuickAccessClosed(QuickAccessHost expectedHost, CapturePreview preview, CaptureResult completion, AppSettings settings, Exception? failure)
    {
        if (expectedHost is null)
        {
            return;
        }
        lock (_quickAccessHosts)
        {
            if (!_quickAccessHosts.Remove(expectedHost))
            {
                return;
            }
            _quickAccess = _quickAccessHosts.Count == 0 ? null : _quickAccessHosts[^1];
        }
        _recentPreview = preview;
        _recentCompletion = completion;
        _recentSettings = settings;
        if (failure is not null)
        {
            ShowNotification("Quick Access recovered", $"The Quick Access window closed after an internal error ({failure.GetType().Name}). Your captured Artifact is still safe.", false);
        }
    }

    /// <summary>
    /// Ignores callbacks reporting a different host instance, and hosts already removed by Dispose.
    /// </summary>
    private void OnRecordingQuickAccessClosed(RecordingQuickAccessHost expectedHost, RecordingQuickAccessHost closedHost, Exception? failure)
    {
        if (expectedHost is null || !ReferenceEquals(expectedHost, closedHost))
        {
            return;
        }
        lock (_recordingQuickAccess)
        {
            if (!_recordingQuickAccess.Remove(expectedHost))
            {
                return;
            }
        }
        if (failure is not null)
        {
            ShowNotification("Recording Quick Access recovered", $"The recording popup closed after an internal error ({failure.GetType().Name}). The saved recording is still safe.", false);
        }
    }

    /// <summary>
    /// A registration failure whose last error is 1410 is let through; any other failure throws.
    /// </summary>
    private void RegisterWindowClass()
    {
        var windowClass = new NativeMethods.WndClassEx
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.WndClassEx>(),
            WindowProcedure = _windowProcedure,
            Instance = NativeMethods.GetModuleHandle(null),
            ClassName = _className
        };

        if (NativeMethods.RegisterClassEx(ref windowClass) == 0 &&
            Marshal.GetLastWin32Error() is not 1410)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "GaldaVio Pro could not register its tray window.");
        }
    }

    /// <summary>
    /// A zero-sized popup with the no-activate style and no parent. This class never shows it, so
    /// it stays invisible but still receives messages.
    /// </summary>
    private IntPtr CreateWindow()
    {
        const uint WsPopup = 0x80000000;
        const uint WsExNoActivate = 0x08000000;
        var window = NativeMethods.CreateWindowEx(
            WsExNoActivate, _className, "GaldaVio Pro", WsPopup,
            0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero,
            NativeMethods.GetModuleHandle(null), IntPtr.Zero);
        if (window == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "GaldaVio Pro could not create its tray message window.");
        }
        return window;
    }

    private void AddTrayIcon()
    {
        var data = CreateNotifyIconData();
        data.Flags = NativeMethods.NifMessage | NativeMethods.NifIcon | NativeMethods.NifTip;
        if (!NativeMethods.Shell_NotifyIcon(NativeMethods.NimAdd, ref data))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "GaldaVio Pro could not create its notification-area icon.");
        }
        _iconAdded = true;

        // With version 4 set, the low word of a callback's lParam holds the notification event,
        // which is what DecodeNotifyIconCallbackMessage extracts. The result of this call is not
        // checked.
        data.TimeoutOrVersion = NativeMethods.NotifyIconVersion4;
        NativeMethods.Shell_NotifyIcon(NativeMethods.NimSetVersion, ref data);
    }

    /// <summary>
    /// The window handle together with Identifier 1 names the icon, so add, modify and delete must
    /// all build their data here to target the same icon.
    /// </summary>
    private NativeMethods.NotifyIconData CreateNotifyIconData()
    {
        return new NativeMethods.NotifyIconData
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.NotifyIconData>(),
            WindowHandle = _windowHandle,
            Identifier = 1,
            CallbackMessage = TrayCallbackMessage,
            Icon = AppIcon.Current.Handle,
            Tip = Tooltip,
            Info = string.Empty,
            InfoTitle = string.Empty
        };
    }

    private IntPtr WindowProcedure(IntPtr window, uint message, IntPtr wParam, IntPtr lParam)
    {
        if (message == DispatchMessage)
        {
            // One posted message runs at most one queued entry, matching the single Enqueue that
            // preceded each post.
            if (_dispatch.TryDequeue(out var operation))
            {
                operation.Dispatch();
            }
            return IntPtr.Zero;
        }
        if (message == TrayCallbackMessage)
        {
            var notification = DecodeNotifyIconCallbackMessage(lParam);
            // A left-button release or notification 0x0400 opens the All-In-One flow through the
            // command handler. Right-button and context-menu events open the full menu instead.
            if (notification is NativeMethods.WmLButtonUp or 0x0400)
            {
                _commandHandler(TrayCommand.AllInOne);
            }
            else if (notification is NativeMethods.WmRButtonUp or NativeMethods.WmContextMenu)
            {
                ShowMenu();
            }
            return IntPtr.Zero;
        }
        if (message == ShowAllInOneMessage)
        {
            ShowAllInOneMenuCore();
            return IntPtr.Zero;
        }
        if (message is NativeMethods.WmHotKey or FullscreenHotkeyMessage)
        {
            // Both native hotkeys and hook-forwarded messages carry the registration id in wParam;
            // unknown ids are ignored.
            var id = (int)wParam.ToInt64();
            if (_registeredHotkeys.TryGetValue(id, out var action))
            {
                _hotkeyHandler(action);
            }
            return IntPtr.Zero;
        }
        if (message == NativeMethods.WmCommand)
        {
            // The low word of wParam is the command id; values that are not TrayCommand members
            // are dropped.
            var menuItem = (uint)wParam.ToInt64() & 0xffff;
            if (Enum.IsDefined(typeof(TrayCommand), (int)menuItem))
            {
                _commandHandler((TrayCommand)menuItem);
            }
            return IntPtr.Zero;
        }
        if (message == NativeMethods.WmClose)
        {
            NativeMethods.DestroyWindow(window);
            return IntPtr.Zero;
        }
        if (message == NativeMethods.WmDestroy)
        {
            // Pending work is canceled so callers awaiting InvokeAsync do not hang, and the quit
            // message makes RunMessageLoop return.
            while (_dispatch.TryDequeue(out var operation))
            {
                operation.Cancel();
            }
            NativeMethods.PostQuitMessage(0);
            return IntPtr.Zero;
        }

        return NativeMethods.DefWindowProc(window, message, wParam, lParam);
    }

    /// <summary>
    /// Keeps only the low 16 bits: an lParam of 0x00010205 decodes to 0x0205.
    /// </summary>
    internal static uint DecodeNotifyIconCallbackMessage(nint lParam) =>
        unchecked((uint)lParam.ToInt64() & 0xFFFF);

    /// <summary>
    /// The update item appears only when AppUpdateService.CanCheck allows it; the two diagnostics
    /// items always appear.
    /// </summary>
    private static TrayMenuEntry HelpMenu()
    {
        var paths = new AppPaths();
        var items = new List<TrayMenuEntry>();
        if (AppUpdateService.CanCheck(paths))
        {
            items.Add(TrayMenuEntry.CommandItem(TrayCommand.CheckForUpdates, "Check for updates…"));
        }
        items.Add(TrayMenuEntry.CommandItem(TrayCommand.OpenDiagnostics, "Open diagnostics folder"));
        items.Add(TrayMenuEntry.CommandItem(TrayCommand.ExportDiagnostics, "Export diagnostics…"));
        return TrayMenuEntry.Submenu("Help & diagnostics", items.ToArray());
    }

    /// <summary>
    /// Entries built with MenuCommand show shortcut labels, while plain CommandItem entries never
    /// do. TrialMenu may return null, which ShowCommandMenu filters out.
    /// </summary>
    private void ShowMenu()
    {
        ShowCommandMenu(
            MenuCommand(TrayCommand.CaptureArea, "Capture area"),
            MenuCommand(TrayCommand.CaptureWindow, "Capture window"),
            TrayMenuEntry.Submenu("Capture display", [
                MenuCommand(TrayCommand.CapturePrimary, "Display under cursor"),
                MenuCommand(TrayCommand.CaptureAllDisplays, "All displays")
            ]),
            TrayMenuEntry.Submenu("More capture options", [
                MenuCommand(TrayCommand.AllInOne, "All-In-One…"),
                MenuCommand(TrayCommand.CapturePreviousArea, "Previous area"),
                MenuCommand(TrayCommand.SelfTimer, "Delayed area capture"),
                MenuCommand(TrayCommand.CaptureScrolling, "Scrolling capture…")
            ]),
            TrayMenuEntry.Separator(),
            TrayMenuEntry.Submenu("Record", [
                TrayMenuEntry.CommandItem(TrayCommand.RecordStart, "New recording…"),
                TrayMenuEntry.Separator(),
                TrayMenuEntry.CommandItem(TrayCommand.RecordDisplay, "Display under cursor"),
                TrayMenuEntry.CommandItem(TrayCommand.RecordArea, "Area…"),
                TrayMenuEntry.CommandItem(TrayCommand.RecordWindow, "Window…"),
                TrayMenuEntry.Separator(),
                TrayMenuEntry.CommandItem(TrayCommand.RehearseWalkthrough, "Rehearse a walkthrough…"),
                TrayMenuEntry.CommandItem(TrayCommand.PerformWalkthrough, "Perform a walkthrough…")
            ]),
            TrayMenuEntry.Submenu("Extract text (OCR)", [
                MenuCommand(TrayCommand.OcrPreserveLines, "Area — original line breaks"),
                MenuCommand(TrayCommand.OcrNormalized, "Area — plain text"),
                TrayMenuEntry.CommandItem(TrayCommand.OcrFile, "Image file…")
            ]),
            TrayMenuEntry.Separator(),
            TrayMenuEntry.CommandItem(TrayCommand.ImportClipboard, "Paste image"),
            MenuCommand(TrayCommand.OpenHistory, "Recent captures"),
            TrayMenuEntry.CommandItem(TrayCommand.RestoreQuickAccess, "Restore last capture window"),
            TrayMenuEntry.Separator(),
            TrialMenu(),
            TrayMenuEntry.CommandItem(TrayCommand.OpenSettings, "Settings"),
            HelpMenu(),
            TrayMenuEntry.Separator(),
            TrayMenuEntry.CommandItem(TrayCommand.Exit, "Exit"));
    }

    /// <summary>
    /// Compact trial-state entry.
    /// </summary>
    private static TrayMenuEntry? TrialMenu()
    {
        // Returns null unless the license is a trial and a status text exists; that text becomes
        // the submenu title.
        var paths = new AppPaths();
        if (!GaldaVio.App.LicenseGate.IsTrial(paths))
        {
            return null;
        }
        var status = GaldaVio.App.LicenseGate.StatusText(paths);
        return status is null
            ? null
            : TrayMenuEntry.Submenu(status, [
                TrayMenuEntry.CommandItem(TrayCommand.BuyLicense, "Buy in the Microsoft Store"),
                TrayMenuEntry.CommandItem(TrayCommand.EnterLicenseKey, "Enter licence key…")]);
    }

    /// <summary>
    /// Maps commands that have a hotkey equivalent to their action. For CaptureArea, the label
    /// registered for Area is shown if Area registered; if its registration failed, there is no
    /// entry and the item shows no shortcut.
    /// </summary>
    private TrayMenuEntry MenuCommand(TrayCommand command, string label)
    {
        var action = command switch
        {
            TrayCommand.CaptureArea => (HotkeyAction?)HotkeyAction.Area,
            TrayCommand.CaptureWindow => HotkeyAction.Window,
            TrayCommand.CapturePrimary => HotkeyAction.Fullscreen,
            TrayCommand.CaptureAllDisplays => HotkeyAction.AllDisplays,
            TrayCommand.CapturePreviousArea => HotkeyAction.PreviousArea,
            TrayCommand.AllInOne => HotkeyAction.AllInOne,
            TrayCommand.SelfTimer => HotkeyAction.SelfTimer,
            TrayCommand.CaptureScrolling => HotkeyAction.Scrolling,
            TrayCommand.OpenHistory => HotkeyAction.History,
            TrayCommand.OcrPreserveLines => HotkeyAction.OcrPreserveLines,
            TrayCommand.OcrNormalized => HotkeyAction.OcrNormalized,
            _ => null
        };
        var shortcut = action is { } value && _activeShortcutLabels.TryGetValue(value, out var shortcutLabel)
            ? shortcutLabel
            : null;
        return TrayMenuEntry.CommandItem(command, label, shortcut);
    }

    private void ShowCommandMenu(params (TrayCommand Command, string Label)[] items) =>
        ShowCommandMenu(items.Select(item => MenuCommand(item.Command, item.Label)).ToArray());

    private void ShowCommandMenu(params TrayMenuEntry[] entries)
    {
        // OfType drops null entries, such as a missing trial submenu.
        var items = entries.OfType<TrayMenuEntry>().ToArray();
        // Any open menu is closed and disposed first, so at most one menu exists at a time.
        _commandMenu?.Close();
        _commandMenu?.Dispose();
        _commandMenu = new TrayCommandPopupForm(items, _theme, command => _commandHandler(command));
        // The pending source is taken atomically, so only this menu's close completes it and a
        // later menu cannot complete it again.
        var closed = Interlocked.Exchange(ref _commandMenuClosed, null);
        _commandMenu.FormClosed += (_, _) =>
        {
            _commandMenu?.Dispose();
            _commandMenu = null;
            closed?.TrySetResult();
        };
        _commandMenu.Show();
    }

    /// <summary>
    /// Safe to call more than once; once _disposed is set, InvokeAsync and ShowAllInOneMenu become
    /// no-ops. The icon is removed before the window is destroyed because deleting it needs the
    /// handle, and destroying the window runs WM_DESTROY, which cancels queued work and posts the
    /// quit message.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _fullscreenHotkeys?.Dispose();
        _fullscreenHotkeys = null;
        foreach (var id in _registeredHotkeys.Keys)
        {
            NativeMethods.UnregisterHotKey(_windowHandle, id);
        }
        _registeredHotkeys.Clear();
        _commandMenu?.Close();
        _commandMenu?.Dispose();
        _commandMenu = null;
        QuickAccessHost[] hosts;
        lock (_quickAccessHosts)
        {
            hosts = [.. _quickAccessHosts];
        }
        foreach (var host in hosts)
        {
            host.Dispose();
        }
        RecordingQuickAccessHost[] recordingHosts;
        lock (_recordingQuickAccess)
        {
            recordingHosts = [.. _recordingQuickAccess];
            _recordingQuickAccess.Clear();
        }
        foreach (var host in recordingHosts)
        {
            host.Dispose();
        }
        if (_iconAdded)
        {
            var data = CreateNotifyIconData();
            NativeMethods.Shell_NotifyIcon(NativeMethods.NimDelete, ref data);
            _iconAdded = false;
        }
        if (_windowHandle != IntPtr.Zero)
        {
            NativeMethods.DestroyWindow(_windowHandle);
            _windowHandle = IntPtr.Zero;
        }
    }
}
