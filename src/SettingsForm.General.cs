namespace Jalvirio.UI;

sealed partial class SettingsForm
{
    internal static readonly TimeSpan LicenseComputerIDCopiedMessageDuration = TimeSpan.FromSeconds(3);

    private const int StatusTextMaxLength = 180;

    /// <summary>
    /// Status labels hold one line, so service messages are flattened and cut to a readable
    /// length.
    /// </summary>
    private static string TrimText(string text)
    {
        string clean = text.ReplaceLineEndings(" ").Trim();
        return clean.Length > StatusTextMaxLength ? clean[..StatusTextMaxLength] + "…" : clean;
    }

    /// <summary>
    /// A live change is a one-off choice: the box is cleared after each attempt that used it, so
    /// the next switch goes the normal way unless the user ticks it again.
    /// </summary>
    internal static bool ShouldResetLiveServerChangeAfterSelection(bool allowLiveChange) => allowLiveChange;

    /// <summary>
    /// A live change moves the open tunnel to the new server and takes longer than storing a
    /// choice while the tunnel is closed.
    /// </summary>
    internal static TimeSpan SelectServerTimeout(bool allowLiveChange)
        => allowLiveChange ? TimeSpan.FromSeconds(90) : TimeSpan.FromSeconds(20);

    /// <summary>
    /// Only a normal change is retried with a password: a live change has prepared an unprepared
    /// server beforehand, with its own prompt, so the user is not asked twice.
    /// </summary>
    internal static bool ShouldPrepareWithPasswordAfterServerSwitchFailure(bool allowLiveChange, ControlResponse response)
        => !allowLiveChange && TrayApplicationContext.IsPasswordRequiredPreparationResponse(response);

    /// <summary>
    /// An unprepared server is made ready before a live change, so the open tunnel is not moved to
    /// a server that cannot be reached; a normal change lets the switch itself ask for a password.
    /// </summary>
    internal static bool ShouldPrepareServerBeforeSelection(bool isPrepared, bool liveChange) => liveChange && !isPrepared;

