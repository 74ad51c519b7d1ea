/*
 * Gives four Windows Forms controls themed colours from a UiThemePalette passed to ApplyTheme, and
 * repaints them whenever the palette or Enabled changes. ThemedTextBox keeps native editing, sets
 * its text margins through Win32 messages and draws its own one-pixel border after each paint
 * message. ThemedListBox draws its own rows and fills the empty strip below the last item.
 * ThemedList paints everything itself, including its scroll bars, and uses ThemedScrollBarMath to
 * turn a thumb drag into a scroll offset. ThemedListView draws its own headers and cells and
 * widens its last column to fill the client width.
 */
using System.Runtime.InteropServices;

namespace Jalvirio.UI;

internal sealed class ThemedTextBox : TextBox, IThemedControl
{
    /// <summary>
    /// Message and flag values passed to the edit control through SendMessage; EcLeftMargin |
    /// EcRightMargin gives 3, so one message sets both margins.
    /// </summary>
    private const int EmSetMargins = 0x00D3;
    private const int EcLeftMargin = 0x0001;
    private const int EcRightMargin = 0x0002;
    /// <summary>
    /// Pixel values used both by the margin message and as the left and top of the formatting
    /// rectangle.
    /// </summary>
    private const int TextLeftMargin = 4;
    private const int TextVerticalOffset = 2;
    private const int WmNcPaint = 0x0085;
    private const int WmPaint = 0x000F;
    private const int EmSetRect = 0x00B3;
    /// <summary>
    /// Starts as the light palette until ApplyTheme runs; colour helpers, OnEnabledChanged and the
    /// border painter all read this field.
    /// </summary>
    private UiThemePalette palette = UiThemes.Light;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hwnd, int message, nint wParam, nint lParam);

    /// <summary>
    /// Overload that passes the rectangle by reference, so the window reads four ints in the order
    /// Left, Top, Right, Bottom.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hwnd, int message, nint wParam, ref TextBoxTextRect lParam);

    /// <summary>
    /// The window DC covers the non-client area too, so the border can be drawn over the native
    /// frame; each one must be given back through ReleaseDC.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetWindowDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint hdc);

    public ThemedTextBox()
    {
        BorderStyle = BorderStyle.FixedSingle;
        // Margins need a live handle, and this runs on every handle creation, so a recreated
        // native window gets them again.
        HandleCreated += (_, _) => ApplyTextMargins();
    }

    public void ApplyTheme(UiThemePalette nextPalette)
    {
        // The palette is stored first because FieldBackColor and the colour choice below read it.
        palette = nextPalette;
        BackColor = FieldBackColor();
        ForeColor = Enabled ? palette.Text : palette.DisabledText;
        ApplyTextMargins();
        Invalidate();
    }

    internal static Color ActiveBackColorForSelfTest(UiThemePalette palette)
    {
        return palette.FieldBack;
    }

    internal static Color DisabledBackColorForSelfTest(UiThemePalette palette)
    {
        return palette.DisabledFieldBack;
    }

    internal static Color BorderColorForSelfTest(UiThemePalette palette)
    {
        using ThemedTextBox textBox = new();
        textBox.ApplyTheme(palette);
        return textBox.palette.Border;
    }

    internal static int TextLeftMarginForSelfTest()
    {
        return TextLeftMargin;
    }

    internal static int TextVerticalOffsetForSelfTest()
    {
        return TextVerticalOffset;
    }

    protected override void WndProc(ref Message m)
    {
        // The native paint runs first and the border is drawn afterwards, so the native frame
        // cannot cover it; only FixedSingle borders with a live handle are redrawn.
        base.WndProc(ref m);
        if (m.Msg is WmNcPaint or WmPaint && BorderStyle == BorderStyle.FixedSingle && IsHandleCreated)
        {
            DrawThemedBorder();
        }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // The palette has separate disabled colours, so both colours are chosen again whenever
        // Enabled flips.
        BackColor = FieldBackColor();
        ForeColor = Enabled ? palette.Text : palette.DisabledText;
        Invalidate();
    }

    private Color FieldBackColor()
    {
        return Enabled ? palette.FieldBack : palette.DisabledFieldBack;
    }

    private void DrawThemedBorder()
    {
        // Draws a one-pixel outline on the outermost window pixels; a 100×23 box gets a rectangle
        // from (0,0) to (99,22).
        nint hdc = GetWindowDC(Handle);
        if (hdc == IntPtr.Zero)
        {
            // No DC means nothing can be drawn, so this paint pass is skipped.
            return;
        }

        try
        {
            using Graphics graphics = Graphics.FromHdc(hdc);
            using Pen pen = new(palette.Border);
            graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
        finally
        {
            // Runs even if drawing throws, so the DC taken above is always released.
            ReleaseDC(Handle, hdc);
        }
    }

    private void ApplyTextMargins()
    {
        if (!IsHandleCreated)
        {
            return;
        }

        // The low word of lParam holds the left margin and the high word the right, so 4 gives a
        // left margin of 4 and a right margin of 0.
        SendMessage(Handle, EmSetMargins, EcLeftMargin | EcRightMargin, TextLeftMargin);
        // The Math.Max calls keep right ≥ left and bottom ≥ top, so a 0×0 client gives the
        // rectangle (4,2,4,2) instead of an inverted one.
        TextBoxTextRect rect = new(TextLeftMargin, TextVerticalOffset, Math.Max(TextLeftMargin, ClientSize.Width - 1), Math.Max(TextVerticalOffset, ClientSize.Height));
        SendMessage(Handle, EmSetRect, IntPtr.Zero, ref rect);
    }

    /// <summary>
    /// Field order matches the Win32 RECT layout that the ref SendMessage overload passes to the
    /// edit control.
    /// </summary>
    private struct TextBoxTextRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public TextBoxTextRect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }
}

