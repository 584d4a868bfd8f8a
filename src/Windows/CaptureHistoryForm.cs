/*
 * Shows the retained capture history in a virtual, owner-drawn list with a filter box, retention
 * settings and actions that edit, copy, pin, export, save, open, delete or clear captures. Loads
 * and changes to the CaptureHistoryStore run one after another on the thread pool through
 * QueueStoreWork. Reload and RefreshList turn the loaded items into the filtered _visibleItems
 * array, which the list's virtual-item and paint handlers read by row index. Thumbnails are
 * requested while rows paint, decoded at most two at a time, kept in a least-recently-used cache
 * and faded in. _saveInFlight blocks overlapping saves, exports and history changes, and
 * cancelling _lifetime stops pending work once the form is disposed.
 */
namespace GaldaVio.Windows;

using System.ComponentModel;
using System.Diagnostics;
using GaldaVio.Core;
using GaldaVio.Imaging;
using System.Runtime.InteropServices;

internal sealed class CaptureHistoryForm : ModernChromeForm
{
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern nint SendMessage(nint handle, int message, nint wParam, nint lParam);
    /// <summary>
    /// Set on the first disposing call so that a repeated Dispose does not release the fonts, pens,
    /// bitmaps and store twice.
    /// </summary>
    private bool _resourcesDisposed;
    private readonly CaptureHistoryStore _store;
    private readonly AppSettings _settings;
    private readonly Func<Task> _settingsChanged;
    private readonly string _outputDirectory;
    private readonly EditorThemePalette _theme;
    private readonly ModernTextField _filter;
    private readonly ModernToggle _enabled;
    private readonly ModernNumberBox _retentionDays;
    private readonly ModernNumberBox _maximumItems;
    private readonly ModernActionButton _editAction;
    private readonly ModernActionButton _copyAction;
    private readonly ModernActionButton _pinAction;
        private readonly ModernActionButton _copyTextAction;
    private readonly ModernActionButton _exportAction;
    private readonly ModernActionButton _saveAsAction;
    private readonly ModernActionButton _openAction;
    private readonly ModernActionButton _showInFolderAction;
    private readonly ModernActionButton _deleteAction;
    private readonly ModernActionButton _clearAllAction;
    private readonly System.Windows.Forms.ListView _list;
    private readonly System.Windows.Forms.Label _summary;
    private readonly CompositionBusyIndicator _saveBusy;
    private readonly Font _columnHeaderFont;
    /// <summary>
    /// True while a save, export, delete or clear is running. UpdateActionStates reads it to
    /// disable the actions that would write to disk or change history, and the settings controls,
    /// until that work finishes.
    /// </summary>
    private bool _saveInFlight;
    /// <summary>
    /// Debounces typing in the filter box. Each keystroke restarts this 180 ms timer, so
    /// RefreshList runs once after the user pauses rather than once per character.
    /// </summary>
    private readonly System.Windows.Forms.Timer _filterRefreshTimer = new()
    {
        Interval = 180
    };
    private IReadOnlyList<CaptureHistoryItem> _items = [];
    /// <summary>
    /// Incremented by every RefreshList call. A filter pass whose captured generation no longer
    /// matches was overtaken by a newer pass, so its result is dropped.
    /// </summary>
    private int _filterGeneration;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _storeSync = new();
    /// <summary>
    /// Tail of the chain of store operations. Each QueueStoreWork call appends to it, and Dispose
    /// chains the store's disposal after whatever is still queued.
    /// </summary>
    private Task _storeWork = Task.CompletedTask;
    /// <summary>
    /// _reloadRunning marks a Reload loop already awaiting the store. _reloadPending records that
    /// another reload was asked for meanwhile, so the running loop loads once more instead of two
    /// loads overlapping.
    /// </summary>
    private bool _reloadRunning;
    private bool _reloadPending;
    /// <summary>
    /// The filtered items in list order. The list runs in virtual mode, so a row index is only
    /// meaningful as an index into this array.
    /// </summary>
    private CaptureHistoryItem[] _visibleItems = [];
    /// <summary>
    /// Per-row ListViewItem cache, the same length as _visibleItems. Slots stay null until RowFor
    /// first asks for that row.
    /// </summary>
    private ListViewItem[] _rowCache = [];
    private readonly HoverHighlight _hover;
    private readonly HoverHighlight _selection;
    private readonly Pen _dividerPen;
    /// <summary>
    /// A 1-pixel-wide image list whose height sets the list view's row height, since a details-view
    /// row is at least as tall as its small images.
    /// </summary>
    private readonly ImageList _rowSizer = new();
    private readonly int _rowHeight;
    /// <summary>
    /// True while RefreshList restores the selection itself. The selection handler then calls Jump
    /// rather than Set on the selection highlight.
    /// </summary>
    private bool _syncingList;
    private bool _revealStarted;
    /// <summary>
    /// Progress from 0 to 1 of the one-time reveal animation. Row text and thumbnails are blended
    /// from the card colour by this amount.
    /// </summary>
    private float _reveal;
    /// <summary>
    /// Decoded thumbnails by item id. An entry is stored even when decoding returned null, so a
    /// failed item is not requested again from the paint path.
    /// </summary>
    private readonly Dictionary<Guid, ThumbEntry> _thumbs = [];
    /// <summary>
    /// Thumbnails waiting to be decoded, each tagged with the _demandClock value from its latest
    /// paint request. The newest stamps are served first and the oldest are dropped first.
    /// </summary>
    private readonly Dictionary<Guid, (CaptureHistoryItem Item, long Stamp)> _thumbQueue = [];
    private int _thumbsInFlight;
    private bool _thumbPumpPending;
    /// <summary>
    /// Monotonic counter used as a logical time. It stamps queue requests and each cached
    /// thumbnail's LastUsed value so both can be ordered by recency.
    /// </summary>
    private long _demandClock;
    private UiAnimation? _thumbFade;
    private HeaderFillerPainter? _headerFiller;
    /// <summary>
    /// Up to two decodes run at once. The queue keeps at most 40 requests. The cache holds about
    /// 400 bitmaps before TrimThumbnailCache removes the least recently drawn.
    /// </summary>
    private const int MaxThumbsInFlight = 2;
    private const int MaxQueuedThumbs = 40;
    private const int MaxCachedThumbs = 400;
    /// <summary>
    /// Largest size of the on-disk reduced copy written next to each retained image. Row thumbnails
    /// are cut down from it.
    /// </summary>
    private static readonly Size ThumbnailCacheBound = new(256, 160);

    /// <summary>
    /// Builds the header with the title, summary, busy indicator, filter and retention controls,
    /// then the bottom action bar and the list. Each header control's Left is derived from the
    /// Right of the one before it, so the controls keep their spacing whatever width the fitted
    /// labels end up with. Loading waits until the form is shown.
    /// </summary>
    public CaptureHistoryForm(AppPaths paths, AppSettings settings, Func<Task> settingsChanged)
    {
        _store = new CaptureHistoryStore(paths);
        _settings = settings;
        _settingsChanged = settingsChanged;
        _outputDirectory = paths.OutputDirectory;
        _theme = EditorThemePalette.Resolve(settings.EditorTheme);
        Text = "GaldaVio Pro — Capture History";
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(760, 480);
        ClientSize = new Size(940, 620);
        BackColor = _theme.PanelBottom;
        ForeColor = _theme.Text;
        Font = AppTypography.Create(9.0f, role: UiFontRole.Body);
        _columnHeaderFont = AppTypography.CreateLabel(9.0f);

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 92,
            Padding = new Padding(14, 12, 14, 8),
            BackColor = _theme.PanelBottom
        };
        Controls.Add(header);

