/*
 * Builds the servers tab and drives the general-settings, license, routing-scheme and server
 * actions of the settings window. Each action sends a request through controlClient under a
 * timeout and writes the returned ControlResponse into controls, showing failures in message boxes
 * or status labels. Shared flags order the work: refreshingGeneralSettings stops overlapping
 * status polls, applyingGeneralSettings silences the change handlers while code sets check boxes,
 * refreshingServers makes the combo ignore changes made while the list is rebuilt, and
 * serverSelectionVersion lets a newer server selection supersede older ones still awaiting. Server
 * add, edit, delete and key regeneration all end by reloading the server list.
 */
using System.Windows.Forms;

namespace Jalvirio.UI;

internal sealed partial class SettingsForm : ThemedForm
{
    /// <summary>
    /// Arranges three rows in one column: the selector row with the live-change check box, the
    /// server table, and the action buttons; the panel is themed with the palette before it is
    /// returned.
    /// </summary>
    private Control CreateServersPanel(UiThemePalette palette)
    {
        ThemedTableLayoutPanel panel = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12)
        };
        // Row styles follow row order: rows 0 and 2 size to their content, while row 1 takes 100
        // percent of the remaining height, so only the server table grows or shrinks when the
        // window is resized.
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        ThemedFlowLayoutPanel topRow = new()
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        topRow.Controls.Add(serversCombo);
        topRow.Controls.Add(liveServerChangeCheckBox);
        panel.Controls.Add(topRow, 0, 0);
        panel.Controls.Add(serversList, 0, 1);
        ThemedFlowLayoutPanel serverButtons = new()
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 8, 0, 0)
        };
        serverButtons.Controls.Add(addServerButton);
        serverButtons.Controls.Add(editServerButton);
        serverButtons.Controls.Add(deleteServerButton);
        serverButtons.Controls.Add(regenerateServerKeysButton);
        panel.Controls.Add(serverButtons, 0, 2);
        panel.ApplyTheme(palette);
        return panel;
    }

    private async Task RefreshGeneralSettingsAsync()
    {
        // Re-entry guard: while a GetStatus request is still awaiting, a further call returns at
        // once instead of sending a second request.
        if (refreshingGeneralSettings)
        {
            return;
        }

        refreshingGeneralSettings = true;
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            // A timeout or communication failure here goes to the catch, which schedules another
            // attempt, so status polling keeps retrying after errors.
            ControlResponse response = await controlClient.SendAsync("GetStatus", timeout.Token);
            currentTunnelState = response.State;
            UpdateServerSelectorEnabled();
            ApplyGeneralSettings(response);
            // ShouldContinueStatusRefresh judges the response; the timer is either started again
            // for another poll or stopped.
            if (ShouldContinueStatusRefresh(response))
            {
                ScheduleGeneralSettingsRefresh();
            }
            else
            {
                generalSettingsRefreshTimer.Stop();
            }
        }
        catch
        {
            ScheduleGeneralSettingsRefresh();
        }
        finally
        {
            // Cleared in finally so that a failed or cancelled request does not leave later polls
            // locked out by the guard.
            refreshingGeneralSettings = false;
        }
    }

    private void ScheduleGeneralSettingsRefresh()
    {
        // The request may finish after the form has closed, so the timer is only restarted while
        // the form is not disposed.
        if (!IsDisposed)
        {
            generalSettingsRefreshTimer.Start();
        }
    }

    private async Task RefreshLicenseAsync()
    {
        // The button stays disabled for the whole request so repeated clicks cannot overlap;
        // finally enables it again whether the call succeeded or threw.
        licenseRefreshButton.Enabled = false;
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            ControlResponse response = await controlClient.GetLicenseAsync(timeout.Token);
            ApplyLicenseResponse(response);
        }
        catch (Exception exception)
        {
            licenseStatusLabel.Text = "Лицензия: ошибка связи; " + TrimText(exception.Message);
        }
        finally
        {
            licenseRefreshButton.Enabled = true;
        }
    }

    private async Task SaveLicenseAsync()
    {
        licenseSaveButton.Enabled = false;
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            // The key box text is sent as typed; the response is applied to the label even when it
            // reports failure, so the service's message is shown there as well as in the warning
            // box.
            ControlResponse response = await controlClient.SetLicenseKeyAsync(licenseKeyBox.Text, timeout.Token);
            ApplyLicenseResponse(response);
            if (!response.Success)
            {
                ThemedMessageBox.Show(this, response.Error, "Лицензия", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception exception)
        {
            licenseStatusLabel.Text = "Лицензия: ошибка связи; " + TrimText(exception.Message);
            ThemedMessageBox.Show(this, exception.Message, "Лицензия", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            licenseSaveButton.Enabled = true;
        }
    }

    private void ApplyLicenseResponse(ControlResponse response)
    {
        // A response without Data is handled as an empty dictionary, so each lookup below simply
        // misses.
        Dictionary<string, string> data = response.Data ?? new Dictionary<string, string>();
        // The computer ID is only overwritten with a non-blank value, so an earlier ID stays in
        // place when a response omits it.
        if (data.TryGetValue("computerID", out string? computerID) && !string.IsNullOrWhiteSpace(computerID))
        {
            licenseComputerIDBox.Text = computerID;
        }

        // The key box is left alone while it has focus, so a refresh cannot replace text the user
        // is typing; when unfocused, any stored value, even an empty one, replaces it.
        if (data.TryGetValue("licenseKey", out string? storedLicenseKey) &&
            !licenseKeyBox.Focused)
        {
            licenseKeyBox.Text = storedLicenseKey;
        }

        // The message comes from licenseMessage when present, otherwise from the response error; a
        // blank result falls back to a generic received or error text chosen by Success.
        string message = data.TryGetValue("licenseMessage", out string? licenseMessage)
            ? licenseMessage
            : response.Error;
        if (string.IsNullOrWhiteSpace(message))
        {
            message = response.Success ? "Лицензия: состояние получено" : "Лицензия: ошибка";
        }

        List<string> details = [];
        // The three known kinds map to localized phrases; any other non-blank kind is shown as
        // received.
        if (data.TryGetValue("licenseKind", out string? kind) && !string.IsNullOrWhiteSpace(kind))
        {
            details.Add(kind switch
            {
                "Month" => "на месяц",
                "Year" => "на год",
                "Forever" => "навсегда",
                _ => kind
            });
        }

        // Values that do not parse as DateTimeOffset are skipped; parsed ones are shown converted
        // to UTC as day, month, year, hours and minutes.
        if (data.TryGetValue("licenseValidUntilExclusive", out string? validUntil) &&
            DateTimeOffset.TryParse(validUntil, out DateTimeOffset exclusiveEnd))
        {
            details.Add($"действует до {exclusiveEnd.UtcDateTime:dd.MM.yyyy HH:mm} UTC");
        }

        // Details are joined with "; " after the message; with no details the label holds only the
        // prefix and trimmed message, and with kind "Forever" alone it ends in "; навсегда".
        string detailsSuffix = details.Count == 0 ? string.Empty : "; " + string.Join("; ", details);
        licenseStatusLabel.Text = "Лицензия: " + TrimText(message) + detailsSuffix;
        // The window title changes only on a successful response that carries licenseValid; the
        // value is compared with "true" ignoring case, and anything else counts as not valid.
        if (response.Success && data.TryGetValue("licenseValid", out string? licenseValid))
        {
            Text = BuildSettingsTitle(string.Equals(licenseValid, "true", StringComparison.OrdinalIgnoreCase));
        }
    }

    private void CopyLicenseComputerID()
    {
        // Nothing is copied until a computer ID has been received; the status label explains this
        // instead.
        if (string.IsNullOrWhiteSpace(licenseComputerIDBox.Text))
        {
            licenseStatusLabel.Text = "Лицензия: ID компьютера пока недоступен";
            return;
        }

        Clipboard.SetText(licenseComputerIDBox.Text);
        // Stopping before showing the label and starting again gives every copy a full timer
        // interval, even when a previous copy message is still visible.
        licenseComputerIDCopiedTimer.Stop();
        licenseComputerIDCopiedLabel.Visible = true;
        licenseComputerIDCopiedTimer.Start();
    }

    private void HideLicenseComputerIDCopiedMessage()
    {
        // The timer is stopped together with hiding the label so it does not fire again after the
        // message is gone.
        licenseComputerIDCopiedTimer.Stop();
        licenseComputerIDCopiedLabel.Visible = false;
    }

    private void ApplyGeneralSettings(ControlResponse response)
    {
        currentTunnelState = response.State;

        // While this flag is set, the setting handlers below return early, so values written here
        // are not sent back to the service as user changes; finally clears it even if an
        // assignment throws.
        applyingGeneralSettings = true;
        try
        {
            refreshDomainIPsOnRuleChangeCheckBox.Checked = response.RefreshDomainIPsOnRuleChange;
            preserveBlockingRulesOnExitCheckBox.Checked = response.PreserveBlockingRulesOnExit;
        }
        finally
        {
            applyingGeneralSettings = false;
        }

        // Selector enablement is recomputed because the tunnel state was just updated from the
        // response.
        UpdateServerSelectorEnabled();
    }

    private async Task SetRefreshDomainIPsOnRuleChangeAsync()
    {
        // Returns when the check box was changed by ApplyGeneralSettings or a rollback rather than
        // by the user.
        if (applyingGeneralSettings)
        {
            return;
        }

        // On a refused change the error is shown and ApplyGeneralSettings resets the check box to
        // the value the response reports; on an exception only the error is shown and the box
        // keeps the user's value.
        refreshDomainIPsOnRuleChangeCheckBox.Enabled = false;
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            ControlResponse response = await controlClient.SetRefreshDomainIPsOnRuleChangeAsync(refreshDomainIPsOnRuleChangeCheckBox.Checked, timeout.Token);
            if (!response.Success)
            {
                ThemedMessageBox.Show(this, response.Error, "Основное", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ApplyGeneralSettings(response);
            }
        }
        catch (Exception exception)
        {
            ThemedMessageBox.Show(this, exception.Message, "Основное", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            refreshDomainIPsOnRuleChangeCheckBox.Enabled = true;
        }
    }

    private void SaveStartWithWindows()
    {
        // Reads and writes StartWithWindows through lambdas and passes
        // WindowsStartupManager.SetCurrentEditionEnabled as the action applied to the saved value.
        SaveLocalPreference(startWithWindowsCheckBox, preferences => preferences.StartWithWindows, (preferences, value) => preferences.StartWithWindows = value, WindowsStartupManager.SetCurrentEditionEnabled, "windows startup");
    }

    /// <summary>
    /// Saves one locally kept check box; applySaved acts on the saved value (for example the
    /// startup entry) and fails like the save does.
    /// </summary>
    private void SaveLocalPreference(ThemedCheckBox checkBox, Func<UiPreferences, bool> read, Action<UiPreferences, bool> write, Action<bool> applySaved, string logName)
    {
        // Also stops re-entry when the rollback below sets Checked while this flag is set.
        if (applyingGeneralSettings)
        {
            return;
        }

        checkBox.Enabled = false;
        // The old value is kept so that, if saving or applying the saved value fails, both the
        // stored preference and the checkbox can be restored.
        UiPreferences preferences = UiPreferencesStore.Load();
        bool previousValue = read(preferences);
        try
        {
            write(preferences, checkBox.Checked);
            UiPreferencesStore.Save(preferences);
            // The value handed to applySaved is read back after writing, so it equals the check
            // box state; a throw from either the save or this call goes to the rollback.
            applySaved(read(preferences));
        }
        catch (Exception exception)
        {
            // Example: the user ticks the box, saving succeeds but applying throws; the preference
            // is written back to false and saved, the box is unticked under the flag, and the
            // error is shown. A failing rollback save is only logged.
            write(preferences, previousValue);
            try
            {
                UiPreferencesStore.Save(preferences);
            }
            catch (Exception rollbackException)
            {
                AppLogger.Write(logName + " preference rollback failed message=\"" + rollbackException.Message + "\"");
            }

            // Setting Checked raises the change handling again; with the flag set it returns at
            // the guard instead of saving once more.
            applyingGeneralSettings = true;
            try
            {
                checkBox.Checked = previousValue;
            }
            finally
            {
                applyingGeneralSettings = false;
            }

            ThemedMessageBox.Show(this, exception.Message, "Основное", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            checkBox.Enabled = true;
        }
    }

    private async Task SetPreserveBlockingRulesOnExitAsync()
    {
        if (applyingGeneralSettings)
        {
            return;
        }

        preserveBlockingRulesOnExitCheckBox.Enabled = false;
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            // Same pattern as the domain-refresh setting: on refusal the error is shown and the
            // response restores the check box.
            ControlResponse response = await controlClient.SetPreserveBlockingRulesOnExitAsync(preserveBlockingRulesOnExitCheckBox.Checked, timeout.Token);
            if (!response.Success)
            {
                ThemedMessageBox.Show(this, response.Error, "Основное", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ApplyGeneralSettings(response);
            }
        }
        catch (Exception exception)
        {
            ThemedMessageBox.Show(this, exception.Message, "Основное", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            preserveBlockingRulesOnExitCheckBox.Enabled = true;
        }
    }
    /// <summary>
    /// Produces the scheme to save: either a copy of the selected scheme with its rules replaced,
    /// or a new scheme; choosing an existing scheme without a selection throws with a prompt to
    /// pick one.
    /// </summary>
    private static RoutingSchemeInfo BuildRoutingSchemeWithTraffic2Targets(
        Traffic2RoutingRuleTargetForm form,
        IReadOnlyList<string> domains,
        IReadOnlyList<string> ips)
    {
        RoutingSchemeInfo? existingScheme = form.UseNewScheme ? null : form.SelectedScheme;
        if (!form.UseNewScheme && existingScheme is null)
        {
            throw new InvalidOperationException("Выберите схему маршрутизации.");
        }

        List<ExclusionRuleInfo> existingRules = existingScheme?.Rules ?? [];
        // The next rule ID is one more than the highest existing ID, or 1 for no rules; for IDs 2,
        // 5 and 3 it is 6, and gaps are not reused.
        int nextRuleId = existingRules.Count == 0 ? 1 : existingRules.Max(rule => rule.Id) + 1;
        // Receives the existing rules, the chosen domains and IPs, the selected rule ID, the ID
        // reserved for a new rule, and the form's new-rule name, action and include flags.
        List<ExclusionRuleInfo> rules = BuildRulesWithTraffic2TargetsForSelfTest(
            existingRules,
            domains,
            ips,
            form.SelectedRuleID,
            nextRuleId,
            form.NewRuleName,
            form.NewRuleAction,
            form.IncludeDomains,
            form.IncludeIPs);
        // For an existing scheme every identity and metadata field is copied as is; only the
        // action order is normalized and the rules are replaced.
        if (!form.UseNewScheme)
        {
            return new RoutingSchemeInfo
            {
                Id = existingScheme!.Id,
                Name = existingScheme.Name,
                Active = existingScheme.Active,
                System = existingScheme.System,
                LockedName = existingScheme.LockedName,
                CreatedAt = existingScheme.CreatedAt,
                UpdatedAt = existingScheme.UpdatedAt,
                RuleActionOrder = NormalizeExclusionActionOrder(existingScheme.RuleActionOrder),
                Rules = rules
            };
        }

        // A new scheme gets an ID made from "scheme-" and the current Unix time in milliseconds,
        // the default action order, and defaults for the remaining fields.
        return new RoutingSchemeInfo
        {
            Id = "scheme-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Name = form.NewSchemeName,
            Rules = rules,
            RuleActionOrder = DefaultExclusionActionOrder().ToList()
        };
    }

    private async Task SaveRoutingSchemeFromTraffic2ReportAsync(RoutingSchemeInfo scheme)
    {
        // The busy state is ended in finally, so it is released after success, refusal or an
        // exception alike; the response is applied only on success.
        BeginExclusionRulesBusy();
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            ControlResponse response = await controlClient.SaveRoutingSchemeAsync(scheme, timeout.Token);
            if (!response.Success)
            {
                ThemedMessageBox.Show(this, response.Error, "Добавление доменов и IP-адресов", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            ApplyRoutingSchemeResponse(response);
        }
        catch (Exception exception)
        {
            ThemedMessageBox.Show(this, exception.Message, "Добавление доменов и IP-адресов", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            EndExclusionRulesBusy();
        }
    }

    private async Task RefreshServersAsync()
    {
        // Buttons are disabled and refreshingServers set before the request, so the combo changes
        // this method makes while clearing and refilling do not start a server selection.
        SetServerButtonsEnabled(false);
        refreshingServers = true;
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
            ControlResponse response = await controlClient.GetServersAsync(timeout.Token);
            currentTunnelState = response.State;
            List<ThemedTableRow> rows = [];
            // The combo is cleared before the rows are read; if a row fails to convert it is
            // skipped, and the combo ends up holding only the rows that did convert.
            serversCombo.Items.Clear();
            // The active server ID from the response is also kept in currentServerID, which the
            // edit-button rule compares against.
            int activeServerID = CurrentServerID(response);
            currentServerID = activeServerID;
            if (response.Rows is not null)
            {
                foreach (ControlTableRow row in response.Rows)
                {
                    // Rows that FromRow cannot convert yield null and are left out of both the
                    // combo and the table.
                    ServerListItem? server = ServerListItem.FromRow(row);
                    if (server is null)
                    {
                        continue;
                    }

                    serversCombo.Items.Add(server);
                    rows.Add(new ThemedTableRow { Values = server.Values, Tag = server });
                    // The item whose ID matches the active server becomes the combo selection; if
                    // none matches, the check after the loop selects the first item instead.
                    if (server.Id == activeServerID)
                    {
                        serversCombo.SelectedItem = server;
                    }
                }
            }

            if (serversCombo.SelectedIndex < 0 && serversCombo.Items.Count > 0)
            {
                serversCombo.SelectedIndex = 0;
            }

            // The table shows the same converted servers, each row tagged with its ServerListItem
            // so SelectedServer can recover it.
            serversList.SetRows(rows);
        }
        catch (Exception exception)
        {
            // On failure the table shows one untagged error row with the exception message, so
            // SelectedServer falls back to the combo.
            serversList.SetRows([new ThemedTableRow { Values = ["Ошибка связи", exception.Message] }]);
        }
        finally
        {
            // finally clears the flag before re-enabling, and enabling also recomputes the combo
            // state from the tunnel state.
            refreshingServers = false;
            SetServerButtonsEnabled(true);
        }
    }

    private async Task SelectServerFromComboAsync()
    {
        // Ignored while the list is being rebuilt or when the selection is not a ServerListItem.
        if (refreshingServers || serversCombo.SelectedItem is not ServerListItem server)
        {
            return;
        }
        // Each selection takes a new version number; after every await the captured number is
        // checked, so if the user picks server B (version 6) while A (version 5) is still
        // preparing, A stops quietly and skips the final refresh, leaving that to B.
        int operationVersion = ++serverSelectionVersion;
        try
        {
            // The live-change choice is captured once; the check box may be unticked right after,
            // but this operation keeps using the captured value.
            bool allowLiveChange = liveServerChangeCheckBox.Checked;
            if (ShouldResetLiveServerChangeAfterSelection(allowLiveChange))
            {
                liveServerChangeCheckBox.Checked = false;
            }

            // When the change is not allowed, the check has already reloaded the server list.
            if (!await EnsureServerChangeAllowedAsync(allowLiveChange))
            {
                return;
            }
            if (!IsActiveServerSelection(operationVersion, server.Id))
            {
                return;
            }

            using CancellationTokenSource preparationTimeout = new(TimeSpan.FromSeconds(90));
            // Preparation runs under its own 90-second token, covering key preparation and, if
            // needed, password preparation.
            await EnsureServerPreparedForSelectionAsync(server, allowLiveChange, preparationTimeout.Token);
            if (!IsActiveServerSelection(operationVersion, server.Id))
            {
                return;
            }

            using CancellationTokenSource timeout = new(SelectServerTimeout(allowLiveChange));
            if (!IsActiveServerSelection(operationVersion, server.Id))
            {
                return;
            }

            ControlResponse response = await controlClient.SelectServerAsync(server.Id, allowLiveChange, timeout.Token);
            if (!response.Success)
            {
                // When the failure calls for it, the user is asked for the password and the
                // selection is retried with a fresh 90-second timeout; success ends quietly,
                // failure falls through to the warning with the retry's error.
                if (ShouldPrepareWithPasswordAfterServerSwitchFailure(allowLiveChange, response))
                {
                    using CancellationTokenSource passwordTimeout = new(TimeSpan.FromSeconds(90));
                    response = await SelectServerWithPasswordAsync(server, allowLiveChange, passwordTimeout.Token);
                    if (!IsActiveServerSelection(operationVersion, server.Id))
                    {
                        return;
                    }

                    if (response.Success)
                    {
                        return;
                    }
                }

                ThemedMessageBox.Show(this, response.Error, "Серверы", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception exception)
        {
            // Preparation failures, a cancelled password prompt, refusals thrown as exceptions and
            // timeouts all end here as an error dialog.
            ThemedMessageBox.Show(this, exception.Message, "Серверы", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Only the selection that is still current reloads the list, so superseded operations
            // do not rebuild the combo under a newer one.
            if (IsActiveServerSelection(operationVersion, server.Id))
            {
                await RefreshServersAsync();
            }
        }
    }

    private bool IsActiveServerSelection(int operationVersion, int serverID)
    {
        // Passes the captured and current version numbers and both server IDs to
        // IsCurrentServerSelection.
        return IsCurrentServerSelection(operationVersion, serverSelectionVersion, serverID, CurrentSelectedServerID());
    }

    private int CurrentSelectedServerID()
    {
        // Yields 0 when nothing, or no ServerListItem, is selected.
        return serversCombo.SelectedItem is ServerListItem server
            ? server.Id
            : 0;
    }

    private async Task EnsureServerPreparedForSelectionAsync(ServerListItem server, bool liveChange, CancellationToken cancellationToken)
    {
        // When preparation is needed, key preparation is tried first and the password prompt is
        // used only when the key attempt reports that a password is required.
        if (!ShouldPrepareServerBeforeSelection(server.IsPrepared, liveChange))
        {
            return;
        }

        if (await TryPrepareServerByKeyAsync(server, cancellationToken))
        {
            return;
        }

        await PrepareServerWithPasswordAsync(server, cancellationToken);
    }

    private async Task<bool> TryPrepareServerByKeyAsync(ServerListItem server, CancellationToken cancellationToken)
    {
        ControlResponse response = await controlClient.PrepareServerByKeyAsync(
            server.Id,
            cancellationToken);
        if (response.Success)
        {
            return true;
        }

        // A password-required failure returns false so the caller prompts; any other failure is
        // thrown with the service's error.
        if (TrayApplicationContext.IsPasswordRequiredPreparationResponse(response))
        {
            return false;
        }

        throw new InvalidOperationException(response.Error);
    }

    private async Task PrepareServerWithPasswordAsync(ServerListItem server, CancellationToken cancellationToken)
    {
        using PasswordPromptForm form = new(server.DisplayName, settingsPalette);
        // Cancelling the prompt throws, which aborts the whole selection through the caller's
        // catch.
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            throw new InvalidOperationException("Пароль сервера не указан.");
        }

        ControlResponse response = await controlClient.PrepareServerAsync(
            server.Id,
            form.Password,
            cancellationToken);
        if (!response.Success)
        {
            throw new InvalidOperationException(response.Error);
        }
    }

    /// <summary>
    /// Unlike PrepareServerWithPasswordAsync, this returns the response instead of throwing on
    /// refusal, so the caller can check the version and Success first.
    /// </summary>
    private async Task<ControlResponse> SelectServerWithPasswordAsync(ServerListItem server, bool allowLiveChange, CancellationToken cancellationToken)
    {
        using PasswordPromptForm form = new(server.DisplayName, settingsPalette);
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            throw new InvalidOperationException("Пароль сервера не указан.");
        }

        return await controlClient.SelectServerWithPasswordAsync(
            server.Id,
            allowLiveChange,
            form.Password,
            cancellationToken);
    }

    private async Task<bool> EnsureServerChangeAllowedAsync(bool allowLiveChange)
    {
        // A live change is decided from the cached tunnel state without a request; if the state
        // does not permit it, the list is reloaded and false returned.
        if (allowLiveChange && ShouldEnableServerSelector(currentTunnelState, allowLiveChange: true))
        {
            return true;
        }

        if (allowLiveChange)
        {
            await RefreshServersAsync();
            return false;
        }

        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
        // A non-live change needs a fresh status; applying it also updates the tunnel state and
        // settings check boxes, and the change is allowed only if the request succeeded and the
        // new state permits it.
        ControlResponse response = await controlClient.SendAsync("GetStatus", timeout.Token);
        ApplyGeneralSettings(response);
        if (response.Success && ShouldEnableServerSelector(response.State, allowLiveChange: false))
        {
            return true;
        }

        await RefreshServersAsync();
        return false;
    }

    private async Task AddServerAsync()
    {
        using ServerEditForm form = new(null, settingsPalette);
        // The edit form opens with no server, creating a new one; nothing is saved unless the
        // dialog returns OK.
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        await SaveServerAndRefreshAsync(form.Server);
    }

    private async Task EditServerAsync()
    {
        ServerListItem? server = SelectedServer();
        // The same rule that enables the edit button is checked again here before the form opens.
        if (server is null || !ShouldEnableServerEditButton(true, server.Id, currentServerID, currentTunnelState))
        {
            return;
        }

        using ServerEditForm form = new(server.ToServerInfo(), settingsPalette);
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        await SaveServerAndRefreshAsync(form.Server);
    }

    private async Task DeleteServerAsync()
    {
        ServerListItem? server = SelectedServer();
        if (server is null)
        {
            return;
        }

        // Deletion is confirmed first; whether the service accepts or refuses it, the list is
        // reloaded afterwards.
        if (ThemedMessageBox.Show(this, "Удалить сервер " + server.DisplayName + "?", "Серверы", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
        {
            return;
        }

        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
        // A refusal shows the service's warning, and the list is reloaded in either case.
        ControlResponse response = await controlClient.DeleteServerAsync(server.Id, timeout.Token);
        if (!response.Success)
        {
            ThemedMessageBox.Show(this, response.Error, "Серверы", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        await RefreshServersAsync();
    }

    private async Task RegenerateServerKeysAsync()
    {
        ServerListItem? server = SelectedServer();
        if (server is null)
        {
            return;
        }

        if (ThemedMessageBox.Show(this, "Пересоздать ключи сервера " + server.DisplayName + "?", "Серверы", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
        {
            return;
        }

        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
        // Same pattern as deletion: confirmation first, a 20-second request, a warning on refusal,
        // then a reload either way.
        ControlResponse response = await controlClient.RegenerateServerKeysAsync(server.Id, timeout.Token);
        if (!response.Success)
        {
            ThemedMessageBox.Show(this, response.Error, "Серверы", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        await RefreshServersAsync();
    }

    private async Task SaveServerAndRefreshAsync(ServerInfo server)
    {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
        // The list is reloaded after the save even when it is refused, so the view reflects what
        // the service holds.
        ControlResponse response = await controlClient.SaveServerAsync(server, timeout.Token);
        if (!response.Success)
        {
            ThemedMessageBox.Show(this, response.Error, "Серверы", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        await RefreshServersAsync();
    }

    private ServerListItem? SelectedServer()
    {
        // The table selection wins; the combo selection is used when no table row is selected or
        // the row has no server tag.
        return serversList.SelectedRow?.Tag as ServerListItem ?? serversCombo.SelectedItem as ServerListItem;
    }

    private void SetServerButtonsEnabled(bool enabled)
    {
        addServerButton.Enabled = enabled;
        // The edit button depends on the selected ID (0 if none), the active server ID and the
        // tunnel state; delete and key regeneration need at least one server in the combo.
        editServerButton.Enabled = ShouldEnableServerEditButton(enabled, SelectedServer()?.Id ?? 0, currentServerID, currentTunnelState);
        deleteServerButton.Enabled = enabled && serversCombo.Items.Count > 0;
        regenerateServerKeysButton.Enabled = enabled && serversCombo.Items.Count > 0;
        liveServerChangeCheckBox.Enabled = enabled;
        // Disabling turns the combo off directly, while enabling leaves its state to
        // UpdateServerSelectorEnabled, so the combo only comes back when the tunnel state allows
        // it.
        if (!enabled)
        {
            serversCombo.Enabled = false;
            return;
        }

        UpdateServerSelectorEnabled();
    }

}
