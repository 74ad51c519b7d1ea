namespace Jalvirio.UI;

sealed partial class SettingsForm
{
    /// <summary>
    /// The footer line "Порядок применения правил: 1) …": each section title is drawn in its
    /// section colour and the rest of the text in the theme's text colour.
    /// </summary>
    private sealed class ExclusionPriorityLabel : Control, IThemedControl
    {
        private const TextFormatFlags SegmentFormat = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        private IReadOnlyList<ExclusionPrioritySegment> segments = [];
        private UiThemePalette palette = UiThemes.Light;

        public ExclusionPriorityLabel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public void SetActions(IReadOnlyList<string> actions)
        {
            segments = BuildExclusionPrioritySegments(actions);
            // Text holds the whole line, so it reads the same as BuildExclusionPriorityText.
            Text = string.Concat(segments.Select(segment => segment.Text));
            UpdateAutoSize();
            Invalidate();
        }

        public void ApplyTheme(UiThemePalette nextPalette)
        {
            palette = nextPalette;
            BackColor = palette.PanelBack;
            ForeColor = palette.Text;
            Invalidate();
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // The measured height keeps the descenders, which Font.Height may cut off.
            var size = TextRenderer.MeasureText(Text, Font, Size.Empty, SegmentFormat);
            return new Size(size.Width, Math.Max(Font.Height, size.Height));
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            UpdateAutoSize();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            var prefix = string.Empty;
            foreach (var segment in segments)
            {
                // A segment starts where the text before it ends. It is measured together with
                // that text, because a measure of the prefix alone may drop its trailing spaces.
                prefix += segment.Text;
                var left = TextWidth(prefix) - TextWidth(segment.Text);
                var color = segment.Action is null ? palette.Text : ExclusionSectionColor(segment.Action);
                TextRenderer.DrawText(e.Graphics, segment.Text, Font, new Point(left, 0), color, SegmentFormat);
            }
        }

        private int TextWidth(string text)
        {
            return text.Length == 0 ? 0 : TextRenderer.MeasureText(text, Font, Size.Empty, SegmentFormat).Width;
        }

        private void UpdateAutoSize()
        {
            // Layout panels size an AutoSize control from GetPreferredSize; setting the size here
            // also makes the parent lay out again when the order changes.
            if (AutoSize)
            {
                Size = GetPreferredSize(Size.Empty);
            }
        }
    }

    private sealed record ExclusionPrioritySegment(string Text, string? Action);

    /// <summary>
    /// One section of the scheme editor. While order editing is on, it shows a dashed outline in
    /// its section colour.
    /// </summary>
    private sealed class ExclusionRuleGroupPanel : ThemedPanel
    {
        private Color outlineColor;
        private bool outlineVisible;

        public Color OutlineColor
        {
            get => outlineColor;
            set
            {
                outlineColor = value;
                Invalidate();
            }
        }

        public Control? Header { get; set; }

        public bool OutlineVisible
        {
            get => outlineVisible;
            set
            {
                outlineVisible = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Keeps a 1-pixel ring free around the content and paints the outline there, in the panel
        /// itself. A transparent control laid over the section would take the mouse input of the
        /// lists and buttons under it and repaint badly, so none is used.
        /// </summary>
        public void CreateBorderOverlay()
        {
            Padding = new Padding(1);
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!OutlineVisible)
            {
                return;
            }

            using var pen = CreateExclusionSectionOutlinePen(OutlineColor);
            e.Graphics.DrawRectangle(pen, CalculateExclusionSectionOutlineDrawBounds(ClientSize));
        }
    }

    /// <summary>
    /// The title strip of a section and the handle that drags it. A bar in the section colour at
    /// the left ties it to the outline and to the title in the order line.
    /// </summary>
    private sealed class ExclusionRuleGroupHeader : Control, IThemedControl
    {
        private const int ColorBarWidth = 4;
        private readonly string action;
        private UiThemePalette palette = UiThemes.Light;

