/*
 * A combo box that paints both its dropdown entries and its closed face from the current palette.
 * ApplyTheme and OnEnabledChanged store the colors and invalidate. OnDrawItem paints each list
 * entry, and WndProc paints over the base rendering of the closed box. All of them share the
 * palette field and FieldBackColor, which swaps to the disabled surface when Enabled is false.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Jalvirio.UI;

internal sealed class ThemedComboBox : ComboBox, IThemedControl
{
    private const int HeaderTextVerticalOffset = -2;
    /// <summary>
    /// Light is used until ApplyTheme supplies a palette.
    /// </summary>
    private UiThemePalette palette = UiThemes.Light;

    public ThemedComboBox()
    {
        // OwnerDrawFixed is what makes the control raise OnDrawItem, and DropDownList keeps the
        // face non-editable so WndProc can paint Text itself.
        DrawMode = DrawMode.OwnerDrawFixed;
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
    }

    public void ApplyTheme(UiThemePalette nextPalette)
    {
        palette = nextPalette;
        BackColor = FieldBackColor();
        ForeColor = Enabled ? palette.Text : palette.DisabledText;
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

    internal static bool DrawsButtonDividerForSelfTest(bool enabled)
    {
        // Mirrors the Enabled check in WndProc that decides whether the divider is drawn.
        return enabled;
    }

    internal static Color SelectedTextColorForSelfTest(UiThemePalette palette)
    {
        return SelectedTextColor(palette);
    }

    internal static int HeaderTextVerticalOffsetForSelfTest()
    {
        return HeaderTextVerticalOffset;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // A negative index means there is no item to draw, so nothing is painted.
        if (e.Index < 0)
        {
            return;
        }

        // Items marked with IThemedComboBoxDisabledItem never get the selection fill and use muted
        // text.
        bool disabled = Items[e.Index] is IThemedComboBoxDisabledItem;
        bool selected = !disabled && (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        using SolidBrush brush = new(selected ? palette.SelectionBack : FieldBackColor());
        e.Graphics.FillRectangle(brush, e.Bounds);

        string text = GetItemText(Items[e.Index]);
        Color textColor = disabled ? palette.MutedText : selected ? SelectedTextColor(palette) : palette.Text;
        TextRenderer.DrawText(e.Graphics, text, Font, e.Bounds, textColor,
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// The palette is not consulted, so selected text is white in every theme.
    /// </summary>
    private static Color SelectedTextColor(UiThemePalette palette)
    {
        return Color.White;
    }

    protected override void WndProc(ref Message m)
    {
        // The base control paints first, and everything below paints over it on WM_PAINT and
        // WM_NCPAINT.
        base.WndProc(ref m);
        if (m.Msg == 0xF || m.Msg == 0x85)
        {
            using Graphics graphics = CreateGraphics();
            bool focused = Enabled && Focused;
            Color surfaceColor = FieldBackColor();
            // For Width 120, the text area spans x 3 to 100, the button spans x 102 to 119, and
            // the divider falls at x 101.
            Rectangle textRect = new(3, HeaderTextVerticalOffset, Math.Max(0, Width - 23), Height);
            Rectangle buttonRect = new(Math.Max(0, Width - 18), 1, 17, Math.Max(0, Height - 2));
            using SolidBrush selectedFill = new(focused ? palette.SelectionBack : surfaceColor);
            graphics.FillRectangle(selectedFill, new Rectangle(1, 1, Math.Max(0, Width - 2), Math.Max(0, Height - 2)));
            TextRenderer.DrawText(
                graphics,
                Text,
                Font,
                textRect,
                focused ? SelectedTextColor(palette) : Enabled ? palette.Text : palette.DisabledText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            using SolidBrush buttonFill = new(surfaceColor);
            graphics.FillRectangle(buttonFill, buttonRect);
            using Pen border = new(palette.Border);
            // An enabled box draws a divider in the gap between the text and the arrow button.
            if (Enabled)
            {
                graphics.DrawLine(border, buttonRect.Left - 1, 1, buttonRect.Left - 1, Height - 2);
            }

            // With Height 21 the button is 19 tall from y 1, so centerY is 10 and the arrow spans
            // y 8 to 13.
            int centerX = buttonRect.Left + (buttonRect.Width / 2);
            int centerY = buttonRect.Top + (buttonRect.Height / 2);
            using SolidBrush arrow = new(Enabled ? palette.Text : palette.DisabledText);
            graphics.FillPolygon(arrow,
            [
                new Point(centerX - 4, centerY - 2),
                new Point(centerX + 4, centerY - 2),
                new Point(centerX, centerY + 3)
            ]);
            // The outer border is drawn last so the fills above cannot cover it.
            graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // Colors are re-read because the enabled and disabled states use different palette
        // entries.
        BackColor = FieldBackColor();
        ForeColor = Enabled ? palette.Text : palette.DisabledText;
        Invalidate();
    }

    private Color FieldBackColor()
    {
        return Enabled ? palette.FieldBack : palette.DisabledFieldBack;
    }
}
