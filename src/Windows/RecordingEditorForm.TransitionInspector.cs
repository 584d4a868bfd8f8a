/*
 * Builds and keeps in step the Transitions card of the Studio inspector, which edits the
 * transition at the selected cut on the VIDEO lane. BuildTransitionInspectorCard creates every
 * control once and wires each one to a handler that edits, previews, applies or deletes a
 * transition. It then forces a first row layout and a refresh. RefreshStudioTransitionInspector
 * resolves the selected boundary and its transition, and sets captions, enabled states and editor
 * values while _updatingStudioEditors is raised. It ends by calling RebuildStudioTransitionRows,
 * which turns a StudioTransitionRowPlan into control visibility and a fresh InspectorRowLayout,
 * but only when the plan key changes or a rebuild is forced.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// MemberNotNullWhen lets the compiler treat each listed field as non-null after a true result.
    /// The caption fields such as _transitionIntensityCaption are not listed, so code that reads
    /// them still uses the null-forgiving operator.
    /// </summary>
    [MemberNotNullWhen(true, nameof(_transitionTarget), nameof(_transitionCategoryChips),
        nameof(_transitionRecipeGrid), nameof(_transitionDuration), nameof(_transitionPreview),
        nameof(_transitionCustomize), nameof(_transitionDirection), nameof(_transitionEasing),
        nameof(_transitionIntensity), nameof(_transitionFeather), nameof(_transitionColor),
        nameof(_transitionFocalX), nameof(_transitionFocalY), nameof(_transitionRemove),
        nameof(_transitionApplyAll), nameof(_transitionRemoveAll), nameof(_transitionHelp))]
    // The inspector card is built on first Studio visit, so every transition handler that
    // rebuilds its rows must first prove the card and its controls exist.
    private bool StudioTransitionInspectorReady() =>
        _transitionTarget is not null && _transitionCategoryChips is not null
        && _transitionRecipeGrid is not null && _transitionDuration is not null
        && _transitionPreview is not null && _transitionCustomize is not null
        && _transitionDirection is not null && _transitionEasing is not null
        && _transitionIntensity is not null && _transitionFeather is not null
        && _transitionColor is not null && _transitionFocalX is not null
        && _transitionFocalY is not null && _transitionRemove is not null
        && _transitionApplyAll is not null && _transitionRemoveAll is not null
        && _transitionHelp is not null;

    /// <summary>
    /// Creates every control with zero positions and sizes before hooking up events. Rows are
    /// placed by the InspectorRowLayout that RebuildStudioTransitionRows builds at the end, and
    /// RefreshStudioTransitionInspector then fills in values for the current selection.
    /// </summary>
    private Panel BuildTransitionInspectorCard()
    {
        Panel card = CreateInspectorCard("Transitions", 600);
        // Stored before anything else because RebuildStudioTransitionRows returns early while this
        // field is null.
        _transitionCardPanel = card;
        _transitionTarget = new ModernTextLabel { Height = FilterCaptionHeightDip, Text = "Project entrance", ForeColor = _theme.MutedText, BackColor = _theme.Card, Font = CreateRecordingSecondaryFont(), AutoEllipsis = true, AccessibleName = "Transition target" };
        RecordingThemeRoles.SetThemeRole(_transitionTarget, RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(_transitionTarget);
        _transitionCategoryChips = new ModernChipRow { Width = StudioExportCardMinWidthDip, AccessibleName = "Transition style category" };
        RecordingThemeRoles.SetThemeRole(_transitionCategoryChips, RecordingThemeRole.Card);
        // The chips list the categories in the order of RecordingTransitionRecipes.Categories, so
        // a chip index is also an index into that list. The handler below and
        // ShowStudioTransitionCategory both rely on this.
        _transitionCategoryChips.SetItems([.. RecordingTransitionRecipes.Categories.Select(RecordingTransitionRecipes.CategoryName)]);
        _transitionCategoryChips.SelectedIndex = 0;
        _transitionCategoryChips.ApplyTheme(_theme, _theme.Card);
        // Math.Max maps a SelectedIndex of -1 to the first category. Setting the index back from
        // ShowStudioTransitionCategory does not loop, because that method returns early for the
        // category it already shows.
        _transitionCategoryChips.SelectedIndexChanged += (_, _) => ShowStudioTransitionCategory(RecordingTransitionRecipes.Categories[Math.Max(0, _transitionCategoryChips.SelectedIndex)]);
        // _transitionRowLayout is null until the first row build, so size changes raised during
        // construction do nothing.
        _transitionCategoryChips.SizeChanged += (_, _) => _transitionRowLayout?.Apply(card.Width);
        card.Controls.Add(_transitionCategoryChips);
        _transitionRecipeGrid = new RecordingTransitionRecipeGrid(_theme)
        {
            Width = StudioExportCardMinWidthDip,
            IsBusy = () => _playbackActive && !_transitionAuditionActive,
        };
        RecordingThemeRoles.SetThemeRole(_transitionRecipeGrid, RecordingThemeRole.Card);
        // Fills the grid from the stored _transitionCategory so it has items before any chip event
        // fires.
        _transitionRecipeGrid.SetItems(RecordingTransitionRecipes.InCategory(_transitionCategory));
        // One pointer contract, made explicit: click applies the recipe to the selected
        // boundary; press-and-drag carries it to a boundary and releases to apply it there.
        _transitionRecipeGrid.Activated += (_, eventArgs) =>
            ApplyStudioTransitionRecipe(eventArgs.Recipe);
        _transitionRecipeGrid.DragMoved += (_, eventArgs) =>
            UpdateStudioTransitionGalleryDrag(eventArgs);
        _transitionRecipeGrid.DragCompleted += (_, eventArgs) =>
            CompleteStudioTransitionGalleryDrag(eventArgs);
        _transitionRecipeGrid.DragCanceled += (_, _) => CancelStudioTransitionGalleryDrag();
        _transitionRecipeGrid.SizeChanged += (_, _) => _transitionRowLayout?.Apply(card.Width);
        card.Controls.Add(_transitionRecipeGrid);
        // Captions are kept in fields so ApplyStudioTransitionRowVisibility can hide them together
        // with their editors.
        _transitionDurationCaption = AddInspectorCaption(card, "Duration (s)", 0, 0);
        _transitionDuration = CreateNumberBox(_theme, 0, 0, 124);
        ConfigureInspectorNumberBox(_transitionDuration, 0, 0, 124);
        // Duration runs from 0.10 s to 4 s in 0.05 s steps, starting at 0.45 s.
        // RefreshStudioTransitionValueEditors lowers the maximum to what the selected boundary
        // allows.
        _transitionDuration.Minimum = 0.10m;
        _transitionDuration.Maximum = 4m;
        _transitionDuration.DecimalPlaces = 2;
        _transitionDuration.Increment = 0.05m;
        _transitionDuration.Value = 0.45m;
        _transitionDuration.AccessibleName = "Transition duration seconds";
        card.Controls.Add(_transitionDuration);
        _transitionPreview = new ModernActionButton(_theme, false) { Text = "Preview", AccessibleName = "Loop this cut's transition in the preview", Height = 30 };
        card.Controls.Add(_transitionPreview);
        _transitionCustomize = CreateToggle(_theme, "Customize", 0, 0, 220);
        _transitionCustomize.BackColor = _theme.Card;
        _transitionCustomize.AccessibleName = "Show the settings this transition style uses";
        card.Controls.Add(_transitionCustomize);
        _transitionDirectionCaption = AddInspectorCaption(card, "Direction", 0, 0);
        _transitionDirection = CreateStudioTransitionChips(card, TransitionDirectionChips, "Transition direction");
        _transitionEasingCaption = AddInspectorCaption(card, "Easing", 0, 0);
        _transitionEasing = CreateStudioTransitionChips(card, TransitionEasingChips, "Transition easing");
        _transitionIntensityCaption = AddInspectorCaption(card, "Intensity %", 0, 0);
        _transitionIntensity = CreateNumberBox(_theme, 0, 0, 124);
        ConfigureInspectorNumberBox(_transitionIntensity, 0, 0, 124);
        _transitionIntensity.Minimum = 0m;
        _transitionIntensity.Maximum = 100m;
        _transitionIntensity.Increment = 5m;
        _transitionIntensity.Value = 65m;
        _transitionIntensity.AccessibleName = "Transition intensity percent";
        card.Controls.Add(_transitionIntensity);
        _transitionFeatherCaption = AddInspectorCaption(card, "Softness %", 0, 0);
        _transitionFeather = CreateNumberBox(_theme, 0, 0, 124);
        ConfigureInspectorNumberBox(_transitionFeather, 0, 0, 124);
        _transitionFeather.Minimum = 0m;
        _transitionFeather.Maximum = 100m;
        _transitionFeather.Increment = 1m;
        _transitionFeather.Value = 12m;
        _transitionFeather.AccessibleName = "Transition edge softness percent";
        card.Controls.Add(_transitionFeather);
        // The starting label uses 0xFF000000, the same stored color that
        // RefreshStudioTransitionValueEditors checks when it decides to show the light-leak
        // automatic palette.
        _transitionColor = new ModernActionButton(_theme, false) { Text = FormatStudioColorButton("Color", 0xFF000000), AccessibleName = "Choose transition color", Height = 32 };
        card.Controls.Add(_transitionColor);
        _transitionFocalXCaption = AddInspectorCaption(card, "Zoom focus X %", 0, 0);
        _transitionFocalX = CreateStudioTransitionPercentBox(card, "Zoom transition focus horizontal percent");
        _transitionFocalYCaption = AddInspectorCaption(card, "Zoom focus Y %", 0, 0);
        _transitionFocalY = CreateStudioTransitionPercentBox(card, "Zoom transition focus vertical percent");
        _transitionRemove = new ModernActionButton(_theme, false) { Text = "Delete transition", AccessibleName = "Delete the transition at this cut, leaving a hard cut", Height = 32 };
        _transitionApplyAll = new ModernActionButton(_theme, false) { Text = "Apply to all cuts", AccessibleName = "Apply this transition to every cut on the VIDEO lane", Height = 32 };
        _transitionRemoveAll = new ModernActionButton(_theme, false) { Text = "Delete all", AccessibleName = "Delete every transition in the project", Height = 32 };
        card.Controls.Add(_transitionRemove);
        card.Controls.Add(_transitionApplyAll);
        card.Controls.Add(_transitionRemoveAll);
        _transitionHelp = new ModernTextLabel { Height = 36, Text = "Click a style to apply it to this cut, or drag it onto any cut. Click + on a cut in the video track, or right-click it for more.", ForeColor = _theme.MutedText, BackColor = _theme.Card, Font = CreateRecordingSecondaryFont(), AutoEllipsis = false };
        RecordingThemeRoles.SetThemeRole(_transitionHelp, RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(_transitionHelp);
        // Each value editor reports which field changed through its StudioTransitionEditorChange
        // tag. Values set by the refresh code raise these events too, and that happens while
        // _updatingStudioEditors is true.
        _transitionDuration.ValueChanged += (_, _) => UpdateStudioTransitionFromEditors(StudioTransitionEditorChange.Duration);
        _transitionDirection.SelectedIndexChanged += (_, _) => UpdateStudioTransitionFromEditors(StudioTransitionEditorChange.Direction);
        _transitionEasing.SelectedIndexChanged += (_, _) => UpdateStudioTransitionFromEditors(StudioTransitionEditorChange.Easing);
        _transitionIntensity.ValueChanged += (_, _) => UpdateStudioTransitionFromEditors(StudioTransitionEditorChange.Intensity);
        _transitionFeather.ValueChanged += (_, _) => UpdateStudioTransitionFromEditors(StudioTransitionEditorChange.Feather);
        _transitionFocalX.ValueChanged += (_, _) => UpdateStudioTransitionFromEditors(StudioTransitionEditorChange.FocalX);
        _transitionFocalY.ValueChanged += (_, _) => UpdateStudioTransitionFromEditors(StudioTransitionEditorChange.FocalY);
        _transitionColor.Click += (_, _) => ChooseStudioTransitionColor();
        // Customize changes only which rows show, so it refreshes the inspector instead of editing
        // the transition. It is ignored while a refresh is setting its state.
        _transitionCustomize.CheckedChanged += (_, _) => { if (!_updatingStudioEditors) RefreshStudioTransitionInspector(); };
        _transitionPreview.Click += (_, _) => ToggleStudioTransitionBoundaryPreview();
        _transitionRemove.Click += (_, _) => RemoveStudioTransitionAtTarget();
        _transitionApplyAll.Click += (_, _) =>
        {
            // The argument is null when no boundary is selected or when the selected boundary is a
            // hard cut. In that case the refresh labels the button "Dissolve all cuts".
            RecordingTransitionEdit? target = TryResolveStudioTransitionTargetBoundary(out RecordingResolvedTransitionBoundary boundary)
                ? _state.ResolveTransitionAtBoundary(boundary.BoundaryKind, boundary.TargetClipId)
                : null;
            ApplyStudioTransitionToAllCuts(target);
        };
        _transitionRemoveAll.Click += (_, _) => RemoveAllStudioTransitions();
        // The target boundary caption can change its row height, so a changed selection
        // reapplies the row layout.
        _transitionTarget.TextChanged += (_, _) => _transitionRowLayout?.Apply(card.Width);
        // force is needed because _transitionRowsKey may already equal the first plan's key, which
        // would otherwise skip the initial layout. The refresh that follows rebuilds again only if
        // its plan differs.
        RebuildStudioTransitionRows(null, force: true);
        RefreshStudioTransitionInspector();
        return card;
    }

    /// <summary>
    /// Shared setup for the direction and easing chip rows. No selection is set here;
    /// RefreshStudioTransitionValueEditors picks the index from the transition.
    /// </summary>
    private ModernChipRow CreateStudioTransitionChips(Panel card, string[] items, string accessibleName)
    {
        ModernChipRow chips = new()
        {
            Width = StudioExportCardMinWidthDip,
            AccessibleName = accessibleName,
        };
        RecordingThemeRoles.SetThemeRole(chips, RecordingThemeRole.Card);
        chips.SetItems(items);
        chips.ApplyTheme(_theme, _theme.Card);
        chips.SizeChanged += (_, _) => _transitionRowLayout?.Apply(card.Width);
        card.Controls.Add(chips);
        return chips;
    }

    /// <summary>
    /// Focus boxes hold a percentage from 0 to 100 with one decimal place and start at 50, the
    /// middle.
    /// </summary>
    private ModernNumberBox CreateStudioTransitionPercentBox(Panel card, string accessibleName)
    {
        ModernNumberBox box = CreateNumberBox(_theme, 0, 0, 124);
        ConfigureInspectorNumberBox(box, 0, 0, 124);
        box.Minimum = 0m;
        box.Maximum = 100m;
        box.DecimalPlaces = 1;
        box.Increment = 1m;
        box.Value = 50m;
        box.AccessibleName = accessibleName;
        card.Controls.Add(box);
        return box;
    }

    /// <summary>
    /// Returns the five transition number boxes. The entries are non-null only after
    /// BuildTransitionInspectorCard has run.
    /// </summary>
    private IEnumerable<ModernNumberBox> GetTransitionHistoryNumberBoxes() =>
    [
        _transitionDuration!,
        _transitionFeather!,
        _transitionIntensity!,
        _transitionFocalX!,
        _transitionFocalY!
    ];

    /// <summary>
    /// Returns early when the grid is missing, or when the category is already shown and the grid
    /// has items. An empty grid is refilled even for the same category.
    /// </summary>
    private void ShowStudioTransitionCategory(RecordingTransitionCategory category)
    {
        if (_transitionRecipeGrid is null
            || (_transitionCategory == category && _transitionRecipeGrid.Items.Count > 0))
            return;
        _transitionCategory = category;
        _transitionRecipeGrid.SetItems(RecordingTransitionRecipes.InCategory(category));
        if (_transitionCategoryChips is not null)
        {
            // Finds the chip index by position in Categories, which matches the order used to fill
            // the chips. The index is written only when it differs, which avoids raising
            // SelectedIndexChanged again.
            int chipIndex = RecordingTransitionRecipes.Categories.ToList().IndexOf(category);
            if (_transitionCategoryChips.SelectedIndex != chipIndex) _transitionCategoryChips.SelectedIndex = chipIndex;
        }
    }

    /// <summary>
    /// A null kind means the boundary has no transition: either nothing is selected or it is a hard
    /// cut.
    /// </summary>
    private void RebuildStudioTransitionRows(RecordingTransitionKind? kind, bool force = false)
    {
        Panel? card = _transitionCardPanel;
        if (card is null || !StudioTransitionInspectorReady()) return;
        // The plan names every control the current transition needs. Row rebuild is the only
        // path that toggles visibility + bounds, so skip it while nothing that shapes the
        // column changed.
        StudioTransitionRowPlan plan = StudioTransitionRowPlan.For(
            kind,
            _transitionCustomize.Checked,
            _state.Transitions.Count > 0);
        // When the new plan's key equals the one last applied, visibility and layout stay as they
        // are. The key is stored before applying so that the next call compares against this plan.
        if (!force && plan.Key == _transitionRowsKey) return;
        _transitionRowsKey = plan.Key;

        // Visibility is set before the layout is built so the new rows and the controls shown
        // agree.
        ApplyStudioTransitionRowVisibility(plan);

        // The new layout replaces the old one. The SizeChanged and TextChanged handlers read the
        // field, so they reapply whichever layout is current.
        _transitionRowLayout = BuildStudioTransitionRows(card, plan);
        _transitionRowLayout.Apply(card.Width);
    }

    /// <summary>
    /// Maps each plan flag to the controls it shows or hides. The target caption, category chips,
    /// recipe grid, Apply to all button and help note are not touched here. Easing follows the
    /// Customize flag rather than a flag of its own.
    /// </summary>
    private void ApplyStudioTransitionRowVisibility(StudioTransitionRowPlan plan)
    {
        SetRowVisible(plan.HasTransition,
            _transitionDurationCaption!, _transitionDuration!, _transitionPreview!,
            _transitionCustomize!, _transitionRemove!);
        SetRowVisible(plan.Custom, _transitionEasingCaption!, _transitionEasing!);
        SetRowVisible(plan.Direction, _transitionDirectionCaption!, _transitionDirection!);
        SetRowVisible(plan.Intensity, _transitionIntensityCaption!, _transitionIntensity!);
        SetRowVisible(plan.Feather, _transitionFeatherCaption!, _transitionFeather!);
        SetRowVisible(plan.Color, _transitionColor!);
        SetRowVisible(plan.Focal,
            _transitionFocalXCaption!, _transitionFocalX!,
            _transitionFocalYCaption!, _transitionFocalY!);
        SetRowVisible(plan.AnyTransitions, _transitionRemoveAll!);
    }

    /// <summary>
    /// Adds rows top to bottom in display order: target note, category chips and recipe grid, then
    /// the optional editors from the plan, then the action buttons, and finally the help note.
    /// </summary>
    private InspectorRowLayout BuildStudioTransitionRows(Panel card, StudioTransitionRowPlan plan)
    {
        InspectorRowLayout rows = new(card, StudioTimelineBarHeightDip, 14, 20, StudioCaptionResizeHandleSize);
        rows.AddNote(_transitionTarget!, 0, FilterCaptionHeightDip);
        rows.AddRow(null, _transitionCategoryChips!, 0, null, 8, StudioPopoverBeakWidthDip, 28);
        rows.AddRow(null, _transitionRecipeGrid!, 0, null, 6, StudioPopoverBeakWidthDip, 28);

        if (plan.HasTransition)
        {
            rows.AddPairRow(_transitionDurationCaption!, _transitionDuration!, null, _transitionPreview!,
                StudioCaptionResizeHandleSize, StudioPopoverBeakWidthDip);
            rows.AddRow(null, _transitionCustomize!, 0, null, 8, StudioPopoverBeakWidthDip, 28);
        }
        if (plan.Direction)
        {
            rows.AddRow(_transitionDirectionCaption!, _transitionDirection!, 0, null, 6, StudioPopoverBeakWidthDip, 28);
        }
        if (plan.Custom)
        {
            rows.AddRow(_transitionEasingCaption!, _transitionEasing!, 0, null, 6, StudioPopoverBeakWidthDip, 28);
        }
        AddStudioTransitionStrengthRows(rows, plan);
        if (plan.Color)
        {
            rows.AddRow(null, _transitionColor!, 0, null, 8, StudioPopoverBeakWidthDip, 28);
        }
        if (plan.Focal)
        {
            rows.AddPairRow(_transitionFocalXCaption!, _transitionFocalX!,
                _transitionFocalYCaption!, _transitionFocalY!, 6, StudioPopoverBeakWidthDip);
        }
        // The primary pair: remove this cut's transition, or propagate this one style to every cut.
        rows.AddEvenRow(plan.HasTransition
            ? [_transitionRemove!, _transitionApplyAll!]
            : [_transitionApplyAll!], 12, 6, null, StudioPopoverBeakWidthDip);
        if (plan.AnyTransitions)
        {
            rows.AddEvenRow([_transitionRemoveAll!], 6, 6, null, StudioPopoverBeakWidthDip);
        }
        rows.AddNote(_transitionHelp!, StudioCaptionResizeHandleSize, 30);
        return rows;
    }

    /// <summary>
    /// When both intensity and softness show, they share one pair row. When only one shows, it gets
    /// a row of its own.
    /// </summary>
    private void AddStudioTransitionStrengthRows(InspectorRowLayout rows, StudioTransitionRowPlan plan)
    {
        if (plan.Intensity && plan.Feather)
        {
            rows.AddPairRow(_transitionIntensityCaption!, _transitionIntensity!,
                _transitionFeatherCaption!, _transitionFeather!, 6, StudioPopoverBeakWidthDip);
        }
        else if (plan.Intensity)
        {
            rows.AddRow(_transitionIntensityCaption!, _transitionIntensity!,
                124, null, 6, StudioPopoverBeakWidthDip,
                28);
        }
        else if (plan.Feather)
        {
            rows.AddRow(_transitionFeatherCaption!, _transitionFeather!,
                124, null, 6, StudioPopoverBeakWidthDip,
                28);
        }
    }

    private void RefreshStudioTransitionInspector()
    {
        // The inspector card builds on first Studio visit; an early selection arrives before
        // that and is picked up when BuildTransitionInspectorCard refreshes.
        if (!StudioTransitionInspectorReady()) return;
        // transition is null both when no boundary is selected and when the selected boundary is a
        // hard cut.
        bool selected = TryResolveStudioTransitionTargetBoundary(out RecordingResolvedTransitionBoundary boundary);
        RecordingTransitionEdit? transition = selected ? _state.ResolveTransitionAtBoundary(boundary.BoundaryKind, boundary.TargetClipId) : null;
        bool editable = _recordingEditingEnabled;
        // The previous flag is restored in finally rather than cleared, so a caller that had
        // already raised it keeps it raised even if this refresh throws.
        bool previousUpdating = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            // Every ordinal "the " is removed from the formatted target. A boundary with no
            // transition adds "hard cut at" before the target.
            _transitionTarget.Text = !selected
                ? "Select a cut on the VIDEO lane"
                : transition is null
                    ? $"{FormatStudioTransitionBoundaryRelationship(boundary)} • hard cut at {FormatStudioTransitionBoundaryTarget(boundary).Replace("the ", string.Empty, StringComparison.Ordinal)}"
                    : $"{FormatStudioTransitionBoundaryRelationship(boundary)} • {FormatStudioTransitionBoundaryTarget(boundary).Replace("the ", string.Empty, StringComparison.Ordinal)}";
            // matchedRecipe is null when no transition exists or when
            // RecordingTransitionRecipes.Match finds no recipe for it. The grid then shows no
            // selected style.
            RecordingTransitionRecipe? matchedRecipe = transition is null ? null : RecordingTransitionRecipes.Match(transition);
            // Follow only a genuine change of which style is focused, so the category picker
            // opens the matched recipe's category once per focus change.
            string? focusKey = selected ? $"{boundary.BoundaryKind}:{boundary.TargetClipId}:{transition?.Id}" : null;
            if (matchedRecipe is not null
                && focusKey != _transitionLastFocusKey
                && matchedRecipe.Category != _transitionCategory)
                ShowStudioTransitionCategory(matchedRecipe.Category);
            _transitionLastFocusKey = focusKey;
            _transitionRecipeGrid!.SelectedRecipeId = matchedRecipe?.Id;
            _transitionRecipeGrid.Enabled = editable;
            _transitionCategoryChips!.Enabled = editable;
            _transitionPreview!.Enabled = editable && transition is not null;
            _transitionPreview.Text = _transitionAuditionActive ? "Stop" : "Preview";
            _transitionRemove!.Enabled = editable && transition is not null;
            // Apply to all is enabled only when at least one cut exists on the VIDEO lane and
            // editing is allowed.
            _transitionApplyAll!.Enabled = editable && RecordingTransitionBulkEdits.ResolveCuts(_state).Count > 0;
            _transitionApplyAll.Text = transition is null ? "Dissolve all cuts" : "Apply to all cuts";
            _transitionRemoveAll!.Enabled = editable && _state.Transitions.Count > 0;
            foreach (Control control in new Control[] { _transitionDuration!, _transitionCustomize!, _transitionDirection!, _transitionEasing!, _transitionIntensity!, _transitionFeather!, _transitionColor!, _transitionFocalX!, _transitionFocalY! })
                control.Enabled = editable;
            // With no transition the value editors keep their previous values and are not reset.
            if (transition is not null)
            {
                RefreshStudioTransitionValueEditors(transition, boundary);
            }
            // Rebuilt last so the row plan sees the Customize state and transition kind that hold
            // after this refresh.
            RebuildStudioTransitionRows(transition?.Kind);
        }
        finally { _updatingStudioEditors = previousUpdating; }
    }

    /// <summary>
    /// Copies one transition's stored values into the editors. The caller raises
    /// _updatingStudioEditors so these assignments are not treated as user edits.
    /// </summary>
    private void RefreshStudioTransitionValueEditors(
        RecordingTransitionEdit transition,
        RecordingResolvedTransitionBoundary boundary)
    {
        if (!StudioTransitionInspectorReady()) return;
        // The boundary's longest allowed duration becomes the maximum, capped at 4 s and never
        // below the 0.10 s minimum. For example, a boundary allowing 1.5 s gives a maximum of 1.5,
        // and one allowing 0.05 s gives 0.10.
        _transitionDuration.Maximum = Math.Max(_transitionDuration.Minimum, Math.Min(4m, TimestampToStudioSeconds(Math.Max(1L, boundary.MaximumDuration100Nanoseconds))));
        // Clamped only for display. A stored 2 s shown at a boundary capped at 1.5 s reads 1.5,
        // and the stored value is not changed here.
        _transitionDuration.Value = Math.Clamp(TimestampToStudioSeconds(transition.Duration100Nanoseconds), _transitionDuration.Minimum, _transitionDuration.Maximum);
        // The indices follow the order of TransitionDirectionChips. Any other direction, including
        // the default, selects the first chip.
        _transitionDirection.SelectedIndex = transition.Direction switch
        {
            RecordingWipeDirection.RightToLeft => 1,
            RecordingWipeDirection.TopToBottom => 2,
            RecordingWipeDirection.BottomToTop => 3,
            _ => 0
        };
        _transitionEasing.SelectedIndex = PresentationEasingChoiceIndex(transition.Easing);
        // The intensity caption depends on the kind, so the same box can be labeled differently
        // for different transitions.
        _transitionIntensityCaption!.Text = RecordingTransitionKindTraits.IntensityLabel(transition.Kind);
        _transitionIntensity.Value = Math.Clamp(transition.IntensityPercent, 0, RecordingHistoryLimit);
        _transitionFeather.Value = Math.Clamp(transition.FeatherPercent, 0, RecordingHistoryLimit);
        // Focus is stored as a fraction and shown as a percentage. For example, 0.25 becomes 25.
        _transitionFocalX.Value = Math.Clamp((decimal)(transition.FocalX * 100d), 0m, RecordingHistoryLimit);
        _transitionFocalY.Value = Math.Clamp((decimal)(transition.FocalY * 100d), 0m, RecordingHistoryLimit);
        bool autoColor = transition.ColorMode == RecordingTransitionColorMode.AutoPalette
            // Default storage with the default color also presents the automatic light-leak palette.
            || (transition.ColorMode == default(RecordingTransitionColorMode)
                && transition.ColorBgra == 0xFF000000u
                && transition.Kind == RecordingTransitionKind.LightLeak);
        // The button text and its accessible name switch together between the automatic palette
        // and the stored color.
        _transitionColor.Text = autoColor
            ? "Color · Auto"
            : FormatStudioColorButton("Color", transition.ColorBgra);
        _transitionColor.AccessibleName = autoColor
            ? "Choose transition color, current automatic palette"
            : $"Choose transition color, current {FormatStudioColorValue(transition.ColorBgra)}";
    }
}
