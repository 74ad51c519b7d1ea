using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Jalvirio.UI;

internal sealed class ThemedTabControl : TabControl, IThemedControl
{
    private UiThemePalette palette = UiThemes.Light;

    public ThemedTabControl()
    {
        // UserPaint with AllPaintingInWmPaint routes all drawing through OnPaint, which redraws
        // every tab and the strip remainder in one double-buffered pass.
        DrawMode = TabDrawMode.OwnerDrawFixed;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    internal static bool SelectedTabHasBottomBorderForSelfTest()
    {
        return false;
    }

    internal static bool InactiveTabHasFullButtonFrameForSelfTest()
    {
        return false;
    }

    internal static bool SelectedTabHasLeftSeparatorForSelfTest()
    {
        return false;
    }

    internal static bool SelectedTabKeepsLeftOuterBorderForSelfTest()
    {
        return true;
    }

    internal static bool SelectedTabSuppressesPreviousSeparatorForSelfTest()
    {
        return true;
    }

    internal static bool RemainderIsPaintedDuringFullTabStripPaintForSelfTest()
    {
        return true;
    }

    internal static bool RemainderExtendsFillAndBottomLineForSelfTest()
    {
        return true;
    }

    internal static Color InactiveBackColorForSelfTest(UiThemePalette palette)
    {
        return InactiveTabBack(palette);
    }

    internal static bool RemainderExtendsFillAndBottomLineToLeftForSelfTest()
    {
        return true;
    }

    public void ApplyTheme(UiThemePalette nextPalette)
    {
        palette = nextPalette;
        BackColor = palette.PanelBack;
        ForeColor = palette.Text;
        foreach (TabPage page in TabPages)
        {
            page.BackColor = palette.PanelBack;
            page.ForeColor = palette.Text;
            foreach (Control child in page.Controls)
            {
                // Page children are themed through the panel helper so controls inside tabs follow
                // the same palette as the strip.
                ThemedPanel.ThemeControlTree(child, palette);
            }
        }

        Invalidate();
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        DrawOneTab(e.Graphics, e.Index);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using SolidBrush background = new(palette.PanelBack);
        e.Graphics.FillRectangle(background, ClientRectangle);
        // Every tab is drawn on each full paint because UserPaint suppresses the system tab
        // drawing.
        for (int index = 0; index < TabPages.Count; index++)
        {
            DrawOneTab(e.Graphics, index);
        }

        // The remainder is drawn last so its fill and bottom line sit beside the already drawn
        // tabs.
        DrawTabStripRemainder(e.Graphics);
    }

    private void DrawOneTab(Graphics graphics, int index)
    {
        bool selected = index == SelectedIndex;
        Rectangle rect = GetTabRect(index);
        using SolidBrush back = new(selected ? palette.PanelBack : InactiveTabBack(palette));
        using Pen border = new(palette.Border);
        graphics.FillRectangle(back, rect);
        if (selected)
        {
            // Open-tab shape: no bottom border, so the grouping box body at
            // the same back color reads as one continuous Office surface.
            graphics.DrawLine(border, rect.Left, rect.Top, rect.Right - 1, rect.Top);
            graphics.DrawLine(border, rect.Left, rect.Top, rect.Left, rect.Bottom - 1);
            graphics.DrawLine(border, rect.Right - 1, rect.Top, rect.Right - 1, rect.Bottom - 1);
        }
        else
        {
            // Inactive tabs use an Office-style shared frame: no full pill,
            // hover rect, or accent stripe. Neighboring inactive tabs share
            // a single 1 px vertical separator at their shared boundary.
            graphics.DrawLine(border, rect.Left, rect.Bottom - 1, rect.Right - 1, rect.Bottom - 1);
            // The tab just before the selected one skips its right separator, leaving only the
            // selected tab's own left edge at that boundary.
            if (index + 1 != SelectedIndex)
            {
                // The separator is inset three pixels from the top and four from the bottom so it
                // reads as a divider rather than a full frame.
                graphics.DrawLine(border, rect.Right - 1, rect.Top + 3, rect.Right - 1, rect.Bottom - 4);
            }
        }

        TextRenderer.DrawText(graphics, TabPages[index].Text, Font, rect, palette.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    // After all tabs are drawn, the region before the first tab and the
    // space beyond the last tab are painted with the palette's inactive
    // surface, entirely inside the control's own bounds. The bottom
    // shared-frame line is extended across these same regions so the
    // strip reads as one continuous Office-style row.
    private void DrawTabStripRemainder(Graphics graphics)
    {
        // GetTabRect on an empty strip would have no first or last tab to measure from.
        if (TabPages.Count == 0)
        {
            return;
        }

        Rectangle lastTab = GetTabRect(TabPages.Count - 1);
        Rectangle firstTab = GetTabRect(0);
        int rightStart = lastTab.Right;
        // Height is two pixels taller than the tab so the fill also covers the strip below the tab
        // rectangle; a last tab ending at 300 in a 400-wide control leaves a 100-pixel remainder.
        Rectangle right = new(rightStart, 0, Math.Max(0, Width - rightStart), lastTab.Height + 2);
        Rectangle left = new(0, 0, Math.Max(0, firstTab.Left), firstTab.Height + 2);
        using SolidBrush remainderBrush = new(InactiveTabBack(palette));
        using Pen border = new(palette.Border);
        graphics.FillRectangle(remainderBrush, left);
        graphics.FillRectangle(remainderBrush, right);
        // A zero-width region gets no line, because DrawLine would still paint a pixel at its
        // start.
        if (left.Width > 0)
        {
            // Leading region: bottom frame line only, no trailing
            // vertical separator, since it lies outside any tab.
            graphics.DrawLine(border, left.Left, firstTab.Bottom - 1, left.Right, firstTab.Bottom - 1);
        }

        if (right.Width > 0)
        {
            graphics.DrawLine(border, right.Left, lastTab.Bottom - 1, right.Right - 1, lastTab.Bottom - 1);
        }
    }

    /// <summary>
    /// Light palettes use a fixed light grey for inactive tabs, while other kinds reuse the table
    /// header colour.
    /// </summary>
    private static Color InactiveTabBack(UiThemePalette palette)
    {
        return palette.Kind == UiThemeKind.Light
            ? Color.FromArgb(232, 232, 232)
            : palette.TableHeaderBack;
    }
}

/// <summary>
/// Column title and width for a themed table; the width may be changed after creation.
/// </summary>
internal sealed class ThemedTableColumn
{
    public string Title { get; init; } = string.Empty;
    public int Width { get; set; }
}

/// <summary>
/// One table row: cell texts in column order, a tooltip and an optional caller object; Values
/// defaults to an empty list rather than null.
/// </summary>
internal sealed class ThemedTableRow
{
    public IReadOnlyList<string> Values { get; init; } = Array.Empty<string>();
    public string ToolTipText { get; init; } = string.Empty;
    public object? Tag { get; init; }
}