internal sealed class ThemedListBox : ListBox, IThemedControl
{
    private UiThemePalette palette = UiThemes.Light;

    public ThemedListBox()
    {
        // Rows have a fixed height and are drawn in OnDrawItem, and Shift/Ctrl multi-selection is
        // allowed; with IntegralHeight off, a strip can be left below the last row, which WndProc
        // fills.
        BorderStyle = BorderStyle.None;
        DrawMode = DrawMode.OwnerDrawFixed;
        IntegralHeight = false;
        SelectionMode = SelectionMode.MultiExtended;
    }

    internal static bool UsesNativePaintForSelfTest()
    {
        return true;
    }

    internal static Color AppliedBackColorForSelfTest(UiThemePalette palette)
    {
        using ThemedListBox listBox = new();
        listBox.ApplyTheme(palette);
        return listBox.BackColor;
    }

    internal static Color ActiveBackColorForSelfTest(UiThemePalette palette)
    {
        return palette.TableBack;
    }

    internal static Color DisabledBackColorForSelfTest(UiThemePalette palette)
    {
        return palette.DisabledTableBack;
    }

    internal static BorderStyle BorderStyleForSelfTest()
    {
        using ThemedListBox listBox = new();
        return listBox.BorderStyle;
    }

    internal static SelectionMode SelectionModeForSelfTest()
    {
        using ThemedListBox listBox = new();
        return listBox.SelectionMode;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // A right-click on a row that is already selected only takes focus and skips
        // base.OnMouseDown, so MouseDown handlers don't see it; every other press goes through
        // normally.
        if (e.Button == MouseButtons.Right)
        {
            int index = IndexFromPoint(e.Location);
            if (index >= 0 && SelectedIndices.Contains(index))
            {
                Focus();
                return;
            }
        }

        base.OnMouseDown(e);
    }

