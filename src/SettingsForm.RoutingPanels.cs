/*
 * Builds the routing-scheme and exclusion-rule panels of the settings window, themes its title bar
 * and lists, and runs drag-and-drop reordering of the three exclusion groups. The order lives in
 * exclusionSectionActionOrder, which the priority label, the grid columns and the saved scheme all
 * read. Turning order editing on installs a message filter and shows outlines; pressing on a group
 * starts a drag that hides the panel and shows a moving outline. Each mouse move recomputes the
 * target column and re-lays the grid. Turning editing off ends any drag and saves the order if it
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Jalvirio.UI;

sealed partial class SettingsForm
{
    /// <summary>
    /// Gets the palette stored in a list's Tag: a ListView carries it inside a
    /// LegacyListThemeState, a ListBox carries the palette itself. Any other sender or Tag falls
    /// back to the light palette, so an owner-draw handler always has colours to use.
    /// </summary>
    private static UiThemePalette LegacyListPalette(object sender)
    {
        return sender is ListView list && list.Tag is LegacyListThemeState state
            ? state.Palette
            : sender is ListBox listBox && listBox.Tag is UiThemePalette palette
                ? palette
                : UiThemes.Light;
    }

    private void ApplyWindowTitleTheme(UiThemePalette palette)
    {
        // Without a handle there is no window frame to theme. The HandleCreated handler set in the
        // constructor applies the palette again once a handle exists.
        if (!IsHandleCreated)
        {
            return;
        }

        // The window attribute takes a 32-bit boolean passed by reference: 1 turns dark mode on
        // for dark palettes, 0 turns it off for every other kind.
        var immersiveDarkMode = palette.Kind == UiThemeKind.Dark ? 1 : 0;
        const int immersiveDarkModeAttribute = 20;
        _ = NativeMethods.DwmSetWindowAttribute(
            Handle,
            immersiveDarkModeAttribute,
            ref immersiveDarkMode,
            sizeof(int));

        // The same flag is also written under attribute 19, the older id of that attribute. Both
        // calls ignore their result, so an attribute the system rejects leaves the other one in
        // effect.
        const int legacyImmersiveDarkModeAttribute = 19;
        _ = NativeMethods.DwmSetWindowAttribute(
            Handle,
            legacyImmersiveDarkModeAttribute,
            ref immersiveDarkMode,
            sizeof(int));

        // The frame is flushed, told that it changed (flags 55 keep its size, place and z-order),
        // and then redrawn. This makes the title bar show the new colours without a resize.
        _ = NativeMethods.DwmFlush();
        _ = NativeMethods.SetWindowPos(
            Handle,
            IntPtr.Zero,
            0,
            0,
            0,
            0,
            55);
        _ = NativeMethods.RedrawWindow(
            Handle,
            IntPtr.Zero,
            IntPtr.Zero,
            1313);
        // Passing true also invalidates every child control, so themed children repaint along with
        // the frame.
        Invalidate(true);
    }

    private void ScheduleWindowFrameRecreateAfterThemeChange()
    {
        // The pending flag merges several theme changes in one message-loop pass into a single
        // recreate. A disposed form or one without a handle has no frame to rebuild.
        if (windowFrameRecreatePending || IsDisposed || !IsHandleCreated)
        {
            return;
        }

        windowFrameRecreatePending = true;
        // BeginInvoke posts the work to the message loop, so the handle is recreated after the
        // current event handler returns rather than in its middle. The flag is cleared before
        // recreating, so a request made during the recreate queues a new one.
        BeginInvoke(new MethodInvoker(() =>
        {
            windowFrameRecreatePending = false;
            RecreateWindowFrameAfterThemeChange();
        }));
    }

    private void RecreateWindowFrameAfterThemeChange()
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        // Position, size and state are read before RecreateHandle because the new native window
        // does not keep them on its own.
        var restoreBounds = RestoreBounds;
        var bounds = Bounds;
        var windowState = WindowState;
        RecreateHandle();
        if (windowState == FormWindowState.Normal)
        {
            Bounds = bounds;
        }
        else
        {
            // For a maximized or minimized form, the normal-state bounds are restored first and
            // the state set afterwards. Restoring the window later then returns it to its earlier
            // normal size, not to the maximized rectangle.
            Bounds = restoreBounds;
            WindowState = windowState;
        }

        // The new handle has a fresh frame, so the title-bar theme has to be written to it again.
        ApplyWindowTitleTheme(settingsPalette);
    }

    private static void UpdateLegacyListRows(ListView list, Action update)
    {
        // Without a handle nothing is painted yet, so the update runs directly with no redraw
        // suppression.
        if (!list.IsHandleCreated)
        {
            update();
            return;
        }

        // WM_SETREDRAW off stops any painting, and BeginUpdate stops the list's own updates, while
        // rows change.
        _ = NativeMethods.SendMessage(list.Handle, WmSetRedraw, false, 0);
        list.BeginUpdate();
        try
        {
            update();
        }
        finally
        {
            // The finally block turns drawing back on even when the update throws, so the list
            // never stays frozen; Invalidate then repaints it once with the final rows.
            list.EndUpdate();
            _ = NativeMethods.SendMessage(list.Handle, WmSetRedraw, true, 0);
            list.Invalidate();
        }
    }

    private Control CreateRoutingRulesRootPanel()
    {
        // The tab control is kept in the routingTabs field so other code can reach it; it holds a
        // single tab with the schemes panel.
        routingTabs = new ThemedTabControl
        {
            Dock = DockStyle.Fill
        };

        var schemesTab = new TabPage("Схемы маршрутизации");
        schemesTab.Controls.Add(CreateRoutingSchemesPanel());
        routingTabs.TabPages.Add(schemesTab);
        return routingTabs;
    }

    private Control CreateRoutingSchemesPanel()
    {
        var panel = new ThemedTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(12)
        };
        // Row 0 sizes to the button row and row 1 gives all remaining height to the schemes list.
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var buttonRow = new ThemedTableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Top
        };
        // The stretching first column holds the left-docked actions, and the auto-sized second
        // column keeps the scheme actions at the right edge.
        buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var leftActions = new ThemedFlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Left,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        // These buttons and the schemes list are fields built elsewhere; adding them here only
        // parents them into this layout.
        leftActions.Controls.Add(activateRoutingSchemeButton);
        leftActions.Controls.Add(applicationRulesRefreshButton);

        var schemeActions = new ThemedFlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        schemeActions.Controls.Add(createRoutingSchemeButton);
        schemeActions.Controls.Add(renameRoutingSchemeButton);
        schemeActions.Controls.Add(editRoutingSchemeButton);
        schemeActions.Controls.Add(deleteRoutingSchemeButton);

        buttonRow.Controls.Add(leftActions, 0, 0);
        buttonRow.Controls.Add(schemeActions, 1, 0);
        panel.Controls.Add(buttonRow, 0, 0);
        panel.Controls.Add(routingSchemesList, 0, 1);
        return panel;
    }

    private Control CreateExclusionsPanel()
    {
        var panel = new ThemedTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(12)
        };
        // Here the lists take all the height and the footer with the priority label and order
        // button sizes to its content.
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var listsGrid = new ThemedTableLayoutPanel
        {
            ColumnCount = 3,
            Dock = DockStyle.Fill
        };
        listsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3333F));
        listsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3333F));
        listsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3333F));
        listsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The grid is stored so ApplyExclusionActionOrderFromScheme can re-lay it when another
        // scheme is opened.
        exclusionRuleGroupsGrid = listsGrid;
        // While a drag runs the grid holds mouse capture, so moves and the button-up arrive here
        // in grid coordinates even outside a group header.
        listsGrid.MouseMove += (_, e) => ContinueExclusionSectionDrag(listsGrid, e.Location, listsGrid.PointToScreen(e.Location).X);
        listsGrid.MouseUp += (_, _) => FinishExclusionSectionDrag();
        // Each group starts in column 0, 1 or 2; ApplyExclusionSectionOrderToGrid below moves them
        // to the columns given by the current action order.
        listsGrid.Controls.Add(CreateExclusionRuleGroupPanel(listsGrid, "В туннель", "tunnel", tunnelExclusionRulesList), 0, 0);
        listsGrid.Controls.Add(CreateExclusionRuleGroupPanel(listsGrid, "Напрямую", "direct", directExclusionRulesList), 1, 0);
        listsGrid.Controls.Add(CreateExclusionRuleGroupPanel(listsGrid, "Блокировать", "block", blockExclusionRulesList), 2, 0);

        var footer = new ThemedTableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            Dock = DockStyle.Fill
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        exclusionRulesOrderLabel = new ExclusionPriorityLabel
        {
            AutoSize = true,
            Dock = DockStyle.Left,
            Margin = new Padding(0, 6, 10, 0)
        };
        exclusionRulesOrderLabel.SetActions(exclusionSectionActionOrder);
        var orderToolbar = new ThemedFlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Left,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        orderToolbar.Controls.Add(exclusionRulesOrderLabel);
        orderToolbar.Controls.Add(exclusionRulesOrderButton);
        footer.Controls.Add(orderToolbar, 0, 0);

        panel.Controls.Add(listsGrid, 0, 0);
        panel.Controls.Add(footer, 0, 1);
        ApplyExclusionSectionOrderToGrid(listsGrid);
        UpdateExclusionRuleButtons();
        return panel;
    }

    private Control CreateExclusionRuleGroupPanel(TableLayoutPanel listsGrid, string title, string action, ThemedTable list)
    {
        // The outer panel is the unit that is dragged and hit-tested; its outline colour comes
        // from the action key.
        var sectionPanel = new ExclusionRuleGroupPanel
        {
            Dock = DockStyle.Fill,
            Margin = BuildExclusionSectionPanelMargin(0),
            OutlineColor = ExclusionSectionColor(action)
        };
        // Registering the panel lets the hit test, the cursor update and the outline toggle find
        // it.
        exclusionRuleGroupPanels.Add(sectionPanel);

        var panel = new ThemedTableLayoutPanel
        {
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            RowCount = 2
        };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var titleHeader = new ExclusionRuleGroupHeader(action, title)
        {
            Dock = DockStyle.Top,
            Height = 28,
            Margin = new Padding(0, 0, 0, 6)
        };
        // The action key in Tag is how ApplyExclusionSectionOrderToGrid and
        // FindExclusionSectionPanelAtScreenPoint match a panel to its action.
        sectionPanel.Tag = action;
        sectionPanel.Header = titleHeader;
        sectionPanel.CreateBorderOverlay();
        PrepareExclusionRuleGroupDrag(listsGrid, titleHeader, action);

        var content = new ThemedTableLayoutPanel
        {
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            RowCount = 1
        };
        // Each spec is a "text:width" string; a group whose list is empty gets a zero-width button
        // column.
        var actionButtonSpecs = BuildExclusionButtonsForSelfTest(action);
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The button column is a fixed 122 pixels when there are buttons, and the list column
        // takes the rest.
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, actionButtonSpecs.Count > 0 ? 122 : 0));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var buttons = new ThemedFlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };
        foreach (var buttonSpec in actionButtonSpecs)
        {
            // Splitting at the last colon lets the text contain a colon. For example "↑:40" gives
            // text "↑" and width 40; the width is parsed with the invariant culture.
            var separatorIndex = buttonSpec.LastIndexOf(':');
            var buttonText = buttonSpec[..separatorIndex];
            var buttonWidth = int.Parse(buttonSpec[(separatorIndex + 1)..], System.Globalization.CultureInfo.InvariantCulture);
            // Button text maps to a command key; text not in the list gives an empty command,
            // whose click matches no case and does nothing.
            var command = buttonText switch
            {
                "Включить" => "enable",
                "Выключить" => "disable",
                "↑" => "up",
                "↓" => "down",
                "Открыть" => "open",
                "Изменить" => "edit",
                "+" => "add",
                "-" => "delete",
                _ => string.Empty
            };
            var button = CreateExclusionRuleActionButton(buttonText, buttonWidth, action, command);
            button.Click += async (_, _) =>
            {
                // ConfigureAwait(true) resumes on the UI thread, which the rule handlers need to
                // touch controls. Open, edit and delete take no action key and work on the current
                // selection, while the others act on this group.
                switch (command)
                {
                    case "enable": await SetSelectedExclusionRulesEnabledAsync(action, true).ConfigureAwait(true); break;
                    case "disable": await SetSelectedExclusionRulesEnabledAsync(action, false).ConfigureAwait(true); break;
                    case "up": await MoveSelectedExclusionRuleAsync(action, -1).ConfigureAwait(true); break;
                    case "down": await MoveSelectedExclusionRuleAsync(action, 1).ConfigureAwait(true); break;
                    case "open": await OpenSelectedExclusionRuleAsync().ConfigureAwait(true); break;
                    case "edit": await EditExclusionRuleAsync().ConfigureAwait(true); break;
                    case "add": await AddExclusionRuleAsync(action).ConfigureAwait(true); break;
                    case "delete": await DeleteExclusionRuleAsync().ConfigureAwait(true); break;
                }
            };
            buttons.Controls.Add(button);
        }

        content.Controls.Add(list, 0, 0);
        content.Controls.Add(buttons, 1, 0);
        panel.Controls.Add(titleHeader, 0, 0);
        panel.Controls.Add(content, 0, 1);
        sectionPanel.Controls.Add(panel);
        return sectionPanel;
    }

    private void PrepareExclusionRuleGroupDrag(TableLayoutPanel listsGrid, Control titleHeader, string action)
    {
        // The cursor reflects the editing state at creation time;
        // UpdateExclusionSectionPanelCursors changes it later when editing is switched.
        titleHeader.Cursor = exclusionSectionOrderEditing ? Cursors.SizeAll : Cursors.Default;
        titleHeader.MouseDown += (_, e) =>
        {
            // A drag starts only while order editing is on and only with the left button.
            if (!ShouldStartExclusionSectionDrag(exclusionSectionOrderEditing, e.Button))
            {
                return;
            }

            BeginExclusionSectionDrag(listsGrid, titleHeader, action, titleHeader.PointToScreen(e.Location).X);
        };
        titleHeader.MouseMove += (_, e) =>
        {
            // Moves are ignored unless this group is the one being dragged and the left button is
            // still down.
            if (draggedExclusionSectionAction != action || (e.Button & MouseButtons.Left) == 0)
            {
                return;
            }

            // Header coordinates go through screen space into grid coordinates, because the target
            // column is measured across the whole grid.
            var point = listsGrid.PointToClient(titleHeader.PointToScreen(e.Location));
            ContinueExclusionSectionDrag(listsGrid, point, titleHeader.PointToScreen(e.Location).X);
        };
        titleHeader.MouseUp += (_, _) => FinishExclusionSectionDrag();

        // The same handlers are attached to every child of the header, recursively, so pressing on
        // a label inside it also starts the drag.
        foreach (Control child in titleHeader.Controls)
        {
            PrepareExclusionRuleGroupDrag(listsGrid, child, action);
        }
    }

    /// <summary>
    /// These internal wrappers expose the private decision helpers to self-tests without changing
    /// their behaviour.
    /// </summary>
    internal static bool ShouldStartExclusionSectionDragForSelfTest(bool orderEditing, MouseButtons button)
    {
        return ShouldStartExclusionSectionDrag(orderEditing, button);
    }

    private static bool ShouldStartExclusionSectionDrag(bool orderEditing, MouseButtons button)
    {
        return orderEditing && button == MouseButtons.Left;
    }

    internal static bool CalculateOrderButtonStateForSelfTest(
        bool currentChecked,
        bool mouseDown,
        bool mouseUpInside)
    {
        return CalculateOrderButtonState(currentChecked, mouseDown, mouseUpInside);
    }

    internal static bool ShouldSaveExclusionSectionOrderOnEditingChangeForSelfTest(
        bool wasEditing,
        bool enabled,
        bool orderDirty)
    {
        return ShouldSaveExclusionSectionOrderOnEditingChange(wasEditing, enabled, orderDirty);
    }

    /// <summary>
    /// Gives the order button's checked state after a click. Unchecked with a press gives checked.
    /// Checked stays checked unless the button is released inside it, so checked, down, up inside
    /// gives false. Unchecked without a press gives false.
    /// </summary>
    private static bool CalculateOrderButtonState(
        bool currentChecked,
        bool mouseDown,
        bool mouseUpInside)
    {
        if (!currentChecked && mouseDown)
        {
            return true;
        }

        return currentChecked && !mouseUpInside;
    }

    /// <summary>
    /// The order is saved only when editing is being switched off after a drag changed it; turning
    /// editing on, or off without changes, saves nothing.
    /// </summary>
    private static bool ShouldSaveExclusionSectionOrderOnEditingChange(bool wasEditing, bool enabled, bool orderDirty)
    {
        return wasEditing && !enabled && orderDirty;
    }

    private void ContinueExclusionSectionDrag(TableLayoutPanel listsGrid, Point pointInGrid, int currentScreenX)
    {
        if (draggedExclusionSectionAction is null)
        {
            return;
        }

        // The live Control.MouseButtons state is read, not the event's buttons, so a release that
        // never reached the form still stops the reordering.
        var draggingButtonDown = (MouseButtons & MouseButtons.Left) != 0;
        if (!draggingButtonDown)
        {
            return;
        }

        // The cursor's column decides where the dragged group goes, and the outline then follows
        // the cursor sideways.
        var targetIndex = GetExclusionSectionTargetIndex(listsGrid, pointInGrid.X);
        ApplyExclusionSectionOrder(
            listsGrid,
            draggedExclusionSectionAction,
            targetIndex);
        MoveDraggedExclusionSectionOutlineHorizontally(currentScreenX);
    }

    private void BeginExclusionSectionDrag(
        TableLayoutPanel listsGrid,
        Control dragSource,
        string action,
        int startScreenX)
    {
        // A drag whose button-up never arrived (released outside the window) is ended first, so
        // its outline is removed and its panel shown again.
        FinishExclusionSectionDrag();
        // The drag state lives in these fields, which FinishExclusionSectionDrag clears again. The
        // start X and bounds are the base for moving the outline.
        draggedExclusionSectionAction = action;
        draggedExclusionSectionSource = dragSource;
        draggedExclusionSectionPanel = FindExclusionSectionPanel(dragSource);
        draggedExclusionSectionGrid = listsGrid;
        draggedExclusionSectionStartScreenX = startScreenX;
        draggedExclusionSectionStartBounds = BuildExclusionSectionOutlineBounds(draggedExclusionSectionPanel);
        // Capturing on the grid keeps mouse messages flowing to it while the cursor leaves the
        // header.
        listsGrid.Capture = true;
        StartExclusionSectionOutlineDrag();
    }

    private static Control? FindExclusionSectionPanel(Control dragSource)
    {
        // Walks up from the drag source to the nearest group panel; if none is found, the source's
        // direct parent is used, which may be null.
        for (Control? current = dragSource; current is not null; current = current.Parent)
        {
            if (current is ExclusionRuleGroupPanel)
            {
                return current;
            }
        }

        return dragSource.Parent;
    }

    private bool HandleExclusionSectionMouseMessage(Message message)
    {
        // Only mouse move, left-down and left-up messages during order editing are looked at; all
        // others pass through.
        if (!exclusionSectionOrderEditing
            || message.Msg is not (WmMouseMove or WmLButtonDown or WmLButtonUp))
        {
            return false;
        }

        // The cursor's screen position is used instead of the message's own coordinates, so it
        // works whichever child window the message targets.
        var screenPoint = MousePosition;
        var hit = FindExclusionSectionPanelAtScreenPoint(screenPoint);
        if (hit is null && draggedExclusionSectionAction is null)
        {
            return false;
        }

        // A left press anywhere on a visible group starts a drag with the whole panel as the
        // source.
        if (message.Msg == WmLButtonDown && hit is not null)
        {
            BeginExclusionSectionDrag(hit.Grid, hit.Panel, hit.Action, screenPoint.X);
            return true;
        }

        if (message.Msg == WmMouseMove && draggedExclusionSectionGrid is not null)
        {
            ContinueExclusionSectionDrag(
                draggedExclusionSectionGrid,
                draggedExclusionSectionGrid.PointToClient(screenPoint),
                screenPoint.X);
            // True tells the caller the message belongs to a section drag; a move over no group
            // with no drag running gives false.
            return draggedExclusionSectionAction is not null || hit is not null;
        }

        if (message.Msg == WmLButtonUp)
        {
            // The drag state is read before FinishExclusionSectionDrag clears it, so a release
            // that ends a drag is still reported as handled.
            var wasDragging = draggedExclusionSectionAction is not null;
            FinishExclusionSectionDrag();
            return hit is not null || wasDragging;
        }

        return hit is not null;
    }

    private ExclusionSectionHit? FindExclusionSectionPanelAtScreenPoint(Point screenPoint)
    {
        foreach (var sectionPanel in exclusionRuleGroupPanels)
        {
            // Hidden panels are skipped, so while a drag runs the dragged panel, which is hidden,
            // is never hit. A panel outside a table layout cannot be placed and is also skipped.
            if (!sectionPanel.Visible || sectionPanel.Parent is not TableLayoutPanel grid)
            {
                continue;
            }

            var screenRect = new Rectangle(sectionPanel.PointToScreen(Point.Empty), sectionPanel.Size);
            if (!screenRect.Contains(screenPoint))
            {
                continue;
            }

            // The first visible panel whose screen rectangle holds the point and whose Tag is an
            // action string wins.
            if (sectionPanel.Tag is string action)
            {
                return new ExclusionSectionHit(sectionPanel, grid, action);
            }
        }

        return null;
    }

    private void SetExclusionSectionOrderEditing(bool enabled)
    {
        if (enabled)
        {
            // Turning editing on is refused for a read-only scheme or while exclusion rule work is
            // running, and the button is unchecked again.
            var schemeReadOnly = editingRoutingScheme?.ReadOnly ?? false;
            if (!CanChangeOpenedRoutingSchemeForSelfTest(schemeReadOnly, exclusionRulesBusyDepth > 0))
            {
                exclusionRulesOrderButton.Checked = false;
                return;
            }
        }

        var wasEditing = exclusionSectionOrderEditing;
        // The flag is set before the drag is ended and the save is checked, so the rest of the
        // method sees the new state.
        exclusionSectionOrderEditing = enabled;
        exclusionRulesOrderButton.Checked = enabled;
        // Switching editing off ends an active drag, so a hidden panel is shown again and mouse
        // capture is released.
        if (!exclusionSectionOrderEditing)
        {
            FinishExclusionSectionDrag();
        }
        if (ShouldSaveExclusionSectionOrderOnEditingChange(
            wasEditing,
            enabled,
            exclusionSectionOrderDirty))
        {
            // Dirty is cleared before the save starts; the save is not awaited, so this method
            // returns at once.
            exclusionSectionOrderDirty = false;
            _ = SaveCurrentRoutingSchemeOrderAsync();
        }

        foreach (var panel in exclusionRuleGroupPanels)
        {
            // Group outlines are shown only while order editing is on.
            panel.OutlineVisible = exclusionSectionOrderEditing;
        }

        UpdateExclusionSectionMouseFilter();
        UpdateExclusionSectionPanelCursors();
    }

    private void UpdateExclusionSectionMouseFilter()
    {
        if (exclusionSectionOrderEditing)
        {
            // ??= keeps the registered filter while editing stays on. Adding it each time editing
            // turns on relies on the off path removing it first.
            exclusionSectionMouseFilter ??= new ExclusionSectionMouseFilter(this);
            Application.AddMessageFilter(exclusionSectionMouseFilter);
        }
        else
        {
            RemoveExclusionSectionMouseFilter();
        }
    }

    private void RemoveExclusionSectionMouseFilter()
    {
        // Removing is harmless when no filter exists, and clearing the field makes the next enable
        // create a fresh filter.
        if (exclusionSectionMouseFilter is null)
        {
            return;
        }

        Application.RemoveMessageFilter(exclusionSectionMouseFilter);
        exclusionSectionMouseFilter = null;
    }

    private void UpdateExclusionSectionPanelCursors()
    {
        var cursor = exclusionSectionOrderEditing ? Cursors.SizeAll : Cursors.Default;
        foreach (var panel in exclusionRuleGroupPanels)
        {
            ApplyExclusionSectionCursor(panel, cursor);
        }
    }

    /// <summary>
    /// The cursor is set on the control and, recursively, on all its descendants, so it shows over
    /// every part of a group.
    /// </summary>
    private static void ApplyExclusionSectionCursor(Control control, Cursor cursor)
    {
        control.Cursor = cursor;
        foreach (Control child in control.Controls)
        {
            ApplyExclusionSectionCursor(child, cursor);
        }
    }

    internal static bool ShouldUseExclusionSectionMouseFilterForSelfTest(bool orderEditing)
    {
        return ShouldUseExclusionSectionMouseFilter(orderEditing);
    }

    internal static bool ShouldAvoidTransparentExclusionDragOverlayForSelfTest()
    {
        // Always returns true.
        return true;
    }

    private static bool ShouldUseExclusionSectionMouseFilter(bool orderEditing)
    {
        return orderEditing;
    }

    private static Color ExclusionSectionColor(string action)
    {
        // Each action key has its own outline colour; any unknown key is drawn gray.
        return action switch
        {
            "tunnel" => Color.FromArgb(67, 160, 71),
            "direct" => Color.White,
            "block" => Color.FromArgb(211, 47, 47),
            _ => Color.Gray
        };
    }

    private static int GetExclusionSectionTargetIndex(TableLayoutPanel listsGrid, int x)
    {
        // The grid is split into three equal bands; Max(1, ...) avoids dividing by zero when the
        // grid is narrower than three pixels.
        var sectionWidth = Math.Max(1, listsGrid.ClientSize.Width / 3);
        // For a 600-pixel grid each band is 200 wide: x 450 gives 2, x -50 gives 0, and x 900
        // gives 4, clamped to 2.
        return Math.Max(0, Math.Min(2, x / sectionWidth));
    }

    private void ApplyExclusionSectionOrder(
        TableLayoutPanel listsGrid,
        string draggedAction,
        int targetIndex)
    {
        // The reorder is computed on a separate sequence and compared with the current order, so a
        // move inside the same column changes nothing and leaves dirty unset.
        var reordered = ReorderExclusionSectionActions(exclusionSectionActionOrder, draggedAction, targetIndex);
        if (reordered.SequenceEqual(exclusionSectionActionOrder))
        {
            return;
        }

        // The list is changed in place, not replaced, so every holder of this list object sees the
        // new order.
        exclusionSectionActionOrder.Clear();
        exclusionSectionActionOrder.AddRange(reordered);
        exclusionSectionOrderDirty = true;
        UpdateExclusionPriorityText();
        ApplyExclusionSectionOrderToGrid(listsGrid);
    }

    private void ApplyExclusionSectionOrderToGrid(TableLayoutPanel listsGrid)
    {
        // Each action in the order gets the column of its position; a grid child with a matching
        // Tag is moved there, its margin rebuilt and brought to the front. An action with no panel
        // is skipped.
        for (var index = 0; index < exclusionSectionActionOrder.Count; index++)
        {
            var action = exclusionSectionActionOrder[index];
            foreach (Control control in listsGrid.Controls)
            {
                if (control.Tag as string == action)
                {
                    listsGrid.SetColumn(control, index);
                    control.Margin = BuildExclusionSectionPanelMargin(index);
                    control.BringToFront();
                    break;
                }
            }
        }

    }

    private void ApplyExclusionActionOrderFromScheme(RoutingSchemeInfo? scheme)
    {
        exclusionSectionActionOrder.Clear();
        // A scheme with no stored order passes null to the normalizer. Loading an order is not a
        // user change, so dirty is reset.
        exclusionSectionActionOrder.AddRange(NormalizeExclusionActionOrder(scheme?.RuleActionOrder));
        exclusionSectionOrderDirty = false;
        UpdateExclusionPriorityText();
        // The grid is null until CreateExclusionsPanel has run; the order is still stored and
        // applied when the panel is built.
        if (exclusionRuleGroupsGrid is not null)
        {
            ApplyExclusionSectionOrderToGrid(exclusionRuleGroupsGrid);
        }
    }

    private void UpdateExclusionPriorityText()
    {
        if (exclusionRulesOrderLabel is not null)
        {
            exclusionRulesOrderLabel.SetActions(exclusionSectionActionOrder);
        }
    }


    private void StartExclusionSectionOutlineDrag()
    {
        // Without a grid or panel there is nothing to hide or to draw an outline for.
        if (draggedExclusionSectionGrid is null || draggedExclusionSectionPanel is null)
        {
            return;
        }

        // The outline is a child of the form, so its bounds use form coordinates, matching
        // BuildExclusionSectionOutlineBounds.
        draggedExclusionSectionOutline = new ExclusionSectionDragOutline(
            draggedExclusionSectionAction,
            ExclusionSectionTitle(draggedExclusionSectionAction),
            GetExclusionSectionHeaderHeight(draggedExclusionSectionPanel, draggedExclusionSectionSource))
        {
            Bounds = draggedExclusionSectionStartBounds
        };
        Controls.Add(draggedExclusionSectionOutline);
        draggedExclusionSectionOutline.BringToFront();
        // The real panel is hidden while the outline stands in for it; FinishExclusionSectionDrag
        // shows it again.
        draggedExclusionSectionPanel.Visible = false;
        draggedExclusionSectionOutline.BringToFront();
    }

    private void MoveDraggedExclusionSectionOutlineHorizontally(int currentScreenX)
    {
        if (draggedExclusionSectionOutline is null)
        {
            return;
        }

        // Only the horizontal offset from the press is used; for a press at screen X 300 and a
        // cursor at 380 the outline moves 80 pixels right and keeps its height and Y.
        var deltaX = currentScreenX - draggedExclusionSectionStartScreenX;
        draggedExclusionSectionOutline.Bounds = CalculateExclusionSectionDragOutlineBounds(
            draggedExclusionSectionStartBounds,
            deltaX,
            0);
        draggedExclusionSectionOutline.BringToFront();
    }

    private Rectangle BuildExclusionSectionOutlineBounds(Control? panel)
    {
        if (panel is null)
        {
            return Rectangle.Empty;
        }

        // The panel's top-left corner goes through screen coordinates into the form's client
        // space; a null panel gives an empty rectangle.
        var topLeft = PointToClient(panel.PointToScreen(Point.Empty));
        return new Rectangle(topLeft, panel.Size);
    }

    private static int GetExclusionSectionHeaderHeight(Control panel, Control dragSource)
    {
        // The 28 fallback is the same height the group headers are created with.
        var panelHeaderHeight = panel is ExclusionRuleGroupPanel sectionPanel && sectionPanel.Header is not null
            ? sectionPanel.Header.Height
            : 28;
        // The result is the group header's height, or 28 when the panel has no header; the drag
        // source height is not used.
        return ResolveExclusionSectionDragHeaderHeight(dragSource?.Height ?? panelHeaderHeight, panelHeaderHeight);
    }

    /// <summary>
    /// Each step runs only for the state that exists, so calling this with no drag running, or
    /// twice, is harmless.
    /// </summary>
    private void FinishExclusionSectionDrag()
    {
        if (draggedExclusionSectionSource is not null)
        {
            draggedExclusionSectionSource.Capture = false;
        }

        if (draggedExclusionSectionPanel is not null)
        {
            draggedExclusionSectionPanel.Visible = true;
        }

        if (draggedExclusionSectionOutline is not null)
        {
            Controls.Remove(draggedExclusionSectionOutline);
            draggedExclusionSectionOutline.Dispose();
        }

        if (draggedExclusionSectionGrid is not null)
        {
            draggedExclusionSectionGrid.Capture = false;
            // PerformLayout places the panels in their final columns once the drag ends.
            draggedExclusionSectionGrid.PerformLayout();
        }

        // All drag fields are reset so ContinueExclusionSectionDrag sees no active drag.
        draggedExclusionSectionOutline = null;
        draggedExclusionSectionPanel = null;
        draggedExclusionSectionGrid = null;
        draggedExclusionSectionAction = null;
        draggedExclusionSectionSource = null;
        draggedExclusionSectionStartScreenX = 0;
        draggedExclusionSectionStartBounds = Rectangle.Empty;
    }

    private ThemedButton CreateExclusionRuleActionButton(string text, int width, string action, string command)
    {
        // The Tag holds command and action joined by a colon, such as "up:tunnel".
        var button = new ThemedButton
        {
            Text = text,
            Width = width,
            Tag = command + ":" + action
        };
        // Each button is registered so other code can reach all rule action buttons together.
        exclusionRuleActionButtons.Add(button);
        return button;
    }

}
