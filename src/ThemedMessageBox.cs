/*
 * Builds and shows a modal dialog in the saved theme instead of the system message box. A
 * two-column layout holds an optional system icon, the wrapped text and a right-aligned button
 * row. ButtonsFor turns the MessageBoxButtons value into captioned buttons with their
 * DialogResult. The accept and cancel buttons are then chosen, the whole control tree is themed,
 * and the ShowDialog result is returned. The theme is read again from UiPreferencesStore on every
 * call.
 */
namespace Jalvirio.UI;

/// <summary>
/// Message box in the saved theme, in place of the system one, which ignores the theme.
/// </summary>
internal static class ThemedMessageBox
{
    /// <summary>
    /// Without an owner the box is centred on the screen and shown without a parent window.
    /// </summary>
    public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        using var form = new ThemedForm
        {
            Text = caption,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        var layout = new ThemedTableLayoutPanel { AutoSize = true, ColumnCount = 2, RowCount = 2, Padding = new Padding(12) };
        Icon? systemIcon = SystemIconFor(icon);
        if (systemIcon is not null)
        {
            // Without an icon, column 0 stays empty and the text still sits in column 1.
            layout.Controls.Add(new PictureBox { Image = systemIcon.ToBitmap(), Size = new Size(32, 32), Margin = new Padding(0, 0, 12, 0) }, 0, 0);
        }

        // A maximum width of 480 with height 0 makes the auto-sized label wrap long text instead
        // of widening the box.
        layout.Controls.Add(new ThemedLabel { AutoSize = true, MaximumSize = new Size(480, 0), Text = text, Margin = new Padding(0, 8, 0, 12) }, 1, 0);
        var buttonRow = new ThemedFlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        List<ThemedButton> created = ButtonsFor(buttons).Select(spec => new ThemedButton { Text = spec.Text, DialogResult = spec.Result, Width = 90 }).ToList();
        buttonRow.Controls.AddRange(created.ToArray());
        layout.Controls.Add(buttonRow, 1, 1);
        form.Controls.Add(layout);
        int defaultIndex = defaultButton switch
        {
            MessageBoxDefaultButton.Button2 => 1,
            MessageBoxDefaultButton.Button3 => 2,
            _ => 0
        };
        // The default index is clamped to the created buttons: Button3 with YesNo gives
        // Math.Min(2, 1) = 1, the "Нет" button.
        form.AcceptButton = created[Math.Min(defaultIndex, created.Count - 1)];
        // Closing the box answers as its last button: Cancel, No, or OK when OK is the only one.
        form.CancelButton = created[^1];
        // This runs after every control is added, so the tree walk reaches them all.
        ThemedWindow.Apply(form, UiThemes.Get(UiPreferencesStore.Load().Theme));
        form.ActiveControl = (Control)form.AcceptButton;
        return owner is null ? form.ShowDialog() : form.ShowDialog(owner);
    }

    private static IReadOnlyList<(string Text, DialogResult Result)> ButtonsFor(MessageBoxButtons buttons)
    {
        // Any other value, such as AbortRetryIgnore, falls back to a single OK button, so the list
        // is never empty.
        return buttons switch
        {
            MessageBoxButtons.OKCancel => [("OK", DialogResult.OK), ("Отмена", DialogResult.Cancel)],
            MessageBoxButtons.YesNo => [("Да", DialogResult.Yes), ("Нет", DialogResult.No)],
            MessageBoxButtons.YesNoCancel => [("Да", DialogResult.Yes), ("Нет", DialogResult.No), ("Отмена", DialogResult.Cancel)],
            _ => [("OK", DialogResult.OK)]
        };
    }

    private static Icon? SystemIconFor(MessageBoxIcon icon)
    {
        return icon switch
        {
            MessageBoxIcon.Error => SystemIcons.Error,
            MessageBoxIcon.Warning => SystemIcons.Warning,
            MessageBoxIcon.Question => SystemIcons.Question,
            MessageBoxIcon.Information => SystemIcons.Information,
            _ => null
        };
    }
}