        var title = new ModernTextLabel
        {
            Text = "Capture history",
            Left = 14,
            Top = 8,
            Height = 28,
            ForeColor = _theme.Text,
            Font = AppTypography.CreateHeading(10.5f)
        };
        // Sizes the title to its rendered text, with 170 passed to ModernFitTip.LabelWidth, so the
        // summary that starts 20 px after it does not overlap it.
        title.Width = ModernFitTip.LabelWidth(title.Text, title.Font, 170);
        header.Controls.Add(title);
        _summary = new ModernTextLabel
        {
            Left = title.Right + 20,
            Top = 12,
            Width = 210,
            Height = 24,
            ForeColor = _theme.MutedText
        };
        header.Controls.Add(_summary);
        // Placed just after the summary and hidden. SaveSelected and ExportSelected show it only
        // while their copy runs.
        _saveBusy = new CompositionBusyIndicator(_theme) { Left = _summary.Right + 4, Top = 15, Size = new Size(18, 18), Visible = false, AccessibleName = "Saving history capture" };
        header.Controls.Add(_saveBusy);
        _filter = new ModernTextField
        {
            Left = 14,
            Top = 47,
            Width = 260,
            Height = 32,
            PlaceholderText = "Filter by filename, source, format…",
            BackColor = _theme.Input,
            ForeColor = _theme.Text,
            BorderColor = _theme.Border,
            FocusBorderColor = _theme.Accent,
            AccessibleName = "Filter capture history"
        };
        // Any text change only restarts the debounce timer. The actual filtering happens in
        // RefreshList when the timer ticks.
        _filter.TextChanged += (_, _) => ScheduleFilterRefresh();
        header.Controls.Add(_filter);
        // The toggle is at least 170 px wide, or the label's measured width plus 64 when that is
        // larger, leaving room for the switch track beside the text.
        var enabledLabelWidth = Math.Max(170, ModernFitTip.TextWidth("Keep history", () => AppTypography.CreateLabel(9.0f)) + 64);
        _enabled = new ModernToggle
        {
            Text = "Keep history",
            Left = 290,
            Top = 49,
            Width = enabledLabelWidth,
            Height = 28,
            Checked = settings.HistoryEnabled,
            ForeColor = _theme.Text,
            BackColor = _theme.PanelBottom,
            TrackOffColor = _theme.Border,
            TrackOnColor = _theme.Accent,
            FocusBorderColor = _theme.Accent,
            Font = AppTypography.CreateLabel(9.0f),
            AccessibleName = "Keep capture history"
        };
        // Each of the three history settings controls saves all three values together through
        // PersistHistorySettings, which then reloads the list under the new limits.
        _enabled.CheckedChanged += (_, _) => PersistHistorySettings();
        header.Controls.Add(_enabled);
        var retentionMetrics = AppTypography.CreateLabel(9.0f);
        var retentionLabelWidth = ModernFitTip.LabelWidth("Days", retentionMetrics, 42);
        header.Controls.Add(new ModernTextLabel
        {
            Text = "Days",
            Left = _enabled.Right + 12,
            Top = 53,
            Width = retentionLabelWidth,
            Height = 24,
            ForeColor = _theme.MutedText,
            Font = retentionMetrics
        });
        // Retention is limited to 1 through 3650 days, and the maximum item count below to 10
        // through 5000 in steps of 10.
        _retentionDays = new ModernNumberBox
        {
            Left = _enabled.Right + 12 + retentionLabelWidth,
            Top = 47,
            Width = 74,
            Height = 32,
            Minimum = 1,
            Maximum = 3650,
            Value = settings.HistoryRetentionDays,
            BackColor = _theme.Input,
            ForeColor = _theme.Text,
            BorderColor = _theme.Border,
            FocusBorderColor = _theme.Accent,
            AccessibleName = "History retention days"
        };
        _retentionDays.ValueChanged += (_, _) => PersistHistorySettings();
        header.Controls.Add(_retentionDays);
        var maximumLabelWidth = ModernFitTip.LabelWidth("Max", retentionMetrics, 38);
        header.Controls.Add(new ModernTextLabel
        {
            Text = "Max",
            Left = _retentionDays.Right + 12,
            Top = 53,
            Width = maximumLabelWidth,
            Height = 24,
            ForeColor = _theme.MutedText,
            Font = retentionMetrics
        });
        _maximumItems = new ModernNumberBox
        {
            Left = _retentionDays.Right + 12 + maximumLabelWidth,
            Top = 47,
            Width = 82,
            Height = 32,
            Minimum = 10,
            Maximum = 5000,
            Increment = 10,
            Value = settings.HistoryMaximumItems,
            BackColor = _theme.Input,
            ForeColor = _theme.Text,
            BorderColor = _theme.Border,
            FocusBorderColor = _theme.Accent,
            AccessibleName = "Maximum history items"
        };
        _maximumItems.ValueChanged += (_, _) => PersistHistorySettings();
        header.Controls.Add(_maximumItems);
        // Raises the minimum width so the rightmost header control, the maximum-items box, plus a
        // 28 px margin, is never clipped when the form is shrunk.
        MinimumSize = new Size(Math.Max(MinimumSize.Width, _maximumItems.Right + 28), MinimumSize.Height);
        {
            var actions = new System.Windows.Forms.FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight, Padding = new Padding(12, 8, 12, 6), WrapContents = true, BackColor = _theme.PanelBottom };
            Controls.Add(actions);
            // Edit is the only accent-styled button. All buttons are kept in fields so
            // UpdateActionStates can enable them by selection count.
            _editAction = AddButton(actions, "Edit", EditSelected, _theme, 78, true);
            _copyAction = AddButton(actions, "Copy", CopySelected, _theme, 78);
            _pinAction = AddButton(actions, "Pin", PinSelected, _theme, 64);
            _copyTextAction = AddButton(actions, "Copy text", CopySelectedText, _theme, 96);
            _exportAction = AddButton(actions, "Export…", ExportSelected, _theme, 90);
            _saveAsAction = AddButton(actions, "Save as…", SaveSelected, _theme, 96);
            _openAction = AddButton(actions, "Open", OpenSelected, _theme, 78);
            _showInFolderAction = AddButton(actions, "Show in folder", ShowSelectedInFolder, _theme, 112);
            _deleteAction = AddButton(actions, "Delete", DeleteSelected, _theme, 78);
            _clearAllAction = AddButton(actions, "Clear all", ClearAll, _theme, 90);
        }

        _list = new System.Windows.Forms.ListView
        {
            Dock = DockStyle.Fill,
            View = System.Windows.Forms.View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = true,
            BackColor = _theme.Card,
            ForeColor = _theme.Text,
            BorderStyle = BorderStyle.None,
            OwnerDraw = true,
            VirtualMode = true,
            AccessibleName = "Capture history items"
        };
        // Row height is 44 logical pixels scaled to the form's DPI. ThumbnailBox derives the
        // thumbnail size from this value.
        _rowHeight = LogicalToDeviceUnits(44);
        _rowSizer.ImageSize = new Size(1, _rowHeight);
        _list.SmallImageList = _rowSizer;
        _dividerPen = new Pen(_theme.Divider);
        // Two highlight trackers share the list. _hover follows the row under the mouse and
        // _selection follows the single selected row. DrawSubItem reads their Level for each row.
        _hover = new HoverHighlight(_list, 20f, itemBounds: null);
        _selection = new HoverHighlight(_list, 18f, itemBounds: null);
        // Hover hit-testing goes through RowAt rather than the list's own hit test. Leaving the
        // list passes -1, which matches no row.
        _list.MouseMove += (_, mouseEvent) => _hover.Set(RowAt(mouseEvent.Location));
        _list.MouseLeave += (_, _) => _hover.Set(-1);
        _list.Columns.Add("Captured", 150);
        _list.Columns.Add("Name", 330);
        _list.Columns.Add("Dimensions", 110);
        _list.Columns.Add("Format", 80);
        _list.Columns.Add("Source", 140);
        // Native setup needs the list's window handle, so it runs when that handle is created. It
        // sets the double-buffer extended style, picks the dark Explorer theme when the card
        // colour's brightness is below 0.35, and subclasses the header control so the strip right
        // of the last column is painted in the panel colour.
        _list.HandleCreated += (_, _) =>
        {
            SendMessage(_list.Handle, NativeMethods.LvmSetextendedlistviewstyle, NativeMethods.LvsExDoublebuffer, NativeMethods.LvsExDoublebuffer);
            NativeMethods.SetWindowTheme(_list.Handle, _theme.Card.GetBrightness() < 0.35f ? "DarkMode_Explorer" : "Explorer", null);
            var header = SendMessage(_list.Handle, NativeMethods.LvmGetheader, nint.Zero, nint.Zero);
            if (header != nint.Zero)
            {
                _headerFiller = new HeaderFillerPainter(header, _theme.PanelTop);
            }
        };
        // Double-click and Enter open the editor. Delete removes the selection. Ctrl+C copies.
        // Ctrl+A and Ctrl+S suppress the key press after selecting all or saving.
        _list.DoubleClick += (_, _) => EditSelected();
        _list.KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.KeyCode == System.Windows.Forms.Keys.Delete) DeleteSelected();
            else if (eventArgs.Control && eventArgs.KeyCode == System.Windows.Forms.Keys.A) { SelectAllVisible(); eventArgs.SuppressKeyPress = true; }
            else if (eventArgs.Control && eventArgs.KeyCode == System.Windows.Forms.Keys.C) CopySelected();
            else if (eventArgs.Control && eventArgs.KeyCode == System.Windows.Forms.Keys.S) { SaveSelected(); eventArgs.SuppressKeyPress = true; }
            else if (eventArgs.KeyCode == System.Windows.Forms.Keys.Enter) EditSelected();
        };
        // In virtual mode the list asks for each row by index. RowFor serves it from the lazily
        // filled row cache.
        _list.RetrieveVirtualItem += (_, eventArgs) => eventArgs.Item = RowFor(eventArgs.ItemIndex);
        // Type-ahead search matches the typed text as a case-insensitive prefix of the Captured
        // column. It uses the same local-time format as CreateRow, so what the user sees is what
        // matches.
        _list.SearchForVirtualItem += (_, eventArgs) => eventArgs.Index = Array.FindIndex(
            _visibleItems,
            item => item.CapturedAtUtc.ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture)
                .StartsWith(eventArgs.Text ?? string.Empty, StringComparison.CurrentCultureIgnoreCase));
        _list.DrawColumnHeader += DrawColumnHeader;
        // Whole-item default drawing is turned off. Every cell is painted by DrawSubItem.
        _list.DrawItem += (_, eventArgs) => eventArgs.DrawDefault = false;
        _list.DrawSubItem += DrawSubItem;
        _list.SizeChanged += (_, _) => ResizeListColumns();
        _list.SelectedIndexChanged += (_, _) =>
        {
            // The selection highlight follows only a single selected row. With none or several
            // selected it gets -1, and DrawSubItem paints multi-selected rows solid instead.
            var selectedIndex = _list.SelectedIndices.Count == 1 ? _list.SelectedIndices[0] : -1;
            if (_syncingList)
            {
                _selection.Jump(selectedIndex);
            }
            else
            {
                _selection.Set(selectedIndex);
            }
            // With several rows selected the whole list is repainted, because the solid
            // multi-selection fill is not driven by the highlight tracker's own invalidation.
            if (_list.SelectedIndices.Count > 1) _list.Invalidate();
            UpdateActionStates();
        };
        Controls.Add(_list);
        // Docked controls are laid out in reverse z-order. Bringing the Fill-docked list to the
        // front makes it take only the space left between the header and the action bar.
        _list.BringToFront();
        UpdateActionStates();
        // The debounce timer fires once per pause. It stops itself before refiltering so it does
        // not tick again.
        _filterRefreshTimer.Tick += (_, _) =>
        {
            _filterRefreshTimer.Stop();
            RefreshList();
        };
        // Column widths need the final client size, and the first store load starts only after the
        // form is shown.
        Shown += (_, _) =>
        {
            ResizeListColumns();
            Reload();
        };
        DpiLayout.ApplyToBuiltForm(this);
        ApplyModernChrome(_theme, Text);
        EnableGlassContent();
        DpiLayout.ClampToWorkingArea(this);
    }

    /// <summary>
    /// Creates a themed command button at least the requested width, fitted to its text, and adds
    /// it to the flow panel. Clicking it calls the given action.
    /// </summary>
    private static ModernActionButton AddButton(
        System.Windows.Forms.FlowLayoutPanel panel,
        string text,
        Action action,
        EditorThemePalette theme,
        int width = 78,
        bool accent = false)
    {
        var button = new ModernActionButton(theme, accent)
        {
            Text = text,
            Width = ModernFitTip.ButtonWidth(text, width),
            Height = 30,
            Font = AppTypography.CreateCommand(9.0f),
            Margin = new Padding(0, 0, 8, 4),
            AccessibleName = text
        };
        button.Click += (_, _) => action();
        panel.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Stopping then starting restarts the 180 ms countdown from zero, so only the last of a burst
    /// of changes reaches RefreshList.
    /// </summary>
    private void ScheduleFilterRefresh()
    {
        _filterRefreshTimer.Stop();
        _filterRefreshTimer.Start();
    }

    /// <summary>
    /// Serialises all store access. Each call continues from the previous task whatever its
    /// outcome, so one failed load or delete does not block later work. Before running, each step
    /// checks the lifetime token. After disposal a queued step therefore throws
    /// OperationCanceledException, which its awaiter treats as cancellation. The lock keeps two
    /// callers from chaining onto the same tail.
    /// </summary>
    private Task<T> QueueStoreWork<T>(Func<T> work)
    {
        lock (_storeSync)
        {
            var task = _storeWork.ContinueWith(_ => { _lifetime.Token.ThrowIfCancellationRequested(); return work(); }, CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
            _storeWork = task;
            return task;
        }
    }

    /// <summary>
    /// Loads items from the store with the current settings and refilters. A call made while a load
    /// is running only sets _reloadPending, and the running loop repeats once more. Three rapid
    /// calls therefore cause at most two loads rather than three overlapping ones. The flag is
    /// cleared in finally so a failed load does not block later reloads.
    /// </summary>
    private async void Reload()
    {
        _filterRefreshTimer.Stop();
        if (_reloadRunning)
        {
            _reloadPending = true;
            return;
        }
        _reloadRunning = true;
        try
        {
            do
            {
                _reloadPending = false;
                var items = await QueueStoreWork(() => _store.Load(_settings));
                // The await may resume after the form was closed. Touching the list then would use
                // disposed controls.
                if (IsDisposed)
                {
                    return;
                }
                _items = items;
                RefreshList();
            }
            while (_reloadPending);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ShowWorkFailure("History unavailable", exception);
        }
        finally
        {
            _reloadRunning = false;
        }
    }

    /// <summary>
    /// Filters the loaded items on the thread pool by a case-insensitive substring of display name,
    /// source kind or format name. An empty query keeps everything. The selected item is remembered
    /// by id before filtering and selected again by id afterwards, so it stays selected when its
    /// row index moves.
    /// </summary>
    private async void RefreshList()
    {
        var selectedItemId = SelectedItem()?.Id;
        var query = _filter.Text.Trim();
        var items = _items;
        // Snapshots the items and query, then takes a new generation. A slower earlier pass that
        // finishes later sees a mismatch and is discarded.
        var generation = ++_filterGeneration;
        try
        {
            var visible = await Task.Run(() => items.Where(item => query.Length == 0
                || item.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.SourceKind.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.Format.ToString().Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray(),
                _lifetime.Token);
            if (IsDisposed || generation != _filterGeneration)
            {
                return;
            }
            _list.BeginUpdate();
            _syncingList = true;
            try
            {
                // Selection is cleared before the virtual size changes, so no selected index
                // points past the new row count. The row cache is replaced with empty slots
                // because old rows describe different items.
                _list.SelectedIndices.Clear();
                _visibleItems = visible;
                _rowCache = new ListViewItem[visible.Length];
                _list.VirtualListSize = visible.Length;
                _hover.Jump(-1);
                var selectedIndex = Array.FindIndex(visible, item => item.Id == selectedItemId);
                if (selectedIndex >= 0)
                {
                    _list.SelectedIndices.Add(selectedIndex);
                }
                // Jump is used when the selected item is found and also when it is absent, in
                // which case the index is -1.
                _selection.Jump(selectedIndex);
                _list.Invalidate();
            }
            finally
            {
                _syncingList = false;
                _list.EndUpdate();
            }
            StartReveal();
            // The summary shows the number of filtered items against the number retained, for
            // example "12 shown • 340 retained".
            _summary.Text = $"{visible.Length} shown • {_items.Count} retained";
            UpdateActionStates();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ShowWorkFailure("History filter unavailable", exception);
        }
    }

    /// <summary>
    /// The list may ask for a row index outside the current arrays while its virtual size is
    /// changing, so out-of-range requests get a blank item rather than an exception.
    /// </summary>
    private ListViewItem RowFor(int index)
    {
        if (index < 0 || index >= _visibleItems.Length || index >= _rowCache.Length)
        {
            return new ListViewItem(string.Empty);
        }
        return _rowCache[index] ??= CreateRow(_visibleItems[index]);
    }

    /// <summary>
    /// Starts the 200 ms fade-in of row contents the first time rows are shown. Later refreshes do
    /// not replay it.
    /// </summary>
    private void StartReveal()
    {
        if (_revealStarted)
        {
            return;
        }
        _revealStarted = true;
        UiAnimation.Run(_list, 200, MotionEasing.Standard, progress =>
        {
            _reveal = progress;
            UiMotion.Invalidate(_list);
        });
    }

    /// <summary>
    /// Finds the row under a point from the list's top visible index and the first row's rectangle,
    /// which works because all rows share one height. For example, with top index 10, first row top
    /// 30 and height 44, y = 120 gives 10 + 90 / 44 = 12. Points above the first row or below the
    /// last item give -1.
    /// </summary>
    private int RowAt(Point location)
    {
        if (_visibleItems.Length == 0 || !_list.IsHandleCreated)
        {
            return -1;
        }
        int first = (int)SendMessage(_list.Handle, NativeMethods.LvmGettopindex, nint.Zero, nint.Zero);
        if (first < 0 || first >= _visibleItems.Length)
        {
            return -1;
        }
        var top = _list.GetItemRect(first, ItemBoundsPortion.Entire);
        if (top.Height <= 0 || location.Y < top.Top)
        {
            return -1;
        }
        var index = first + (location.Y - top.Top) / top.Height;
        return index < _visibleItems.Length ? index : -1;
    }

    /// <summary>
    /// Builds the five cells in column order: local capture time, name, "width × height", format
    /// and source kind.
    /// </summary>
    private static ListViewItem CreateRow(CaptureHistoryItem item) => new(item.CapturedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture))
    {
        SubItems =
        {
            item.DisplayName,
            $"{item.Width} × {item.Height}",
            item.Format.ToString(),
            item.SourceKind
        }
    };

    /// <summary>
    /// Every failure is written to the work journal under "capture-history". The warning dialog is
    /// shown only while the form still exists.
    /// </summary>
    private void ShowWorkFailure(string title, Exception exception)
    {
        UiWorkJournal.Report("capture-history", exception);
        if (!IsDisposed)
        {
            AppDialog.Show(this, _theme, title, exception.Message, kind: AppDialogKind.Warning);
        }
    }

    /// <summary>
    /// Single-item actions need exactly one selected row. Copy works with any selection, using the
    /// file list for several. Export, Save as, Delete, Clear all and the three settings controls
    /// are also disabled while _saveInFlight is set.
    /// </summary>
    private void UpdateActionStates()
    {
        var single = _list.SelectedIndices.Count == 1;
        var any = _list.SelectedIndices.Count > 0;
        _copyTextAction.Enabled = single;
        _exportAction.Enabled = any && !_saveInFlight;
        _editAction.Enabled = single;
        _copyAction.Enabled = any;
        _pinAction.Enabled = single;
        _saveAsAction.Enabled = single && !_saveInFlight;
        _openAction.Enabled = single;
        _showInFolderAction.Enabled = single;
        _deleteAction.Enabled = any && !_saveInFlight;
        _clearAllAction.Enabled = _items.Count > 0 && !_saveInFlight;
        _enabled.Enabled = !_saveInFlight;
        _retentionDays.Enabled = !_saveInFlight;
        _maximumItems.Enabled = !_saveInFlight;
    }

    /// <summary>
    /// Keeps the four fixed columns at their DPI-scaled widths and gives the Name column the
    /// remainder after a vertical scrollbar and a 6 px margin, but never less than 190 scaled
    /// pixels. At 96 DPI with a 940 px client width and a 17 px scrollbar, Name gets 940 − 23 − 480
    /// = 437.
    /// </summary>
    private void ResizeListColumns()
    {
        if (_list.Columns.Count != 5 || _list.ClientSize.Width <= 0)
        {
            return;
        }
        var scale = DeviceDpi / 96f;
        var captured = (int)Math.Round(150 * scale);
        var dimensions = (int)Math.Round(110 * scale);
        var format = (int)Math.Round(80 * scale);
        var source = (int)Math.Round(140 * scale);
        var minimumName = (int)Math.Round(190 * scale);
        var width = SystemInformation.VerticalScrollBarWidth + (int)Math.Round(6 * scale);
        var name = Math.Max(minimumName, _list.ClientSize.Width - width - captured - dimensions - format - source);
        _list.Columns[0].Width = captured;
        _list.Columns[1].Width = name;
        _list.Columns[2].Width = dimensions;
        _list.Columns[3].Width = format;
        _list.Columns[4].Width = source;
    }

    private static void SendMessage(nint handle, int message, int wParam, int lParam)
    {
        SendMessage(handle, message, wParam, lParam);
    }

    /// <summary>
    /// The open transition is prepared as soon as the window handle exists. OnShown then starts the
    /// spring-in, moving the form 4 px.
    /// </summary>
    protected override void OnHandleCreated(EventArgs eventArgs)
    {
        base.OnHandleCreated(eventArgs);
        MotionTransitions.PrepareOpen(this);
    }

    protected override void OnShown(EventArgs eventArgs)
    {
        base.OnShown(eventArgs);
        MotionTransitions.SpringIn(this, new PointF(0, 4));
    }

    /// <summary>
    /// The form is placed before it is first shown, and registered with HostGlass.
    /// </summary>
    protected override void OnLoad(EventArgs eventArgs)
    {
        base.OnLoad(eventArgs);
        PositionOnActiveMonitor();
        HostGlass.Register(this);
    }

    /// <summary>
    /// Centres the form on the monitor under the mouse cursor. The Math.Max in each clamp's upper
    /// bound keeps it no smaller than the lower bound when the form is larger than the working
    /// area, since Math.Clamp throws if min exceeds max. In that case the form is pinned to the
    /// area's top-left corner.
    /// </summary>
    private void PositionOnActiveMonitor()
    {
        var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        var left = workingArea.Left + Math.Max(0, (workingArea.Width - Width) / 2);
        var top = workingArea.Top + Math.Max(0, (workingArea.Height - Height) / 2);
        Location = new Point(
            Math.Clamp(left, workingArea.Left, Math.Max(workingArea.Left, workingArea.Right - Width)),
            Math.Clamp(top, workingArea.Top, Math.Max(workingArea.Top, workingArea.Bottom - Height)));
    }

    /// <summary>
    /// Returns the single selected item, or null when none or several rows are selected or the
    /// index is stale.
    /// </summary>
    private CaptureHistoryItem? SelectedItem()
    {
        if (_list.SelectedIndices.Count != 1)
        {
            return null;
        }
        var index = _list.SelectedIndices[0];
        return index >= 0 && index < _visibleItems.Length ? _visibleItems[index] : null;
    }

    /// <summary>
    /// Decodes the capture on the thread pool and opens it in the annotation editor with the
    /// current settings. The editor is not opened if the form closed during the load.
    /// </summary>
    private async void EditSelected()
    {
        var item = SelectedItem();
        if (item is null)
        {
            return;
        }
        var fullPath = _store.ResolvePath(item);
        try
        {
            var document = await Task.Run(() => ImportedImageLoader.Load(fullPath), _lifetime.Token);
            if (!IsDisposed)
            {
                AnnotationEditorHost.Show(document, _settings);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ShowWorkFailure("History item unavailable", exception);
        }
    }

    /// <summary>
    /// Maps selected row indices to items and skips any index outside _visibleItems. The result is
    /// empty when nothing is selected.
    /// </summary>
    private CaptureHistoryItem[] SelectedItems()
    {
        var result = new List<CaptureHistoryItem>(_list.SelectedIndices.Count);
        foreach (int index in _list.SelectedIndices)
        {
            if (index >= 0 && index < _visibleItems.Length)
            {
                result.Add(_visibleItems[index]);
            }
        }
        return [.. result];
    }

    /// <summary>
    /// Adds every visible row to the selection inside BeginUpdate and EndUpdate, so the list
    /// repaints once rather than once per row.
    /// </summary>
    private void SelectAllVisible()
    {
        if (_visibleItems.Length == 0)
        {
            return;
        }
        _list.BeginUpdate();
        try
        {
            for (var index = 0; index < _visibleItems.Length; index++)
            {
                _list.SelectedIndices.Add(index);
            }
        }
        finally
        {
            _list.EndUpdate();
        }
    }

    /// <summary>
    /// Disables the button and shows "Reading text…" while the image is loaded and handed to
    /// CaptureTextCopy. The second tuple element of its result becomes the summary text.
    /// UpdateActionStates in finally enables the button again whether or not the copy succeeded.
    /// </summary>
    private async void CopySelectedText()
    {
        var item = SelectedItem();
        if (item is null) return;
        var fullPath = _store.ResolvePath(item);
        _copyTextAction.Enabled = false;
        _summary.Text = "Reading text…";
        try
        {
            var frame = await Task.Run(() => ImportedImageLoader.Load(fullPath).Original, _lifetime.Token);
            var copied = await CaptureTextCopy.CopyAsync(frame, _lifetime.Token);
            if (!IsDisposed) _summary.Text = copied.Item2;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ShowWorkFailure("Copy text unavailable", exception);
        }
        finally
        {
            if (!IsDisposed) UpdateActionStates();
        }
    }

    /// <summary>
    /// Copies the selected originals unchanged into a chosen folder. Every destination is validated
    /// before anything is copied, so one item with an unexpected extension aborts the whole export.
    /// Files that no longer exist are skipped, so the summary can read "Exported 3 of 5". Name
    /// clashes get numbered names from UniqueDestination.
    /// </summary>
    private async void ExportSelected()
    {
        var items = SelectedItems();
        if (items.Length == 0 || _saveInFlight) return;
        try
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = $"Export {items.Length} original capture(s) to a folder",
                InitialDirectory = _outputDirectory,
                UseDescriptionForTitle = true
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            var folder = dialog.SelectedPath;
            var sources = items.Select(item => (Path: _store.ResolvePath(item), Item: item)).ToArray();
            foreach (var source in sources) ValidateHistoryCopyDestination(source.Item, source.Path, Path.Combine(folder, Path.GetFileName(source.Path)));
            _saveInFlight = true; _saveBusy.Visible = true; UpdateActionStates();
            _summary.Text = $"Exporting {sources.Length}…";
            // The copy loop checks the lifetime token before each file, so closing the form stops
            // the export between files.
            var copied = await Task.Run(async () =>
            {
                var count = 0;
                foreach (var source in sources)
                {
                    _lifetime.Token.ThrowIfCancellationRequested();
                    if (!File.Exists(source.Path)) continue;
                    await AtomicFileWriter.CopyAsync(source.Path, UniqueDestination(folder, Path.GetFileName(source.Path)), _lifetime.Token);
                    count++;
                }
                return count;
            });
            if (!IsDisposed) _summary.Text = $"Exported {copied} of {sources.Length}";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (!IsDisposed) AppDialog.Show(this, _theme, "Export unavailable", exception.Message, kind: AppDialogKind.Warning);
        }
        finally
        {
            _saveInFlight = false;
            if (!IsDisposed) { _saveBusy.Visible = false; UpdateActionStates(); }
        }
    }

    /// <summary>
    /// Returns the folder path for the file name, or the first free numbered variant. With
    /// "shot.png" and "shot (2).png" already present it returns "shot (3).png".
    /// </summary>
    private static string UniqueDestination(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var suffix = 2; File.Exists(path); suffix++)
        {
            path = Path.Combine(folder, $"{stem} ({suffix}){extension}");
        }
        return path;
    }

    /// <summary>
    /// With several rows selected the files themselves are copied as a file-drop list. With one row
    /// the image is decoded on the thread pool and published with a PNG copy through
    /// ClipboardPublisher. If publishing is refused, its message is shown.
    /// </summary>
    private async void CopySelected()
    {
        if (_list.SelectedIndices.Count > 1)
        {
            CopySelectedFiles();
            return;
        }
        var item = SelectedItem();
        if (item is null)
        {
            return;
        }
        var fullPath = _store.ResolvePath(item);
        try
        {
            var (frame, png) = await Task.Run(() => PrepareHistoryClipboard(fullPath, item), _lifetime.Token);
            if (IsDisposed)
            {
                return;
            }
            var result = await ClipboardPublisher.PublishAsync(frame, png, _lifetime.Token);
            if (IsDisposed)
            {
                return;
            }
            if (result.Published)
            {
                _copyAction.PlaySuccess();
            }
            else
            {
                AppDialog.Show(this, _theme, "Copy unavailable", result.Message, kind: AppDialogKind.Warning);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ShowWorkFailure("Copy unavailable", exception);
        }
    }

    /// <summary>
    /// Decodes a history file into 32-bit ARGB pixels and wraps them as an original-only rendered
    /// frame plus its PNG encoding for the clipboard. Format32bppArgb keeps bytes in blue, green,
    /// red, alpha order in memory, which is why the frame is labelled B8G8R8A8. The checked
    /// multiply throws OverflowException instead of allocating a wrapped-around size for a very
    /// large image.
    /// </summary>
    internal static (RenderedFrame Frame, byte[] Png) PrepareHistoryClipboard(string path, CaptureHistoryItem item)
    {
        using var loaded = Image.FromFile(path);
        using var bitmap = new Bitmap(loaded);
        var pixels = new byte[checked(bitmap.Width * bitmap.Height * 4)];
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Rows are copied one at a time because the locked stride may be wider than width × 4.
            // The copy packs rows tightly into the buffer, with row y starting at y × width × 4.
            var row = bitmap.Width * 4;
            for (var y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(nint.Add(data.Scan0, y * data.Stride), pixels, y * row, row);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        var bounds = new DesktopPhysicalRect(0, 0, bitmap.Width, bitmap.Height);
        // The file's horizontal resolution divided by 96 becomes the display scale, so a 144 dpi
        // image is recorded at 1.5.
        var display = new DisplayDescriptor(nint.Zero, item.DisplayName, bounds, bitmap.HorizontalResolution, bitmap.VerticalResolution, bitmap.HorizontalResolution / 96.0, true);
        var source = new AcquiredFrame(pixels, bitmap.Width, bitmap.Height, display, "B8G8R8A8_UNORM", "sRGB", "straight", false, 0, item.CaptureScaleLabel,
            CaptureSourceKind.Display, null, bounds, null, "history-original", null, null);
        var frame = new RenderedFrame(pixels, bitmap.Width, bitmap.Height, EnhancedRenderGraph.CreateOriginalOnly(source), ExportRecipe.Default, "sRGB", "history-original");
        return (frame, PngEncoder.Encode(frame));
    }

    /// <summary>
    /// Opens the selected capture's file as a pinned window through PinnedCaptureHost, with the
    /// call made on the thread pool.
    /// </summary>
    private async void PinSelected()
    {
        var item = SelectedItem();
        if (item is null)
        {
            return;
        }
        try
        {
            await Task.Run(() => PinnedCaptureHost.ShowFile(_store.ResolvePath(item)), _lifetime.Token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ShowWorkFailure("Pin unavailable", exception);
        }
    }

    /// <summary>
    /// Copies the selected original to a chosen path in its own format. The dialog's default
    /// extension and filter come from the item's format, and the destination is validated before
    /// _saveInFlight is set. Any failure, including a rejected destination, is shown as "Save
    /// unavailable". The finally block restores the button text and action states.
    /// </summary>
    private async void SaveSelected()
    {
        var item = SelectedItem();
        if (item is null || _saveInFlight)
        {
            return;
        }
        try
        {
            var source = _store.ResolvePath(item);
            using var dialog = new SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = ExportEncoder.GetExtension(item.Format).TrimStart('.'),
                Filter = ExportEncoder.GetDialogFilter(item.Format),
                FileName = item.DisplayName,
                InitialDirectory = _outputDirectory,
                OverwritePrompt = true,
                RestoreDirectory = true,
                Title = "Save history capture as — original format"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            ValidateHistoryCopyDestination(item, source, dialog.FileName);
            _saveInFlight = true;
            _saveAsAction.Text = "Saving…";
            _saveBusy.Visible = true;
            UpdateActionStates();
            await Task.Run(() => AtomicFileWriter.CopyAsync(source, dialog.FileName));
            if (!IsDisposed)
            {
                _summary.Text = "Saved " + Path.GetFileName(dialog.FileName);
            }
        }
        catch (Exception exception)
        {
            if (!IsDisposed)
            {
                AppDialog.Show(this, _theme, "Save unavailable", exception.Message, kind: AppDialogKind.Warning);
            }
        }
        finally
        {
            _saveInFlight = false;
            if (!IsDisposed)
            {
                _saveAsAction.Text = "Save as…";
                _saveBusy.Visible = false;
                UpdateActionStates();
            }
        }
    }

    /// <summary>
    /// Accepts a destination only when its extension is the format's own, or ".jpeg" for JPEG, and
    /// when it lies outside the folder holding the retained file. The separator appended to the
    /// history folder stops a sibling such as "C:\History2" from matching "C:\History" as a prefix.
    /// Both checks throw InvalidDataException, whose message the callers show.
    /// </summary>
    private static void ValidateHistoryCopyDestination(CaptureHistoryItem item, string source, string destination)
    {
        var destinationExtension = Path.GetExtension(destination);
        var expectedExtension = ExportEncoder.GetExtension(item.Format);
        if (!destinationExtension.Equals(expectedExtension, StringComparison.OrdinalIgnoreCase)
            && !(item.Format == ExportImageFormat.Jpeg && destinationExtension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException($"Save this capture as {expectedExtension} to preserve its original format. Use Edit to export another format.");
        }
        var historyDirectory = Path.GetFullPath(Path.GetDirectoryName(source)!).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (Path.GetFullPath(destination).StartsWith(historyDirectory, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Choose a folder outside capture history so retained captures stay unchanged.");
        }
    }

    /// <summary>
    /// Opens the capture with the shell's default handler for its file type.
    /// </summary>
    private async void OpenSelected()
    {
        var item = SelectedItem();
        if (item is null)
        {
            return;
        }
        var path = _store.ResolvePath(item);
        await OpenPathAsync(path, new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Starts Explorer with the file selected, quoting the path so spaces do not split the
    /// argument.
    /// </summary>
    private async void ShowSelectedInFolder()
    {
        var item = SelectedItem();
        if (item is null)
        {
            return;
        }
        var path = _store.ResolvePath(item);
        await OpenPathAsync(
            path,
            new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Checks for the file and starts the process on the thread pool. The returned Process object
    /// is disposed straight away, which does not end the launched program. When the file is gone
    /// the list is reloaded, so a stale entry that can't be opened is refreshed rather than
    /// reported.
    /// </summary>
    private async Task OpenPathAsync(string path, System.Diagnostics.ProcessStartInfo startInfo)
    {
        try
        {
            var opened = await Task.Run(() =>
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                using var unused = System.Diagnostics.Process.Start(startInfo);
                return true;
            }, _lifetime.Token);
            if (!IsDisposed && !opened)
            {
                Reload();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ShowWorkFailure("Open unavailable", exception);
        }
    }

    /// <summary>
    /// Copies the paths of selected captures that still exist as a file-drop list. When none of
    /// them exist it does nothing.
    /// </summary>
    private void CopySelectedFiles()
    {
        var files = SelectedItems().Select(item => _store.ResolvePath(item)).Where(File.Exists).ToArray();
        if (files.Length == 0)
        {
            return;
        }
        try
        {
            var list = new System.Collections.Specialized.StringCollection();
            list.AddRange(files);
            Clipboard.SetFileDropList(list);
            _summary.Text = $"Copied {files.Length} files";
            _copyAction.PlaySuccess();
        }
        catch (Exception exception)
        {
            ShowWorkFailure("Copy unavailable", exception);
        }
    }

    /// <summary>
    /// Deleting one capture happens without a prompt. Deleting several asks for confirmation first.
    /// Deletes run one by one inside a single queued store step.
    /// </summary>
    private async void DeleteSelected()
    {
        if (_saveInFlight)
        {
            return;
        }
        var items = SelectedItems();
        if (items.Length == 0)
        {
            return;
        }
        if (items.Length > 1 && AppDialog.Show(
            this,
            _theme,
            "Delete captures",
            $"Delete {items.Length} selected captures from history?",
            MessageBoxButtons.YesNo,
            AppDialogKind.Warning) != DialogResult.Yes)
        {
            return;
        }
        await ChangeHistoryAsync(() =>
        {
            foreach (var item in items)
            {
                _store.Delete(item.Id);
            }
            return true;
        });
    }

    /// <summary>
    /// Does nothing when the list is empty or a save is running. Otherwise it asks for confirmation
    /// before clearing the store.
    /// </summary>
    private async void ClearAll()
    {
        if (_items.Count == 0 || _saveInFlight)
        {
            return;
        }
        if (AppDialog.Show(
            this,
            _theme,
            "Clear capture history",
            "Delete all retained capture history?",
            MessageBoxButtons.YesNo,
            AppDialogKind.Warning) != DialogResult.Yes)
        {
            return;
        }
        await ChangeHistoryAsync(() =>
        {
            _store.Clear();
            return true;
        });
    }

    /// <summary>
    /// Runs a history change on the store queue with _saveInFlight set, so the mutating actions
    /// stay disabled, and then reloads the list. A change cancelled by disposal is ignored. Other
    /// failures are reported. The flag is cleared in finally whatever the outcome.
    /// </summary>
    private async Task ChangeHistoryAsync(Func<bool> mutation)
    {
        _saveInFlight = true;
        UpdateActionStates();
        try
        {
            await QueueStoreWork(mutation);
            if (!IsDisposed)
            {
                Reload();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ShowWorkFailure("History unavailable", exception);
        }
        finally
        {
            _saveInFlight = false;
            if (!IsDisposed)
            {
                UpdateActionStates();
            }
        }
    }

    /// <summary>
    /// Paints each column header in the panel colour with a bottom divider and muted label text
    /// inset 10 px.
    /// </summary>
    private void DrawColumnHeader(object? sender, System.Windows.Forms.DrawListViewColumnHeaderEventArgs eventArgs)
    {
        using var background = new SolidBrush(_theme.PanelTop);
        eventArgs.Graphics.FillRectangle(background, eventArgs.Bounds);
        using var divider = new Pen(_theme.Divider);
        eventArgs.Graphics.DrawLine(divider, eventArgs.Bounds.Left, eventArgs.Bounds.Bottom - 1, eventArgs.Bounds.Right, eventArgs.Bounds.Bottom - 1);
        var textBounds = Rectangle.Inflate(eventArgs.Bounds, -10, 0);
        AppTypography.DrawLabel(eventArgs.Graphics, eventArgs.Header?.Text ?? string.Empty, _columnHeaderFont, textBounds, _theme.MutedText);
    }

    /// <summary>
    /// Paints one cell. The card background is blended toward the hover colour by the hover level,
    /// then toward the active colour by the selection level. Rows in a multi-selection, which the
    /// single-row selection tracker doesn't follow, get the active colour outright. In the Name
    /// column a thumbnail is drawn first and the text starts 10 px to its right. Text colour fades
    /// in with the reveal animation.
    /// </summary>
    private void DrawSubItem(object? sender, System.Windows.Forms.DrawListViewSubItemEventArgs eventArgs)
    {
        var row = eventArgs.ItemIndex;
        var background = _theme.Card;
        var hover = _hover.Level(row);
        if (hover > 0)
        {
            background = UiMotion.Blend(background, _theme.ButtonHover, hover);
        }
        var selection = _selection.Level(row);
        if (selection > 0)
        {
            background = UiMotion.Blend(background, _theme.ButtonActive, selection);
        }
        else if (_list.SelectedIndices.Count > 1 && _list.SelectedIndices.Contains(row))
        {
            background = _theme.ButtonActive;
        }
        using (var backgroundBrush = new SolidBrush(background))
        {
            eventArgs.Graphics.FillRectangle(backgroundBrush, eventArgs.Bounds);
        }
        var textBounds = Rectangle.Inflate(eventArgs.Bounds, -10, 0);
        if (eventArgs.ColumnIndex == 1 && row >= 0 && row < _visibleItems.Length)
        {
            var thumbnail = DrawThumbnail(eventArgs.Graphics, eventArgs.Bounds, _visibleItems[row]);
            textBounds = new Rectangle(thumbnail.Right + 10, textBounds.Top, Math.Max(0, textBounds.Right - thumbnail.Right - 10), textBounds.Height);
        }
        AppTypography.DrawLabel(
            eventArgs.Graphics,
            eventArgs.SubItem?.Text ?? string.Empty,
            Font,
            textBounds,
            _reveal >= 1 ? _theme.Text : UiMotion.Blend(_theme.Card, _theme.Text, _reveal));
        eventArgs.Graphics.DrawLine(_dividerPen, eventArgs.Bounds.Left, eventArgs.Bounds.Bottom - 1, eventArgs.Bounds.Right, eventArgs.Bounds.Bottom - 1);
    }

    /// <summary>
    /// The thumbnail box is row height minus 8, with a minimum of 8, and 8:5 wide. A 44 px row
    /// gives 36 high and 36 × 8 / 5 = 57 wide.
    /// </summary>
    private Size ThumbnailBox()
    {
        var size = Math.Max(8, _rowHeight - 8);
        return new Size(size * 8 / 5, size);
    }

    /// <summary>
    /// Draws a cached thumbnail centred in the box at the cell's left edge, or asks for one when
    /// none is cached. Drawing refreshes the entry's LastUsed so the cache keeps recently painted
    /// rows. The placeholder stays underneath until the combined fade reaches 1. Below 0.995 the
    /// image is drawn through a colour matrix whose alpha term is the fade. Below 0.01 it is
    /// skipped.
    /// </summary>
    private Rectangle DrawThumbnail(Graphics graphics, Rectangle cell, CaptureHistoryItem item)
    {
        var box = ThumbnailBox();
        var bounds = new Rectangle(cell.Left + 10, cell.Top + (cell.Height - box.Height) / 2, box.Width, box.Height);
        if (!_thumbs.TryGetValue(item.Id, out var entry))
        {
            RequestThumbnail(item);
        }
        else
        {
            entry.LastUsed = ++_demandClock;
        }
        var fade = (entry?.FadeAlpha() ?? 0) * _reveal;
        if (fade < 1)
        {
            using var placeholder = new SolidBrush(UiMotion.Blend(_theme.Card, _theme.Input, _reveal));
            graphics.FillRectangle(placeholder, bounds);
        }
        var thumbnail = entry?.Bitmap;
        if (thumbnail is not null && fade > 0.01f)
        {
            var target = new Rectangle(
                bounds.Left + (bounds.Width - thumbnail.Width) / 2,
                bounds.Top + (bounds.Height - thumbnail.Height) / 2,
                thumbnail.Width,
                thumbnail.Height);
            if (fade >= 0.995f)
            {
                graphics.DrawImage(thumbnail, target);
            }
            else
            {
                using var attributes = new System.Drawing.Imaging.ImageAttributes();
                attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = fade });
                graphics.DrawImage(thumbnail, target, 0, 0, thumbnail.Width, thumbnail.Height, GraphicsUnit.Pixel, attributes);
            }
        }
        return bounds;
    }

    /// <summary>
    /// Each paint request refreshes the item's stamp so recently seen rows win. Only one pump is
    /// posted to the UI thread at a time, and none before the handle exists, since BeginInvoke
    /// needs a handle.
    /// </summary>
    private void RequestThumbnail(CaptureHistoryItem item)
    {
        _thumbQueue[item.Id] = (item, ++_demandClock);
        if (!_thumbPumpPending && IsHandleCreated)
        {
            _thumbPumpPending = true;
            BeginInvoke(PumpThumbnails);
        }
    }

    /// <summary>
    /// Runs on the UI thread, so the queue, cache and in-flight count are only touched there. It
    /// starts decodes for the newest requests until two are running. Items already cached are
    /// dropped from the queue without a decode.
    /// </summary>
    private void PumpThumbnails()
    {
        _thumbPumpPending = false;
        if (IsDisposed)
        {
            return;
        }
        // A flick can outrun the decoders; keep only the most recently seen rows queued.
        if (_thumbQueue.Count > MaxQueuedThumbs)
        {
            // Removes the oldest stamps until 40 remain, for example 55 queued drops the 15 least
            // recently requested.
            foreach (var stamp in _thumbQueue.OrderBy(pair => pair.Value.Stamp)
                .Take(_thumbQueue.Count - MaxQueuedThumbs).Select(pair => pair.Key).ToArray())
            {
                _thumbQueue.Remove(stamp);
            }
        }
        while (_thumbsInFlight < MaxThumbsInFlight && _thumbQueue.Count > 0)
        {
            var newest = _thumbQueue.MaxBy(pair => pair.Value.Stamp);
            _thumbQueue.Remove(newest.Key);
            if (_thumbs.ContainsKey(newest.Key))
            {
                continue;
            }
            _thumbsInFlight++;
            _ = LoadThumbnailAsync(newest.Value.Item);
        }
    }

    /// <summary>
    /// Decodes on the thread pool and then, back on the UI thread, stores the result even when it
    /// is null, trims the cache and restarts the 120 ms repaint animation so the fade-in is drawn.
    /// The in-flight count is lowered before the disposal check, and the pump runs again to start
    /// the next queued decode.
    /// </summary>
    private async Task LoadThumbnailAsync(CaptureHistoryItem item)
    {
        var path = _store.ResolvePath(item);
        var box = ThumbnailBox();
        Bitmap? bitmap = null;
        try
        {
            bitmap = await Task.Run(() => DecodeThumbnail(path, box), _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("capture-history-thumbnail", exception);
        }
        _thumbsInFlight--;
        if (IsDisposed)
        {
            bitmap?.Dispose();
            return;
        }
        _thumbs[item.Id] = new ThumbEntry(bitmap, Stopwatch.GetTimestamp()) { LastUsed = ++_demandClock };
        TrimThumbnailCache();
        _thumbFade?.Cancel();
        _thumbFade = UiAnimation.Run(_list, 120, MotionEasing.Linear, _ => UiMotion.Invalidate(_list));
        PumpThumbnails();
    }

    /// <summary>
    /// Once the cache exceeds 400 entries, the least recently drawn are disposed and removed down
    /// to 360. For example, 401 entries lose 41, which leaves 40 slots of headroom so trimming does
    /// not run after every new thumbnail.
    /// </summary>
    private void TrimThumbnailCache()
    {
        if (_thumbs.Count <= MaxCachedThumbs)
        {
            return;
        }
        foreach (var id in _thumbs
            .OrderBy(pair => pair.Value.LastUsed)
            .Take(_thumbs.Count - MaxCachedThumbs + MaxQueuedThumbs)
            .Select(pair => pair.Key).ToArray())
        {
            _thumbs[id].Bitmap?.Dispose();
            _thumbs.Remove(id);
        }
    }

    /// <summary>
    /// Reads the app-owned reduced copy when present, otherwise decodes the full
    /// image and refills the reduced copy on disk.
    /// </summary>
    internal static Bitmap? DecodeThumbnail(string path, Size box)
    {
        // A cached copy is used when it is smaller than the bound by more than a pixel in each
        // dimension, so Fit did not reduce it when writing it. It is also used when the row box
        // needs no enlargement from it. A 256 × 144 copy serves a 57 × 36 box. Read failures of
        // the listed kinds fall through to decoding the original.
        var cachePath = CaptureHistoryStore.ThumbnailPath(path);
        try
        {
            if (File.Exists(cachePath))
            {
                using var stream = OpenShared(cachePath);
                using var cached = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
                // Reading: with allowEnlarge false, a source smaller than 256 × 160 is stored at
                // full size, while a larger one touches a bound after scaling. 1920 × 1080 becomes
                // 256 × 144.
                var alreadyWithinCacheBound = cached.Width < ThumbnailCacheBound.Width - 1
                    && cached.Height < ThumbnailCacheBound.Height - 1;
                if (cached.Width > 0 && cached.Height > 0
                    && (alreadyWithinCacheBound || FitScale(cached.Size, box) <= 1))
                {
                    return Fit(cached, box);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or OutOfMemoryException
                                              or ExternalException or UnauthorizedAccessException)
        {
        }
        try
        {
            using var stream = OpenShared(path);
            using var source = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
            if (source.Width <= 0 || source.Height <= 0)
            {
                return null;
            }
            // The original is decoded once here and the reduced copy is rewritten so later loads
            // can use the cache path. Saving it may fail without affecting the returned thumbnail.
            using (var cacheable = Fit(source, ThumbnailCacheBound, allowEnlarge: false))
            {
                SaveThumbnailCache(cacheable, cachePath);
            }
            return Fit(source, box);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or OutOfMemoryException
                                              or ExternalException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stores a reduced copy of a captured frame beside its retained image.
    /// </summary>
    internal static void WriteThumbnailCache(AcquiredFrame frame, string storedImagePath)
    {
        // Writes the reduced copy straight from the frame's BGRA pixels, with a row stride of
        // width × 4. Errors of the listed kinds are ignored, since the decode path can rebuild the
        // copy later.
        try
        {
            using var thumbnail = QuickAccessCardForm.CreateThumbnail(frame.BgraPixels,
                frame.Width, frame.Height, frame.Width * 4, ThumbnailCacheBound.Width, ThumbnailCacheBound.Height);
            SaveThumbnailCache(thumbnail, CaptureHistoryStore.ThumbnailPath(storedImagePath));
        }
        catch (Exception exception)
        when (exception is ArgumentException or OutOfMemoryException or ExternalException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Opens for sequential reading while allowing others to read, write or delete the file, so a
    /// thumbnail read does not block the store from replacing or removing it.
    /// </summary>
    private static FileStream OpenShared(string path) => new(
        path,
        FileMode.Open,
        FileAccess.Read,
        FileShare.ReadWrite | FileShare.Delete,
        4096,
        FileOptions.SequentialScan);

    /// <summary>
    /// The largest uniform scale that fits the source inside the box. For 1920 × 1080 into 57 × 36
    /// it is min(0.0297, 0.0333) = 0.0297.
    /// </summary>
    private static double FitScale(Size source, Size box)
        => Math.Min((double)box.Width / source.Width, (double)box.Height / source.Height);

    /// <summary>
    /// Draws the image at the fitted scale into a new premultiplied 32-bit bitmap, which the caller
    /// must dispose. Each side is at least 1 px. With allowEnlarge false the scale is capped at 1,
    /// so small images keep their size. SourceCopy writes the pixels without blending them over the
    /// new bitmap's transparent background.
    /// </summary>
    private static Bitmap Fit(Image source, Size box, bool allowEnlarge = true)
    {
        var scale = FitScale(source.Size, box);
        if (!allowEnlarge)
        {
            scale = Math.Min(1, scale);
        }
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
        var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        graphics.DrawImage(source, new Rectangle(0, 0, width, height));
        return bitmap;
    }

    /// <summary>
    /// Saves to a uniquely named ".partial" file and moves it over the cache path, so a reader
    /// never opens a half-written PNG. The finally block deletes a leftover temporary file when the
    /// save or move failed. Errors of the listed kinds are ignored.
    /// </summary>
    private static void SaveThumbnailCache(Bitmap thumbnail, string cachePath)
    {
        var temporaryPath = $"{cachePath}.{Guid.NewGuid():N}.partial";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            thumbnail.Save(temporaryPath, System.Drawing.Imaging.ImageFormat.Png);
            File.Move(temporaryPath, cachePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or ExternalException or UnauthorizedAccessException)
        {
        }
        finally
        {
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// A cached thumbnail with the stopwatch timestamp at which it became ready and its last
    /// logical use time.
    /// </summary>
    private sealed class ThumbEntry(Bitmap bitmap, long readyAt)
    {
        public Bitmap Bitmap { get; } = bitmap;
        public long LastUsed { get; set; }
        /// <summary>
        /// Fade progress since the thumbnail was ready. Halfway through a 120 ms duration it gives
        /// 0.5. When UiMotion.Duration yields zero or less the thumbnail is fully shown at once.
        /// </summary>
        public float FadeAlpha()
        {
            var duration = UiMotion.Duration(120);
            return duration > 0
                ? (float)Math.Clamp(Stopwatch.GetElapsedTime(readyAt).TotalMilliseconds / duration, 0, 1)
                : 1f;
        }
    }

    /// <summary>
    /// Subclasses the list's header control. After each normal paint it fills the strip to the
    /// right of the last column with the given colour, and it does nothing when the columns reach
    /// the header's right edge.
    /// </summary>
    private sealed class HeaderFillerPainter : NativeWindow
    {
        [DllImport("user32.dll", EntryPoint = "GetClientRect")]
        private static extern bool GetClientRect(nint handle, out NativeRect rectangle);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern nint SendMessage(nint handle, int message, nint wParam, nint lParam);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern nint SendMessage(nint handle, int message, nint wParam, ref NativeRect lParam);
        private readonly Color _fill;
        public HeaderFillerPainter(nint header, Color fill)
        {
            _fill = fill;
            AssignHandle(header);
        }
        protected override void WndProc(ref Message message)
        {
            // The default header paint runs first, and the fill is drawn over what it left beyond
            // the last column.
            base.WndProc(ref message);
            if (message.Msg != NativeMethods.WmPaint)
            {
                return;
            }
            var columns = (int)SendMessage(Handle, NativeMethods.HdmGetitemcount, IntPtr.Zero, IntPtr.Zero);
            if (columns <= 0 || !GetClientRect(Handle, out var client))
            {
                return;
            }
            NativeRect last = default;
            if (SendMessage(Handle, NativeMethods.HdmGetitemrect, columns - 1, ref last) == IntPtr.Zero
                || last.Right >= client.Right)
            {
                return;
            }
            var device = NativeMethods.GetDC(Handle);
            if (device == IntPtr.Zero)
            {
                return;
            }
            try
            {
                using var graphics = Graphics.FromHdc(device);
                using var fill = new SolidBrush(_fill);
                // The fill spans from the last column's right edge to the client's right edge,
                // over the full client height.
                graphics.FillRectangle(fill, last.Right, client.Top, client.Right - last.Right, client.Bottom);
            }
            finally
            {
                // The device context is released in finally so one isn't lost if drawing throws.
                NativeMethods.ReleaseDC(Handle, device);
            }
        }
        private struct NativeRect
        {
            public int Left, Top, Right, Bottom;
        }
    }

    /// <summary>
    /// Releases the form's drawing resources and thumbnails, then cancels the lifetime token so
    /// queued store steps and pending decodes stop. The store is disposed only after the last
    /// queued store task has finished, so a running load or delete never sees a disposed store.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_resourcesDisposed)
        {
            _resourcesDisposed = true;
            _filterRefreshTimer.Stop();
            _filterRefreshTimer.Dispose();
            _columnHeaderFont.Dispose();
            _thumbFade?.Cancel();
            _hover.Dispose();
            _selection.Dispose();
            _dividerPen.Dispose();
            _rowSizer.Dispose();
            foreach (var entry in _thumbs.Values)
            {
                entry.Bitmap?.Dispose();
            }
            _thumbs.Clear();
            _thumbQueue.Clear();
            _lifetime.Cancel();
            lock (_storeSync)
            {
                _storeWork.ContinueWith(_ => _store.Dispose(), CancellationToken.None,
                    TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Reads all three controls on the UI thread and writes them together through SettingsGate,
    /// letting Normalize adjust the values. It then awaits the change callback and reloads, because
    /// the store's Load reads the retention limits from these settings.
    /// </summary>
    private async void PersistHistorySettings()
    {
        var enabled = _enabled.Checked;
        var retentionDays = decimal.ToInt32(_retentionDays.Value);
        var maximumItems = decimal.ToInt32(_maximumItems.Value);
        SettingsGate.Mutate(_settings, settings =>
        {
            settings.HistoryEnabled = enabled;
            settings.HistoryRetentionDays = retentionDays;
            settings.HistoryMaximumItems = maximumItems;
            settings.Normalize();
        });
        try
        {
            await _settingsChanged();
            if (!IsDisposed)
            {
                Reload();
            }
        }
        catch (Exception exception)
        {
            ShowWorkFailure("History settings unavailable", exception);
        }
    }
}