    private void ApplySelectedUiTheme()
    {
        // Putting the combo back after a failed save would call this method again; the flag makes
        // that call return early.
        if (applyingGeneralSettings)
        {
            return;
        }

        UiThemeKind kind = uiThemeCombo.SelectedIndex == 1 ? UiThemeKind.Dark : UiThemeKind.Light;
        UiPreferences preferences = UiPreferencesStore.Load();
        try
        {
            preferences.Theme = kind;
            UiPreferencesStore.Save(preferences);
        }
        catch (Exception exception)
        {
            // A theme that cannot be kept is not applied: the combo goes back to the theme the
            // window shows.
            applyingGeneralSettings = true;
            try
            {
                uiThemeCombo.SelectedIndex = settingsPalette.Kind == UiThemeKind.Dark ? 1 : 0;
            }
            finally
            {
                applyingGeneralSettings = false;
            }

            ThemedMessageBox.Show(this, exception.Message, "Основное", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        UiThemePalette palette = UiThemes.Get(kind);
        ApplySettingsTheme(palette);
        ThemeChanged?.Invoke(palette);
        ScheduleWindowFrameRecreateAfterThemeChange();
    }

    private void ShowLogSubmissionProgress()
    {
        ControlResponse? response = null;
        Exception? failure = null;
        using ThemedForm form = new()
        {
            Text = "Отправка логов",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(380, 84)
        };
        ThemedTableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(12) };
        layout.Controls.Add(new ThemedLabel { AutoSize = true, Margin = new Padding(0, 0, 0, 10), Text = "Логи отправляются разработчику…" }, 0, 0);
        layout.Controls.Add(new ProgressBar { Dock = DockStyle.Top, Height = 18, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 }, 0, 1);
        form.Controls.Add(layout);
        // The dialog cannot be closed while the request runs, so the result always has a window
        // to come back to.
        form.FormClosing += (_, e) => e.Cancel = response is null && failure is null;
        // The request starts once the dialog is on screen and closes it when the reply or the
        // error arrives, so the progress stays up exactly as long as the upload.
        form.Shown += async (_, _) =>
        {
            try
            {
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(60));
                response = await controlClient.SubmitLogsAsync(timeout.Token);
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            form.Close();
        };
        ThemedWindow.Apply(form, settingsPalette);
        form.ShowDialog(this);

        if (failure is not null)
        {
            ThemedMessageBox.Show(this, failure.Message, "Отправка логов", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        else if (response is { Success: false })
        {
            ThemedMessageBox.Show(this, response.Error, "Отправка логов", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else if (response is not null)
        {
            // The reply's data (for example the report number) is shown as it came, one line each.
            IEnumerable<string> details = (response.Data ?? new Dictionary<string, string>()).Select(item => item.Key + ": " + item.Value);
            ThemedMessageBox.Show(this, string.Join("\r\n", new[] { "Логи отправлены разработчику." }.Concat(details)), "Отправка логов", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private Control CreateGeneralPanel()
    {
        ThemedFlowLayoutPanel panel = new()
        {
            AutoScroll = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(12),
            WrapContents = false
        };
        ThemedFlowLayoutPanel themeRow = new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 0, 0, 10),
            WrapContents = false
        };
        themeRow.Controls.Add(new ThemedLabel { AutoSize = true, Margin = new Padding(0, 6, 8, 0), Text = "Тема оформления:" });
        themeRow.Controls.Add(uiThemeCombo);
        panel.Controls.Add(themeRow);
        // Settings kept by the service first, then the ones this window keeps locally.
        panel.Controls.Add(refreshDomainIPsOnRuleChangeCheckBox);
        panel.Controls.Add(preserveBlockingRulesOnExitCheckBox);
        panel.Controls.Add(startWithWindowsCheckBox);
        panel.Controls.Add(addSecondLevelDomainsToRoutingRulesCheckBox);
        panel.Controls.Add(sendLogsButton);
        return panel;
    }

    private Control CreateLicensePanel()
    {
        ThemedFlowLayoutPanel panel = new()
        {
            AutoScroll = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(12),
            WrapContents = false
        };
        panel.Controls.Add(new ThemedLabel { AutoSize = true, Text = "ID компьютера:" });
        ThemedFlowLayoutPanel computerIDRow = new() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        computerIDRow.Controls.Add(licenseComputerIDBox);
        computerIDRow.Controls.Add(licenseComputerIDCopyButton);
        computerIDRow.Controls.Add(licenseComputerIDCopiedLabel);
        panel.Controls.Add(computerIDRow);
        panel.Controls.Add(new ThemedLabel { AutoSize = true, Margin = new Padding(0, 12, 0, 3), Text = "Ключ лицензии:" });
        panel.Controls.Add(licenseKeyBox);
        ThemedFlowLayoutPanel buttons = new() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        buttons.Controls.Add(licenseRefreshButton);
        buttons.Controls.Add(licenseSaveButton);
        panel.Controls.Add(buttons);
        panel.Controls.Add(licenseStatusLabel);
        return panel;
    }

    /// <summary>
    /// Columns in the order of ServerListItem.Values.
    /// </summary>
    private ThemedTable CreateServersTable()
    {
        return new ThemedTable(
        [
            new ThemedTableColumn { Title = "Название", Width = 220 },
            new ThemedTableColumn { Title = "Адрес", Width = 240 },
            new ThemedTableColumn { Title = "Порт", Width = 70 },
            new ThemedTableColumn { Title = "Пользователь", Width = 130 },
            new ThemedTableColumn { Title = "Сокращение", Width = 110 },
            new ThemedTableColumn { Title = "Подготовлен", Width = 110 }
        ])
        {
            Dock = DockStyle.Fill
        };
    }

    private void SaveAddSecondLevelDomainsToRoutingRules()
    {
        // As the start-with-Windows box, without an entry to change after the save.
        SaveLocalPreference(addSecondLevelDomainsToRoutingRulesCheckBox, preferences => preferences.AddSecondLevelDomainsToRoutingRules, (preferences, value) => preferences.AddSecondLevelDomainsToRoutingRules = value, _ => { }, "second-level domains");
    }

    private void ApplySettingsTheme(UiThemePalette palette)
    {
        settingsPalette = palette;
        // The form takes the window colours and hands the palette down its tree; the tab controls
        // theme their pages and everything on them.
        ThemedPanel.ThemeControlTree(this, palette);
        ApplyWindowTitleTheme(palette);
    }
}