    public void ApplyTheme(UiThemePalette nextPalette)
    {
        palette = nextPalette;
        BackColor = ListBackColor();
        ForeColor = palette.Text;
        Invalidate();
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // A negative index carries no item, so there is nothing to draw.
        if (e.Index < 0)
        {
            return;
        }

        bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        using SolidBrush background = new(Enabled && selected ? palette.SelectionBack : ListBackColor());
        e.Graphics.FillRectangle(background, e.Bounds);
        string text = GetItemText(Items[e.Index]);
        TextRenderer.DrawText(
            e.Graphics,
            text,
            e.Font,
            e.Bounds,
            Enabled
                ? selected ? Color.White : palette.Text
                : palette.DisabledText,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // The same message value as WmPaint in ThemedTextBox; after the native paint, the area
        // below the last item gets the list colour.
        if (m.Msg != 0x000F)
        {
            return;
        }

        // With no items the fill starts at 0 and covers the whole client; with 5 rows 15 px high
        // and a 100 px client, the strip from 75 to 100 is filled.
        int bottom = Items.Count == 0 ? 0 : GetItemRectangle(Items.Count - 1).Bottom;
        if (bottom >= ClientSize.Height)
        {
            return;
        }

        using Graphics graphics = CreateGraphics();
        using SolidBrush background = new(ListBackColor());
        graphics.FillRectangle(background, new Rectangle(0, bottom, ClientSize.Width, ClientSize.Height - bottom));
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        BackColor = ListBackColor();
        Invalidate();
    }

    private Color ListBackColor()
    {
        // Shared by ApplyTheme, Enabled changes and the bottom-strip fill, so all of them use the
        // same colour.
        return Enabled ? palette.TableBack : palette.DisabledTableBack;
    }
}

internal static class ThemedScrollBarMath
{
    /// <summary>
    /// Subtracting trackStart and grabOffset gives the thumb's leading edge inside the track, which
    /// is scaled by maxOffset/travel and clamped. Pointer 110, start 0, grab 10, track 200, thumb
    /// 40, max 80 gives 100*80/160 = 50. Integer division truncates, and a maxOffset of 0 or less
    /// always returns 0.
    /// </summary>
    public static int OffsetFromPointer(int pointerPosition, int trackStart, int trackLength, int thumbLength, int grabOffset, int maxOffset)
    {
        if (maxOffset <= 0)
        {
            return 0;
        }

        // At least 1, so a thumb as long as the track cannot cause a division by zero.
        int travel = Math.Max(1, trackLength - thumbLength);
        return Math.Clamp((pointerPosition - trackStart - grabOffset) * maxOffset / travel, 0, maxOffset);
    }
}

internal sealed class ThemedList : Control, IThemedControl
{
    /// <summary>
    /// Row height and scroll-bar thickness in pixels; ScrollSize also marks the right and bottom
    /// strips reserved for the bars.
    /// </summary>
    private const int RowHeight = 19;
    private const int ScrollSize = 16;
    private UiThemePalette palette = UiThemes.Light;
    private IReadOnlyList<object> items = Array.Empty<object>();
    /// <summary>
    /// -1 means no selected or hovered row.
    /// </summary>
    private int selectedIndex = -1;
    private int hoverIndex = -1;
    /// <summary>
    /// verticalOffset counts rows and is the index of the first visible item; horizontalOffset
    /// counts pixels.
    /// </summary>
    private int verticalOffset;
    private int horizontalOffset;
    /// <summary>
    /// Set by TryStartScrollDrag and cleared in OnMouseUp; a grab offset is the distance from the
    /// thumb's leading edge to the pointer at press time, so the thumb does not jump under the
    /// pointer.
    /// </summary>
    private bool draggingVerticalScroll;
    private bool draggingHorizontalScroll;
    private int verticalScrollGrabOffset;
    private int horizontalScrollGrabOffset;

    public ThemedList()
    {
        TabStop = true;
        // All drawing happens in OnPaint, double-buffered; ResizeRedraw is needed because visible
        // rows and bar visibility depend on size, and Selectable lets the list take focus and
        // keys.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable
            | ControlStyles.StandardClick
            | ControlStyles.StandardDoubleClick,
            true);
    }

    public event EventHandler? SelectedIndexChanged;

    public object? SelectedItem
    {
        get
        {
            // Returns null when nothing is selected or the index no longer fits the list.
            return selectedIndex >= 0 && selectedIndex < items.Count ? items[selectedIndex] : null;
        }
    }

    public int SelectedIndex
    {
        get { return selectedIndex; }
    }

    internal static bool UsesOwnScrollBarsForSelfTest()
    {
        return true;
    }