        public ExclusionRuleGroupHeader(string action, string title)
        {
            this.action = action;
            Text = title;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public void ApplyTheme(UiThemePalette nextPalette)
        {
            palette = nextPalette;
            BackColor = palette.TableHeaderBack;
            ForeColor = palette.Text;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            using var bar = new SolidBrush(ExclusionSectionColor(action));
            e.Graphics.FillRectangle(bar, 0, 0, ColorBarWidth, Height);
            var textBounds = new Rectangle(ColorBarWidth + 6, 0, Math.Max(0, Width - ColorBarWidth - 8), Height);
            TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, palette.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Stands in for the dragged section, which is hidden meanwhile: a dashed outline of the
    /// section with the line under its header and the title above that line. Its colours are the
    /// form's, which it inherits as its parent.
    /// </summary>
    private sealed class ExclusionSectionDragOutline : Control
    {
        private readonly string action;
        private readonly int headerHeight;

        public ExclusionSectionDragOutline(string action, string title, int headerHeight)
        {
            this.action = action;
            this.headerHeight = headerHeight;
            Text = title;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            var outline = CalculateExclusionSectionOutlineDrawBounds(Size);
            var body = CalculateExclusionSectionMergedOutlineBounds(outline, headerHeight);
            using var pen = CreateExclusionSectionOutlinePen(ExclusionSectionColor(action));
            // Header and body share the outline's sides, so only the line between them is drawn
            // on top of the outer rectangle.
            e.Graphics.DrawRectangle(pen, outline);
            e.Graphics.DrawLine(pen, body.Left, body.Top, body.Right, body.Top);
            var titleBounds = new Rectangle(10, 0, Math.Max(0, Width - 12), body.Top);
            TextRenderer.DrawText(e.Graphics, Text, Font, titleBounds, ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Sees the mouse messages of the whole application before their controls do, so a press
    /// anywhere on a section can start a drag while order editing is on.
    /// </summary>
    private sealed class ExclusionSectionMouseFilter : IMessageFilter
    {
        private readonly SettingsForm form;

        public ExclusionSectionMouseFilter(SettingsForm form)
        {
            this.form = form;
        }

        public bool PreFilterMessage(ref Message m) => form.HandleExclusionSectionMouseMessage(m);
    }

    private sealed record ExclusionSectionHit(Panel Panel, TableLayoutPanel Grid, string Action);

    /// <summary>
    /// A button that stays pressed while Checked. The mouse switches it as
    /// CalculateOrderButtonState decides; a click without the mouse (keyboard, PerformClick)
    /// flips it.
    /// </summary>
    private sealed class ToggleThemedButton : ThemedButton
    {
        private UiThemePalette palette = UiThemes.Light;
        private bool isChecked;
        private bool pressedWhileChecked;
        private bool mouseClick;

        public event EventHandler? CheckedChanged;

        public bool Checked
        {
            get => isChecked;
            set
            {
                // Only a real change is raised, so a handler that sets Checked to the value it
                // was given does not call itself again.
                if (isChecked == value)
                {
                    return;
                }

                isChecked = value;
                ApplyCheckedColors();
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override void ApplyTheme(UiThemePalette nextPalette)
        {
            palette = nextPalette;
            base.ApplyTheme(palette);
            ApplyCheckedColors();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Only a press that finds the toggle already on may turn it off on release; the
                // press that turns it on must not undo itself.
                pressedWhileChecked = Checked;
                Checked = CalculateOrderButtonState(Checked, mouseDown: true, mouseUpInside: false);
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (pressedWhileChecked)
                {
                    Checked = CalculateOrderButtonState(Checked, mouseDown: false, mouseUpInside: ClientRectangle.Contains(e.Location));
                }

                pressedWhileChecked = false;
                mouseClick = true;
            }

            base.OnMouseUp(e);
            mouseClick = false;
        }

        protected override void OnClick(EventArgs e)
        {
            // The base mouse-up raises Click too; that click has already been handled above.
            if (!mouseClick)
            {
                Checked = !Checked;
            }

            base.OnClick(e);
        }

        private void ApplyCheckedColors()
        {
            BackColor = Checked ? palette.SelectionBack : palette.FieldBack;
            ForeColor = Checked ? Color.White : palette.Text;
            FlatAppearance.MouseOverBackColor = Checked ? palette.SelectionBack : palette.HoverBack;
        }
    }

    private sealed class LegacyListThemeState
    {
        public UiThemePalette Palette { get; init; } = UiThemes.Light;
    }
}
