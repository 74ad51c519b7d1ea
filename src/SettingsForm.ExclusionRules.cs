/*
 * Manages routing schemes and their exclusion rules inside the settings form. It applies scheme
 * lists returned by the control service, opens and closes the scheme editor tab, shows modal
 * dialogs for naming and creating schemes, and carries out the add, edit, view, delete, move and
 * enable/disable commands on rules. Each rule command builds a new full rule list from the current
 * exclusionRules and passes it to SaveExclusionRulesAndRefreshAsync together with the Ids of the
 * rules it touched. The add and edit dialogs keep reopening until that save reports success.
 * ApplyRoutingSchemeResponse is where server state replaces the local scheme and rule lists, and a
 * busy counter keeps lists and buttons disabled while the site refresh request is outstanding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Jalvirio.UI
{
    internal sealed partial class SettingsForm : ThemedForm
    {
        /// <summary>
        /// On failure this shows the error and leaves every field unchanged. On success it replaces
        /// the scheme list and then either closes the editor or rebinds it to the fresh copy of the
        /// scheme being edited.
        /// </summary>
        private void ApplyRoutingSchemeResponse(ControlResponse response)
        {
            if (!response.Success)
            {
                ThemedMessageBox.Show(this, response.Error, "Схемы маршрутизации", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The Id is captured before routingSchemes is overwritten, so the keep-or-close check
            // compares the previously edited scheme against the new list.
            var editingSchemeId = editingRoutingScheme?.Id;
            // A second tab page exists only while a scheme editor is open, and
            // CloseRoutingSchemeEditor removes it at index 1.
            var routingSchemeTabOpen = routingTabs.TabPages.Count > 1;
            // A null list from the server is treated as no schemes rather than left null.
            routingSchemes = response.RoutingSchemes ?? new List<RoutingSchemeInfo>();
            FillRoutingSchemesList();
            // When the editor is open and the helper rejects keeping it, the method stops here, so
            // the rule list stays cleared by CloseRoutingSchemeEditor instead of being rebound.
            if (routingSchemeTabOpen &&
                !ShouldKeepRoutingSchemeEditorForSelfTest(editingSchemeId, routingSchemes.Select(scheme => scheme.Id).ToList()))
            {
                CloseRoutingSchemeEditor();
                return;
            }

            // With nothing open for editing the active scheme is used; otherwise the edited scheme
            // is looked up again by Id. If none matches, this is null and the rule list below ends
            // up empty.
            editingRoutingScheme = editingRoutingScheme == null
                ? routingSchemes.FirstOrDefault(scheme => scheme.Active)
                : routingSchemes.FirstOrDefault(scheme => scheme.Id == editingRoutingScheme.Id);
            if (routingSchemeTabOpen && editingRoutingScheme != null)
            {
                // The tab caption follows a renamed scheme, and a blank name falls back to a
                // generic caption.
                routingTabs.TabPages[1].Text = string.IsNullOrWhiteSpace(editingRoutingScheme.Name) ? "Схема" : editingRoutingScheme.Name;
            }
            ApplyExclusionActionOrderFromScheme(editingRoutingScheme);
            // The rules are copied into a new list, so later edits build on this local list and
            // not on the response's own collection.
            exclusionRules = editingRoutingScheme?.Rules.ToList() ?? new List<ExclusionRuleInfo>();
            FillExclusionRulesList();
        }

        /// <summary>
        /// Resets the editor state: the edited scheme and the rule list are cleared and the list is
        /// refilled empty. The Count check means that, with no editor tab open, the call only
        /// clears the rules and returns to the first tab.
        /// </summary>
        private void CloseRoutingSchemeEditor()
        {
            editingRoutingScheme = null;
            exclusionRules = new List<ExclusionRuleInfo>();
            FillExclusionRulesList();
            if (routingTabs.TabPages.Count > 1)
            {
                routingTabs.TabPages.RemoveAt(1);
            }
            routingTabs.SelectedIndex = 0;
        }

        private string PromptForRoutingSchemeName(string initialName, string title)
        {
            using var form = new Form
            {
                Text = title,
                Width = 360,
                Height = 130,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            };
            var textBox = new ThemedTextBox { Left = 12, Top = 12, Width = 320, Text = initialName };
            var okButton = new ThemedButton { Text = "OK", Left = 176, Width = 75, Top = 48, DialogResult = DialogResult.OK };
            var cancelButton = new ThemedButton { Text = "Отмена", Left = 257, Width = 75, Top = 48, DialogResult = DialogResult.Cancel };
            form.Controls.Add(textBox);
            form.Controls.Add(okButton);
            form.Controls.Add(cancelButton);
            form.AcceptButton = okButton;
            form.CancelButton = cancelButton;
            ThemedWindow.Apply(form, settingsPalette);
            // Returns the typed text on OK and an empty string on cancel, so callers cannot tell
            // cancelling apart from confirming an empty name.
            return form.ShowDialog(this) == DialogResult.OK ? textBox.Text : string.Empty;
        }

        /// <summary>
        /// Returns null on cancel. Otherwise it returns the name, the rules of the chosen source
        /// scheme when the checkbox is ticked, and the normalized action order. The source combo
        /// starts disabled and preselects the active scheme, or the first scheme if none is active.
        /// </summary>
        private (string Name, List<ExclusionRuleInfo> Rules, List<string> RuleActionOrder)? PromptForNewRoutingScheme()
        {
            using var form = new Form
            {
                Text = BuildCreateRoutingSchemeDialogTitleForSelfTest(),
                Width = 460,
                Height = 170,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            };

            var labels = BuildCreateRoutingSchemeDialogLabelsForSelfTest();
            var nameLabel = new ThemedLabel { AutoSize = true, Left = 12, Top = 16, Text = labels[0] };
            var nameTextBox = new ThemedTextBox { Left = 130, Top = 12, Width = 294, Text = "Новая схема" };
            var basedOnCheckBox = new ThemedCheckBox { AutoSize = true, Left = 12, Top = 50, Text = labels[1] };
            var basedOnComboBox = new ThemedComboBox { Left = 130, Top = 47, Width = 294, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(RoutingSchemeInfo.Name), Enabled = false };
            foreach (var scheme in routingSchemes)
            {
                basedOnComboBox.Items.Add(scheme);
            }
            var activeScheme = routingSchemes.FirstOrDefault(scheme => scheme.Active);
            if (activeScheme != null)
            {
                basedOnComboBox.SelectedItem = activeScheme;
            }
            else if (basedOnComboBox.Items.Count > 0)
            {
                basedOnComboBox.SelectedIndex = 0;
            }

            // The combo is enabled only while the checkbox is ticked, so its selection matters
            // only in that state.
            basedOnCheckBox.CheckedChanged += (_, _) => basedOnComboBox.Enabled = basedOnCheckBox.Checked;
            var okButton = new ThemedButton { Text = "OK", Left = 268, Width = 75, Top = 88, DialogResult = DialogResult.OK };
            var cancelButton = new ThemedButton { Text = "Отмена", Left = 349, Width = 75, Top = 88, DialogResult = DialogResult.Cancel };
            form.Controls.Add(nameLabel);
            form.Controls.Add(nameTextBox);
            form.Controls.Add(basedOnCheckBox);
            form.Controls.Add(basedOnComboBox);
            form.Controls.Add(okButton);
            form.Controls.Add(cancelButton);
            form.AcceptButton = okButton;
            form.CancelButton = cancelButton;
            ThemedWindow.Apply(form, settingsPalette);
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return null;
            }

            // A ticked box with an empty scheme list leaves SelectedItem null, which gives an
            // empty rule list and a null action order below.
            var source = basedOnCheckBox.Checked ? basedOnComboBox.SelectedItem as RoutingSchemeInfo : null;
            // Rules are cloned so the new scheme does not share rule objects with its source.
            var rules = source?.Rules.Select(CloneExclusionRule).ToList() ?? new List<ExclusionRuleInfo>();
            return (nameTextBox.Text, rules, NormalizeExclusionActionOrder(source?.RuleActionOrder));
        }

        /// <summary>
        /// The busy state nests. Each Begin increments the depth and must be paired with one End,
        /// and the lists and buttons stay disabled while the depth is above zero.
        /// </summary>
        private void BeginExclusionRulesBusy()
        {
            exclusionRulesBusyDepth++;
            foreach (var list in ExclusionRuleLists())
            {
                list.Enabled = ShouldEnableExclusionRulesListForSelfTest(true);
            }
            routingSchemesList.Enabled = ShouldEnableRoutingSchemeListForSelfTest(true);
            UpdateExclusionRuleButtons();
            UpdateRoutingSchemeButtons();
        }

        private void EndExclusionRulesBusy()
        {
            // The depth is clamped at zero so an extra End cannot push it negative. For example,
            // after two Begins the depth is 2, and the first End leaves it at 1, so the lists stay
            // disabled until the second End.
            exclusionRulesBusyDepth = Math.Max(0, exclusionRulesBusyDepth - 1);
            foreach (var list in ExclusionRuleLists())
            {
                list.Enabled = ShouldEnableExclusionRulesListForSelfTest(exclusionRulesBusyDepth > 0);
            }
            routingSchemesList.Enabled = ShouldEnableRoutingSchemeListForSelfTest(exclusionRulesBusyDepth > 0);
            UpdateExclusionRuleButtons();
            UpdateRoutingSchemeButtons();
        }
        /// <summary>
        /// The editor is created once with a fresh rule Id. After a failed save, the loop shows the
        /// same dialog again so the user's input is kept. Cancel ends the loop without saving, and
        /// success breaks out of it.
        /// </summary>
        private async Task AddExclusionRuleAsync(string action)
        {
            if (!CanChangeOpenedRoutingScheme() || !CanEditExclusionActionForSelfTest(action, editingRoutingScheme?.ManagedApplicationRules ?? false))
            {
                return;
            }

            using var form = new ExclusionRuleEditForm(null, NextExclusionRuleID(), action, settingsPalette, CopySelectedRuleValuesAsync);
            while (form.ShowDialog(this) == DialogResult.OK)
            {
                // The current list is copied so exclusionRules is not changed if the save fails.
                var updatedRules = exclusionRules.ToList();
                updatedRules.Add(form.Rule);
                // Added rules go through SortExclusionRules, whereas edits below keep the rule in
                // its existing position.
                if (await SaveExclusionRulesAndRefreshAsync(SortExclusionRules(updatedRules)).ConfigureAwait(true))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// In managed-application schemes, site-provided rules (SiteRuleId &gt; 0) and tunnel rules
        /// are not edited here. OpenOrEditSelectedExclusionRuleAsync sends those to the view form
        /// instead.
        /// </summary>
        private async Task EditExclusionRuleAsync()
        {
            if (!CanChangeOpenedRoutingScheme() || !ShouldEnableEditExclusionRuleForSelfTest(SelectedExclusionRules().Count))
            {
                return;
            }

            var selectedRule = SelectedExclusionRule();
            if (selectedRule == null)
            {
                return;
            }
            if ((editingRoutingScheme?.ManagedApplicationRules ?? false)
                && (selectedRule.SiteRuleId > 0 || selectedRule.Action == "tunnel"))
            {
                return;
            }

            using var form = new ExclusionRuleEditForm(selectedRule, NextExclusionRuleID(), "tunnel", settingsPalette, CopySelectedRuleValuesAsync);
            while (form.ShowDialog(this) == DialogResult.OK)
            {
                // The replacement is matched by Id, so the edited rule keeps its place in the
                // list.
                var updatedRules = exclusionRules
                    .Select(rule => rule.Id == selectedRule.Id ? form.Rule : rule)
                    .ToList();
                if (await SaveExclusionRulesAndRefreshAsync(updatedRules).ConfigureAwait(true))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Editing is allowed only when the scheme is not read-only (a null scheme counts as
        /// writable because of != true) and the view form's rule check allows it. Changes are saved
        /// only when the dialog returns OK and editing was allowed, and the rule's Id is passed so
        /// it stays selected.
        /// </summary>
        private async Task OpenSelectedExclusionRuleAsync()
        {
            var selectedRule = SelectedExclusionRule();
            if (selectedRule == null)
            {
                return;
            }

            var mayEdit = editingRoutingScheme?.ReadOnly != true
                && RoutingRuleViewForm.CanChangeValuesForSelfTest(editingRoutingScheme?.ManagedApplicationRules ?? false, selectedRule.SiteRuleId, selectedRule.AlwaysEnabled);

            using var form = new RoutingRuleViewForm(selectedRule, mayEdit, settingsPalette);
            if (form.ShowDialog(this) != DialogResult.OK || !mayEdit)
            {
                return;
            }

            var updatedRules = exclusionRules
                .Select(rule => rule.Id == selectedRule.Id ? form.Rule : rule)
                .ToList();
            await SaveExclusionRulesAndRefreshAsync(updatedRules, selectedRule.Id).ConfigureAwait(true);
        }

        private async Task OpenOrEditSelectedExclusionRuleAsync()
        {
            var selectedRule = SelectedExclusionRule();
            if (selectedRule == null)
            {
                return;
            }

            // These are the same conditions under which EditExclusionRuleAsync returns early, plus
            // read-only schemes. Such rules open in the view form, and all others go to the
            // editor.
            if ((editingRoutingScheme?.ReadOnly ?? false)
                || ((editingRoutingScheme?.ManagedApplicationRules ?? false) && (selectedRule.SiteRuleId > 0 || selectedRule.Action == "tunnel")))
            {
                await OpenSelectedExclusionRuleAsync().ConfigureAwait(true);
            }
            else
            {
                await EditExclusionRuleAsync().ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Does nothing while another busy operation is running. The request has a 20-second
        /// timeout; a timeout or any other exception is shown as a message. The finally block ends
        /// the busy state on every path, including the early return on a failed response.
        /// </summary>
        private async Task RefreshApplicationRulesFromSiteAsync()
        {
            if (!ShouldEnableApplicationRulesRefreshForSelfTest(exclusionRulesBusyDepth > 0))
            {
                return;
            }

            BeginExclusionRulesBusy();
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var response = await controlClient.RefreshApplicationRulesAsync(timeout.Token).ConfigureAwait(true);
                // This path reports the error itself and returns before
                // ApplyRoutingSchemeResponse, so the error is shown only once.
                if (!response.Success)
                {
                    ThemedMessageBox.Show(this, response.Error, "Обновление правил с сайта", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                ApplyRoutingSchemeResponse(response);
                // Any missing value in the response data falls back to a fixed text, so the
                // summary always has all three parts.
                var siteVersion = response.Data?.GetValueOrDefault("Версия правил сайта") ?? "неизвестна";
                var siteDate = response.Data?.GetValueOrDefault("Дата правил сайта") ?? "время не указано";
                var result = response.Data?.GetValueOrDefault("Результат обновления правил") ?? "правила применены";
                ThemedMessageBox.Show(
                    this,
                    $"Версия: {siteVersion}\r\nДата выпуска: {siteDate}\r\nРезультат: {result}.",
                    "Обновление правил с сайта",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                ThemedMessageBox.Show(this, exception.Message, "Обновление правил с сайта", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                EndExclusionRulesBusy();
            }
        }

        /// <summary>
        /// Passed as a callback to the rule editor. It lets the user send the given domains and IPs
        /// to a scheme chosen in the target form, and that scheme is then saved.
        /// </summary>
        private async Task CopySelectedRuleValuesAsync(IReadOnlyList<string> domains, IReadOnlyList<string> ips)
        {
            using var form = new Traffic2RoutingRuleTargetForm(routingSchemes, domains, ips, true, settingsPalette);
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            await SaveRoutingSchemeFromTraffic2ReportAsync(BuildRoutingSchemeWithTraffic2Targets(form, domains, ips)).ConfigureAwait(true);
        }

        /// <summary>
        /// The user confirms a prompt listing the names of the selected rules. Rules are then
        /// removed by Id, so every rule carrying a selected Id is dropped.
        /// </summary>
        private async Task DeleteExclusionRuleAsync()
        {
            if (!CanChangeOpenedRoutingScheme())
            {
                return;
            }

            var selectedRules = SelectedExclusionRules();
            if (selectedRules.Count == 0)
            {
                return;
            }

            var message = BuildDeleteExclusionRulesConfirmationForSelfTest(selectedRules.Select(rule => rule.Name).ToList());
            var answer = ThemedMessageBox.Show(this, message, ExclusionsTabTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
            {
                return;
            }

            var selectedIds = selectedRules.Select(rule => rule.Id).ToHashSet();
            var updatedRules = exclusionRules.Where(rule => !selectedIds.Contains(rule.Id)).ToList();
            await SaveExclusionRulesAndRefreshAsync(updatedRules).ConfigureAwait(true);
        }

        /// <summary>
        /// Moves the selected rules one step within the rules of a single action. Moving up walks
        /// the sorted indexes from the top, and moving down walks them from the bottom, so a block
        /// of adjacent selected rules shifts as a unit. For example, with [A,B,C,D] and B and C
        /// selected, moving up swaps 0/1 and then 1/2, giving [B,C,A,D].
        /// </summary>
        private async Task MoveSelectedExclusionRuleAsync(string action, int direction)
        {
            if (!CanChangeOpenedRoutingScheme())
            {
                return;
            }

            var selectedRules = SelectedExclusionRules();
            var selectedIds = selectedRules.Select(rule => rule.Id).ToHashSet();
            if (selectedIds.Count == 0)
            {
                return;
            }

            var rules = ExclusionRulesForAction(action);
            var selectedIndexes = rules
                .Select((rule, index) => (Rule: rule, Index: index))
                .Where(item => selectedIds.Contains(item.Rule.Id))
                .Select(item => item.Index)
                .OrderBy(index => index)
                .ToList();
            // The helper checks reject moves that would go past either end of the list, such as
            // moving index 0 up.
            if (direction < 0 && !ShouldEnableMoveExclusionRuleUpForSelfTest(selectedIndexes, rules.Count))
            {
                return;
            }
            if (direction > 0 && !ShouldEnableMoveExclusionRuleDownForSelfTest(selectedIndexes, rules.Count))
            {
                return;
            }

            if (direction < 0)
            {
                foreach (var index in selectedIndexes)
                {
                    (rules[index - 1], rules[index]) = (rules[index], rules[index - 1]);
                }
            }
            else
            {
                foreach (var index in selectedIndexes.OrderByDescending(index => index))
                {
                    (rules[index + 1], rules[index]) = (rules[index], rules[index + 1]);
                }
            }

            // Rules of every other action are kept, the reordered rules of this action are
            // appended, and the whole list is then passed through SortExclusionRules, as in
            // AddExclusionRuleAsync.
            var updatedRules = exclusionRules.Where(rule => !string.Equals(rule.Action, action, StringComparison.Ordinal)).ToList();
            updatedRules.AddRange(rules);
            updatedRules = SortExclusionRules(updatedRules);
            await SaveExclusionRulesAndRefreshAsync(updatedRules, selectedIds).ConfigureAwait(true);
        }

        /// <summary>
        /// Only selected rules whose action matches are changed. An AlwaysEnabled rule stays
        /// enabled even when disabling, because of the || in Enabled.
        /// </summary>
        private async Task SetSelectedExclusionRulesEnabledAsync(string action, bool enabled)
        {
            if (!CanChangeOpenedRoutingScheme())
            {
                return;
            }

            var selectedRules = SelectedExclusionRules();
            var selectedIds = selectedRules.Select(rule => rule.Id).ToHashSet();
            if (selectedIds.Count == 0)
            {
                return;
            }

            var updatedRules = exclusionRules.Select(rule =>
            {
                if (!selectedIds.Contains(rule.Id) || !string.Equals(rule.Action, action, StringComparison.Ordinal))
                {
                    return rule;
                }

                // A new rule with copied collections is built instead of changing the existing
                // one, so the current exclusionRules stays untouched if the save fails.
                return new ExclusionRuleInfo
                {
                    Id = rule.Id,
                    SiteRuleId = rule.SiteRuleId,
                    AlwaysEnabled = rule.AlwaysEnabled,
                    Enabled = rule.AlwaysEnabled || enabled,
                    Name = rule.Name,
                    Programs = rule.Programs.ToList(),
                    Domains = CopyRuleValues(rule.Domains),
                    IPs = CopyRuleValues(rule.IPs),
                    Protocols = rule.Protocols.ToList(),
                    Ports = rule.Ports.ToList(),
                    Action = rule.Action
                };
            }).ToList();
            await SaveExclusionRulesAndRefreshAsync(updatedRules, selectedIds).ConfigureAwait(true);
        }
        /// <summary>
        /// Zero means nothing to reselect and becomes an empty set; any other Id becomes a
        /// one-element set, so 7 becomes {7}.
        /// </summary>
        private async Task<bool> SaveExclusionRulesAndRefreshAsync(IReadOnlyList<ExclusionRuleInfo> rules, int selectedRuleId = 0)
        {
            return await SaveExclusionRulesAndRefreshAsync(rules, selectedRuleId == 0 ? new HashSet<int>() : new HashSet<int> { selectedRuleId }).ConfigureAwait(true);
        }
    }
}
