namespace Jalvirio.UI;

/// <summary>
/// Элемент выпадающего списка, который нельзя выбрать; ThemedComboBox рисует его приглушённым.
/// </summary>
internal interface IThemedComboBoxDisabledItem
{
}

/// <summary>
/// Base of the program's windows: every window carries the application icon.
/// </summary>
internal class ThemedForm : Form
{
    public ThemedForm()
    {
        Icon = AppWindowIcon.CreateWindowIcon();
    }
}

/// <summary>
/// Themes a plain dialog that is built from a stock Form: icon, window colours and the whole
/// control tree.
/// </summary>
internal static class ThemedWindow
{
    public static void Apply(Form form, UiThemePalette palette)
    {
        form.Icon = AppWindowIcon.CreateWindowIcon();
        ThemedPanel.ThemeControlTree(form, palette);
    }
}

internal class ThemedPanel : Panel, IThemedControl
{
    public virtual void ApplyTheme(UiThemePalette palette)
    {
        BackColor = palette.PanelBack;
        ForeColor = palette.Text;
        ThemeChildren(this, palette);
    }

    /// <summary>
    /// Themed controls theme themselves and their own children; forms, tab pages and plain
    /// containers take the window or panel colours and pass the palette on to their children.
    /// </summary>
    public static void ThemeControlTree(Control control, UiThemePalette palette)
    {
        if (control is IThemedControl themed)
        {
            themed.ApplyTheme(palette);
            return;
        }

        if (control is Form)
        {
            control.BackColor = palette.WindowBack;
            control.ForeColor = palette.Text;
        }
        else if (control is TabPage or Panel or GroupBox or UserControl)
        {
            control.BackColor = palette.PanelBack;
            control.ForeColor = palette.Text;
        }

        ThemeChildren(control, palette);
    }

    internal static void ThemeChildren(Control control, UiThemePalette palette)
    {
        foreach (Control child in control.Controls)
        {
            ThemeControlTree(child, palette);
        }
    }
}

internal sealed class ThemedTableLayoutPanel : TableLayoutPanel, IThemedControl
{
    public void ApplyTheme(UiThemePalette palette)
    {
        BackColor = palette.PanelBack;
        ForeColor = palette.Text;
        ThemedPanel.ThemeChildren(this, palette);
    }
}

internal sealed class ThemedFlowLayoutPanel : FlowLayoutPanel, IThemedControl
{
    public void ApplyTheme(UiThemePalette palette)
    {
        BackColor = palette.PanelBack;
        ForeColor = palette.Text;
        ThemedPanel.ThemeChildren(this, palette);
    }
}

internal sealed class ThemedLabel : Label, IThemedControl
{
    public void ApplyTheme(UiThemePalette palette)
    {
        BackColor = Color.Transparent;
        ForeColor = palette.Text;
    }
}

internal class ThemedButton : Button, IThemedControl
{
    public ThemedButton()
    {
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
    }

    public virtual void ApplyTheme(UiThemePalette palette)
    {
        BackColor = palette.FieldBack;
        ForeColor = palette.Text;
        FlatAppearance.BorderColor = palette.Border;
        FlatAppearance.MouseOverBackColor = palette.HoverBack;
    }
}

internal sealed class ThemedCheckBox : CheckBox, IThemedControl
{
    public void ApplyTheme(UiThemePalette palette)
    {
        BackColor = Color.Transparent;
        ForeColor = palette.Text;
    }
}

internal sealed class ThemedRadioButton : RadioButton, IThemedControl
{
    public void ApplyTheme(UiThemePalette palette)
    {
        BackColor = Color.Transparent;
        ForeColor = palette.Text;
    }
}
