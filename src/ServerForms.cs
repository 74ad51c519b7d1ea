using System.Globalization;

namespace Jalvirio.UI;

/// <summary>
/// One server of the GetServers reply, as the servers table and the selector combo show it. The
/// row layout is [id, name, acronym, host, port, user, prepared ("да"/"нет")].
/// </summary>
internal sealed class ServerListItem
{
    private readonly ServerInfo server;

    private ServerListItem(ServerInfo server)
    {
        this.server = server;
    }

    public int Id => server.Id;

    public string DisplayName => SettingsForm.BuildServerDisplayName(server.Name, server.Host);

    /// <summary>
    /// Cell texts in the column order of the servers table.
    /// </summary>
    public IReadOnlyList<string> Values =>
    [
        server.Name,
        server.Host,
        server.Port.ToString(CultureInfo.InvariantCulture),
        server.User,
        server.Acronym,
        server.Prepared ? "да" : "нет"
    ];

    public bool IsPrepared => server.Prepared;

    /// <summary>
    /// A row that is too short or has no numeric id or port cannot stand for a server and gives
    /// null, so the caller skips it.
    /// </summary>
    public static ServerListItem? FromRow(ControlTableRow row)
    {
        List<string> values = row.Values;
        if (values.Count < 7 ||
            !int.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ||
            !int.TryParse(values[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
        {
            return null;
        }

        return new ServerListItem(new ServerInfo
        {
            Id = id,
            Name = values[1],
            Acronym = values[2],
            Host = values[3],
            Port = port,
            User = values[5],
            Prepared = string.Equals(values[6], "да", StringComparison.OrdinalIgnoreCase)
        });
    }

    public ServerInfo ToServerInfo()
    {
        return new ServerInfo
        {
            Id = server.Id,
            Name = server.Name,
            Acronym = server.Acronym,
            Host = server.Host,
            Port = server.Port,
            User = server.User,
            Prepared = server.Prepared
        };
    }

    public override string ToString() => DisplayName;
}

/// <summary>
/// Adds a server (null) or edits one; the edited server keeps its id and prepared state.
/// </summary>
internal sealed class ServerEditForm : ThemedForm
{
    private readonly ServerInfo? source;
    private readonly ThemedTextBox nameBox;
    private readonly ThemedTextBox acronymBox;
    private readonly ThemedTextBox hostBox;
    private readonly ThemedTextBox portBox;
    private readonly ThemedTextBox userBox;

    public ServerEditForm(ServerInfo? server, UiThemePalette palette)
    {
        source = server;
        ServerInfo shown = server ?? new ServerInfo();
        Text = server is null ? "Добавление сервера" : "Изменение сервера";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ThemedTableLayoutPanel layout = new() { AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
        nameBox = AddField(layout, "Название:", shown.Name);
        acronymBox = AddField(layout, "Сокращение:", shown.Acronym);
        hostBox = AddField(layout, "Адрес:", shown.Host);
        portBox = AddField(layout, "Порт:", shown.Port.ToString(CultureInfo.InvariantCulture));
        userBox = AddField(layout, "Пользователь:", shown.User);
        ThemedButton okButton = new() { Text = "OK", Width = 90 };
        ThemedButton cancelButton = new() { Text = "Отмена", Width = 90, DialogResult = DialogResult.Cancel };
        // The dialog closes with OK only once the port is a number; the service checks the rest.
        okButton.Click += (_, _) =>
        {
            if (TryReadPort(out _))
            {
                DialogResult = DialogResult.OK;
                return;
            }

            ThemedMessageBox.Show(this, "Порт должен быть числом от 1 до 65535.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        ThemedFlowLayoutPanel buttons = new() { AutoSize = true, Anchor = AnchorStyles.Right, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        buttons.Controls.Add(okButton);
        buttons.Controls.Add(cancelButton);
        layout.Controls.Add(buttons, 1, layout.RowCount++);
        Controls.Add(layout);
        AcceptButton = okButton;
        CancelButton = cancelButton;
        ThemedWindow.Apply(this, palette);
    }

    public ServerInfo Server => new()
    {
        Id = source?.Id ?? 0,
        Name = nameBox.Text.Trim(),
        Acronym = acronymBox.Text.Trim(),
        Host = hostBox.Text.Trim(),
        Port = TryReadPort(out int port) ? port : 0,
        User = userBox.Text.Trim(),
        Prepared = source?.Prepared ?? false
    };

    private bool TryReadPort(out int port)
    {
        return int.TryParse(portBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) && port is >= 1 and <= 65535;
    }

    private static ThemedTextBox AddField(ThemedTableLayoutPanel layout, string caption, string value)
    {
        int row = layout.RowCount++;
        layout.Controls.Add(new ThemedLabel { AutoSize = true, Margin = new Padding(0, 6, 8, 0), Text = caption }, 0, row);
        ThemedTextBox box = new() { Width = 280, Text = value };
        layout.Controls.Add(box, 1, row);
        return box;
    }
}

/// <summary>
/// Asks for the password of a server that the service cannot reach by key.
/// </summary>
internal sealed class PasswordPromptForm : ThemedForm
{
    private readonly ThemedTextBox passwordBox;

    public PasswordPromptForm(string displayName, UiThemePalette palette)
    {
        Text = "Пароль сервера";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ThemedTableLayoutPanel layout = new() { AutoSize = true, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
        layout.Controls.Add(new ThemedLabel { AutoSize = true, MaximumSize = new Size(360, 0), Margin = new Padding(0, 0, 0, 6), Text = "Пароль для сервера " + displayName + ":" }, 0, 0);
        passwordBox = new ThemedTextBox { Width = 360, UseSystemPasswordChar = true };
        layout.Controls.Add(passwordBox, 0, 1);
        ThemedButton okButton = new() { Text = "OK", Width = 90, DialogResult = DialogResult.OK };
        ThemedButton cancelButton = new() { Text = "Отмена", Width = 90, DialogResult = DialogResult.Cancel };
        ThemedFlowLayoutPanel buttons = new() { AutoSize = true, Anchor = AnchorStyles.Right, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        buttons.Controls.Add(okButton);
        buttons.Controls.Add(cancelButton);
        layout.Controls.Add(buttons, 0, 2);
        Controls.Add(layout);
        AcceptButton = okButton;
        CancelButton = cancelButton;
        ThemedWindow.Apply(this, palette);
    }

    public string Password => passwordBox.Text;
}