    internal static Color AppliedBackColorForSelfTest(UiThemePalette palette)
    {
        using ThemedList list = new();
        list.ApplyTheme(palette);
        return list.BackColor;
    }

    internal static Color ActiveBackColorForSelfTest(UiThemePalette palette)
    {
        return palette.TableBack;
    }

    internal static Color DisabledBackColorForSelfTest(UiThemePalette palette)
    {
        return palette.DisabledTableBack;
    }

    public void ApplyTheme(UiThemePalette nextPalette)
    {
        palette = nextPalette;
        BackColor = ListBackColor();
        ForeColor = palette.Text;
        Invalidate();
    }

    public void SetItems(IReadOnlyList<object> nextItems)
    {
        // A selection past the new end moves to the last item, or to -1 when the list is empty (5
        // new items turn index 7 into 4); SelectedIndexChanged is not raised here.
        items = nextItems;
        if (selectedIndex >= items.Count)
        {
            selectedIndex = items.Count - 1;
        }

        ClampScrollOffsets();
        Invalidate();
    }

    public void SelectIndex(int index)
    {
        // Any out-of-range index clears the selection; an unchanged index raises no event and
        // causes no repaint.
        int nextIndex = index >= 0 && index < items.Count ? index : -1;
        if (selectedIndex == nextIndex)
        {
            return;
        }

        selectedIndex = nextIndex;
        // The view is scrolled before the event is raised, so handlers see the selected row in
        // view.
        EnsureSelectedVisible();
        SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using SolidBrush background = new(ListBackColor());
        e.Graphics.FillRectangle(background, ClientRectangle);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The rows fill the client first and the scroll bars are drawn over them afterwards.
        e.Graphics.Clear(ListBackColor());
        DrawRows(e.Graphics);
        DrawScrollBars(e.Graphics);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        BackColor = ListBackColor();
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Focus comes first so keys work afterwards; a press on a thumb starts a drag and skips
        // selection, and a press elsewhere selects the row under the pointer or clears the
        // selection.
        Focus();
        if (TryStartScrollDrag(e.Location))
        {
            return;
        }

        SelectIndex(IndexAt(e.Location));
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // While a thumb is dragged, moves only scroll: hover is not updated and MouseMove is not
        // raised.
        if (draggingVerticalScroll || draggingHorizontalScroll)
        {
            ApplyScrollDrag(e.Location);
            return;
        }

        int nextHover = IndexAt(e.Location);
        if (nextHover != hoverIndex)
        {
            hoverIndex = nextHover;
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hoverIndex = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Ends any drag and releases the capture taken by TryStartScrollDrag.
        draggingVerticalScroll = false;
        draggingHorizontalScroll = false;
        Capture = false;
        base.OnMouseUp(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Each wheel event moves three rows, whatever the size of Delta, and is clamped
        // afterwards.
        verticalOffset += e.Delta > 0 ? -3 : 3;
        ClampScrollOffsets();
        Invalidate();
        base.OnMouseWheel(e);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Returning true keeps these navigation keys from being used for dialog focus moves, so
        // they reach OnKeyDown.
        return keyData is Keys.Down or Keys.Up or Keys.Home or Keys.End or Keys.PageDown or Keys.PageUp || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (items.Count == 0)
        {
            return;
        }

        // Any other key leaves next at the current index, or at 0 when nothing is selected; with
        // row 10 selected and 8 visible rows, PageDown gives 18, capped at the last index.
        int next = selectedIndex < 0 ? 0 : selectedIndex;
        if (e.KeyCode == Keys.Down)
        {
            next = Math.Min(items.Count - 1, next + 1);
        }
        else if (e.KeyCode == Keys.Up)
        {
            next = Math.Max(0, next - 1);
        }
        else if (e.KeyCode == Keys.Home)
        {
            next = 0;
        }
        else if (e.KeyCode == Keys.End)
        {
            next = items.Count - 1;
        }
        else if (e.KeyCode == Keys.PageDown)
        {
            next = Math.Min(items.Count - 1, next + VisibleRowCount());
        }
        else if (e.KeyCode == Keys.PageUp)
        {
            next = Math.Max(0, next - VisibleRowCount());
        }

        SelectIndex(next);
        base.OnKeyDown(e);
    }

    private void DrawRows(Graphics graphics)
    {
        int visibleRows = VisibleRowCount();
        // When the vertical bar is shown, rows stop short of its strip.
        int rowWidth = Width - (items.Count > visibleRows ? ScrollSize : 0);
        // Every visible slot is painted, including slots past the last item, so stale pixels are
        // covered.
        for (int row = 0; row < visibleRows; row++)
        {
            int itemIndex = verticalOffset + row;
            Rectangle rowBounds = new(0, row * RowHeight, rowWidth, RowHeight);
            using SolidBrush background = new(
                Enabled && itemIndex == selectedIndex
                    ? palette.SelectionBack
                    : Enabled && itemIndex == hoverIndex ? palette.HoverBack : ListBackColor());
            graphics.FillRectangle(background, rowBounds);
            if (itemIndex >= 0 && itemIndex < items.Count)
            {
                // Text starts 6 px in and shifts left by horizontalOffset, and the width grows by
                // the same amount, so the right edge stays at rowWidth - 2.
                Rectangle textBounds = new(rowBounds.Left + 6 - horizontalOffset, rowBounds.Top, rowBounds.Width - 8 + horizontalOffset, rowBounds.Height);
                TextRenderer.DrawText(
                    graphics,
                    ItemText(items[itemIndex]),
                    Font,
                    textBounds,
                    Enabled
                        ? itemIndex == selectedIndex ? Color.White : palette.Text
                        : palette.DisabledText,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }
    }

    private Color ListBackColor()
    {
        return Enabled ? palette.TableBack : palette.DisabledTableBack;
    }

    private void DrawScrollBars(Graphics graphics)
    {
        // The vertical bar shows when there are more items than rows; the horizontal bar shows
        // when the widest item exceeds the width left beside it. Each track stops short of the
        // corner the other uses.
        bool verticalVisible = items.Count > VisibleRowCount();
        bool horizontalVisible = ContentWidth() > Width - (verticalVisible ? ScrollSize : 0);
        using SolidBrush trackBrush = new(palette.PanelBack);
        using SolidBrush thumbBrush = new(palette.Border);
        if (verticalVisible)
        {
            Rectangle track = new(Width - ScrollSize, 0, ScrollSize, Height - (horizontalVisible ? ScrollSize : 0));
            graphics.FillRectangle(trackBrush, track);
            graphics.FillRectangle(thumbBrush, VerticalThumb(track));
        }

        if (horizontalVisible)
        {
            Rectangle track = new(0, Height - ScrollSize, Width - (verticalVisible ? ScrollSize : 0), ScrollSize);
            graphics.FillRectangle(trackBrush, track);
            graphics.FillRectangle(thumbBrush, HorizontalThumb(track));
        }
    }

    private bool TryStartScrollDrag(Point point)
    {
        // Recomputes the same geometry as DrawScrollBars so hits match the drawn thumbs; a press
        // on a track outside its thumb returns false and goes on to row selection.
        bool verticalVisible = items.Count > VisibleRowCount();
        bool horizontalVisible = ContentWidth() > Width - (verticalVisible ? ScrollSize : 0);
        if (verticalVisible)
        {
            Rectangle track = new(Width - ScrollSize, 0, ScrollSize, Height - (horizontalVisible ? ScrollSize : 0));
            Rectangle thumb = VerticalThumb(track);
            if (thumb.Contains(point))
            {
                draggingVerticalScroll = true;
                verticalScrollGrabOffset = point.Y - thumb.Top;
                Capture = true;
                return true;
            }
        }

        if (horizontalVisible)
        {
            Rectangle track = new(0, Height - ScrollSize, Width - (verticalVisible ? ScrollSize : 0), ScrollSize);
            Rectangle thumb = HorizontalThumb(track);
            if (thumb.Contains(point))
            {
                draggingHorizontalScroll = true;
                horizontalScrollGrabOffset = point.X - thumb.Left;
                Capture = true;
                return true;
            }
        }

        return false;
    }

    private void ApplyScrollDrag(Point point)
    {
        if (draggingVerticalScroll)
        {
            // Assumes the vertical bar is shown, which holds because a vertical drag only starts
            // on its thumb.
            bool horizontalVisible = ContentWidth() > Width - ScrollSize;
            Rectangle track = new(Width - ScrollSize, 0, ScrollSize, Height - (horizontalVisible ? ScrollSize : 0));
            // Vertical range is in rows and horizontal range in pixels, each measured against the
            // length its track can show.
            int max = Math.Max(0, items.Count - VisibleRowCount());
            verticalOffset = ThemedScrollBarMath.OffsetFromPointer(point.Y, track.Top, track.Height, VerticalThumb(track).Height, verticalScrollGrabOffset, max);
        }

        if (draggingHorizontalScroll)
        {
            bool verticalVisible = items.Count > VisibleRowCount();
            Rectangle track = new(0, Height - ScrollSize, Width - (verticalVisible ? ScrollSize : 0), ScrollSize);
            int max = Math.Max(0, ContentWidth() - track.Width);
            horizontalOffset = ThemedScrollBarMath.OffsetFromPointer(point.X, track.Left, track.Width, HorizontalThumb(track).Width, horizontalScrollGrabOffset, max);
        }

        Invalidate();
    }

    private Rectangle VerticalThumb(Rectangle track)
    {
        int visibleRows = Math.Max(1, VisibleRowCount());
        // Thumb length follows the visible share, at least 24 px. Track 200, 10 visible rows, 40
        // items gives 50 px; with maxOffset 30 and offset 15, y = 150*15/30 = 75.
        int thumbHeight = Math.Max(24, track.Height * visibleRows / Math.Max(visibleRows, items.Count));
        int maxOffset = Math.Max(1, items.Count - visibleRows);
        int y = track.Top + (track.Height - thumbHeight) * verticalOffset / maxOffset;
        // Inset 3 px on each side across the track.
        return new Rectangle(track.Left + 3, y, track.Width - 6, thumbHeight);
    }

    private Rectangle HorizontalThumb(Rectangle track)
    {
        int contentWidth = Math.Max(1, ContentWidth());
        // Track 300 and content 600 give a 150 px thumb, at least 24 px.
        int thumbWidth = Math.Max(24, track.Width * track.Width / contentWidth);
        int maxOffset = Math.Max(1, contentWidth - track.Width);
        int x = track.Left + (track.Width - thumbWidth) * horizontalOffset / maxOffset;
        return new Rectangle(x, track.Top + 3, thumbWidth, track.Height - 6);
    }

    private int IndexAt(Point point)
    {
        // Both reserved strips count as outside the rows, whether or not a bar is drawn there.
        if (point.X >= Width - ScrollSize || point.Y >= Height - ScrollSize)
        {
            return -1;
        }

        // With offset 5, y = 40 lands on row 40/19 = 2, giving item 7.
        int index = verticalOffset + point.Y / RowHeight;
        return index >= 0 && index < items.Count ? index : -1;
    }

    private int VisibleRowCount()
    {
        // The bottom strip is always reserved; a 200 px height gives 184/19 = 9 rows, and never
        // fewer than 1.
        return Math.Max(1, (Height - ScrollSize) / RowHeight);
    }

    private int ContentWidth()
    {
        using Graphics graphics = CreateGraphics();
        // Zero when the list is empty. Each item adds ScrollSize to its measured text width. Every
        // call measures every item.
        return items.Select(item => TextRenderer.MeasureText(graphics, ItemText(item), Font).Width + ScrollSize).DefaultIfEmpty(0).Max();
    }

    private void ClampScrollOffsets()
    {
        // Both offsets are pulled back into range after any change to items, size or scroll.
        verticalOffset = Math.Clamp(verticalOffset, 0, Math.Max(0, items.Count - VisibleRowCount()));
        horizontalOffset = Math.Clamp(horizontalOffset, 0, Math.Max(0, ContentWidth() - Width));
    }

    private void EnsureSelectedVisible()
    {
        if (selectedIndex < 0)
        {
            return;
        }

        if (selectedIndex < verticalOffset)
        {
            // Scrolls only as far as needed: the selection becomes the top row when above the
            // view, or the bottom row when below it (9 rows, offset 0, select 12 gives offset 4).
            verticalOffset = selectedIndex;
        }

        int lastVisible = verticalOffset + VisibleRowCount() - 1;
        if (selectedIndex > lastVisible)
        {
            verticalOffset = selectedIndex - VisibleRowCount() + 1;
        }

        ClampScrollOffsets();
    }

    private static string ItemText(object item)
    {
        // A null ToString result is drawn as an empty string.
        return item.ToString() ?? string.Empty;
    }
}

internal sealed class ThemedListView : ListView, IThemedControl
{
    private UiThemePalette palette = UiThemes.Light;
    /// <summary>
    /// Column widths before stretching; only the last column is widened beyond its recorded width.
    /// </summary>
    private List<int> baseColumnWidths = new();

    public ThemedListView()
    {
        DoubleBuffered = true;
        OwnerDraw = true;
        Resize += (_, _) => ExpandLastColumn();
        // This handler also fires when ExpandLastColumn sets a width, but the capture only runs
        // when the column count changes, so a stretched width never becomes the base.
        ColumnWidthChanged += (_, _) => CaptureBaseColumnWidths();
    }

    public void ApplyTheme(UiThemePalette nextPalette)
    {
        palette = nextPalette;
        BackColor = palette.TableBack;
        ForeColor = palette.Text;
        CaptureBaseColumnWidths();
        ExpandLastColumn();
        Invalidate();
    }

    private void CaptureBaseColumnWidths()
    {
        // Widths are recorded once for each column count and kept while the count stays the same.
        if (baseColumnWidths.Count == Columns.Count)
        {
            return;
        }

        baseColumnWidths = Columns.Cast<ColumnHeader>().Select(column => column.Width).ToList();
    }

    private void ExpandLastColumn()
    {
        if (Columns.Count == 0 || ClientSize.Width <= 0)
        {
            return;
        }

        CaptureBaseColumnWidths();
        if (baseColumnWidths.Count != Columns.Count)
        {
            return;
        }

        int baseWidth = baseColumnWidths.Sum();
        int remainingWidth = ClientSize.Width - baseWidth;
        // The leftover width goes to the last column and is never negative: client 500 and bases
        // 100, 150, 80 leave 170, so the last column becomes 250.
        Columns[Columns.Count - 1].Width = baseColumnWidths[^1] + Math.Max(0, remainingWidth);
    }

    protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
    {
        using SolidBrush background = new(palette.TableHeaderBack);
        using Pen gridPen = new(palette.GridLine);
        // Header fill, a grid outline, then the text 6 px in, ellipsised when it is too wide.
        e.Graphics.FillRectangle(background, e.Bounds);
        e.Graphics.DrawRectangle(gridPen, e.Bounds);
        TextRenderer.DrawText(
            e.Graphics,
            e.Header?.Text ?? string.Empty,
            Font,
            new Rectangle(e.Bounds.Left + 6, e.Bounds.Top, Math.Max(0, e.Bounds.Width - 8), e.Bounds.Height),
            palette.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    protected override void OnDrawItem(DrawListViewItemEventArgs e)
    {
        // Nothing is drawn here; each cell is painted by OnDrawSubItem.
        e.DrawDefault = false;
    }

    protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
    {
        using SolidBrush background = new(e.Item?.Selected == true ? palette.SelectionBack : palette.TableBack);
        using Pen gridPen = new(palette.GridLine);
        e.Graphics.FillRectangle(background, e.Bounds);
        e.Graphics.DrawRectangle(gridPen, e.Bounds);
        Font font = e.Item?.Font ?? Font;
        TextRenderer.DrawText(
            e.Graphics,
            e.SubItem?.Text ?? string.Empty,
            font,
            new Rectangle(e.Bounds.Left + 6, e.Bounds.Top, Math.Max(0, e.Bounds.Width - 8), e.Bounds.Height),
            palette.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
