namespace Jalvirio.UI;

sealed partial class SettingsForm
{
    private ThemedTable CreateListView(params (string Title, int Width)[] columns)
    {
        return new ThemedTable(columns.Select(column => new ThemedTableColumn { Title = column.Title, Width = column.Width }))
        {
            Dock = DockStyle.Fill
        };
    }

    /// <summary>
    /// One column for each value that FillRoutingSchemesList puts in a row.
    /// </summary>
    private ThemedTable CreateRoutingSchemesTable()
    {
        return CreateListView(
            ("Активна", 70),
            ("Название", 240),
            ("Правил", 70),
            ("Доменов", 80),
            ("IP-адресов", 90),
            ("Создана", 150),
            ("Изменена", 150));
    }

    private ThemedButton CreateRefreshButton()
    {
        return new ThemedButton { Dock = DockStyle.Right, Width = 110, Text = "Обновить" };
    }

    private async Task RefreshExclusionRulesAsync()
    {
        BeginExclusionRulesBusy();
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
            ControlResponse response = await controlClient.GetRoutingSchemesAsync(timeout.Token).ConfigureAwait(true);
            ApplyRoutingSchemeResponse(response);
        }
        catch (Exception exception)
        {
            // As on the servers tab, the list shows one error row without a scheme tag, so no
            // scheme button acts on it and the rest of the window keeps working.
            routingSchemesList.SetRows([new ThemedTableRow
            {
                Values = [string.Empty, "Ошибка связи: " + TrimText(exception.Message)],
                ToolTipText = exception.Message
            }]);
        }
        finally
        {
            EndExclusionRulesBusy();
        }
    }

    private async Task CreateRoutingSchemeAsync()
    {
        var prompt = PromptForNewRoutingScheme();
        // A blank name is treated like a cancel, as on rename.
        if (prompt is not { } created || string.IsNullOrWhiteSpace(created.Name))
        {
            return;
        }

        // The id follows the "scheme-" + Unix milliseconds form of BuildRoutingSchemeWithTraffic2Targets.
        var scheme = new RoutingSchemeInfo
        {
            Id = "scheme-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Name = created.Name.Trim(),
            Rules = created.Rules,
            RuleActionOrder = created.RuleActionOrder
        };
        await SaveRoutingSchemeAsync(scheme, "Схемы маршрутизации").ConfigureAwait(true);
    }

    private async Task SaveCurrentRoutingSchemeOrderAsync()
    {
        if (editingRoutingScheme is null || editingRoutingScheme.ReadOnly)
        {
            return;
        }

        await SaveRoutingSchemeAsync(
            CopyRoutingScheme(editingRoutingScheme, editingRoutingScheme.Rules, exclusionSectionActionOrder.ToList()),
            ExclusionsTabTitle).ConfigureAwait(true);
    }

    /// <summary>
    /// Saves the opened scheme with these rules and, once the reply is applied, selects again the
    /// rules whose ids were passed. False after a refused or failed save, which leaves the cached
    /// rules as they were.
    /// </summary>
    private async Task<bool> SaveExclusionRulesAndRefreshAsync(IReadOnlyList<ExclusionRuleInfo> rules, HashSet<int> selectedRuleIds)
    {
        if (editingRoutingScheme is null)
        {
            return false;
        }

        // The stored section order is sent, not an unsaved drag order; that one is saved when
        // order editing ends.
        var scheme = CopyRoutingScheme(editingRoutingScheme, rules.ToList(), NormalizeExclusionActionOrder(editingRoutingScheme.RuleActionOrder));
        if (!await SaveRoutingSchemeAsync(scheme, ExclusionsTabTitle).ConfigureAwait(true))
        {
            return false;
        }

        foreach (var list in ExclusionRuleLists())
        {
            list.SelectRows(row => row.Tag is ExclusionRuleInfo rule && selectedRuleIds.Contains(rule.Id));
        }

        UpdateExclusionRuleButtons();
        return true;
    }

    /// <summary>
    /// Sends one scheme while the lists are locked and applies the reply. A refused save or a
    /// connection error is shown under the caption and gives false.
    /// </summary>
    private async Task<bool> SaveRoutingSchemeAsync(RoutingSchemeInfo scheme, string caption)
    {
        BeginExclusionRulesBusy();
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
            ControlResponse response = await controlClient.SaveRoutingSchemeAsync(scheme, timeout.Token).ConfigureAwait(true);
            if (!response.Success)
            {
                ThemedMessageBox.Show(this, response.Error, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            ApplyRoutingSchemeResponse(response);
            return true;
        }
        catch (Exception exception)
        {
            ThemedMessageBox.Show(this, exception.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            EndExclusionRulesBusy();
        }
    }

    private static RoutingSchemeInfo CopyRoutingScheme(RoutingSchemeInfo scheme, List<ExclusionRuleInfo> rules, List<string> ruleActionOrder)
    {
        return new RoutingSchemeInfo
        {
            Id = scheme.Id,
            Name = scheme.Name,
            Active = scheme.Active,
            System = scheme.System,
            LockedName = scheme.LockedName,
            ReadOnly = scheme.ReadOnly,
            ManagedApplicationRules = scheme.ManagedApplicationRules,
            CreatedAt = scheme.CreatedAt,
            UpdatedAt = scheme.UpdatedAt,
            RuleActionOrder = ruleActionOrder,
            Rules = rules
        };
    }

    /// <summary>
    /// Continues past the highest id of the opened scheme, like BuildRoutingSchemeWithTraffic2Targets.
    /// </summary>
    private int NextExclusionRuleID()
    {
        return exclusionRules.Count == 0 ? 1 : exclusionRules.Max(rule => rule.Id) + 1;
    }

    /// <summary>
    /// The domain twin of NormalizeTraffic2RoutingIPs: trimmed, blanks dropped, and the first
    /// occurrence of each kept, matched ignoring case.
    /// </summary>
    internal static List<string> NormalizeTraffic2RoutingDomains(IReadOnlyList<string> domains)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<string> normalized = [];
        foreach (string rawValue in domains)
        {
            string value = rawValue.Trim();
            if (value.Length != 0 && seen.Add(value))
            {
                normalized.Add(value);
            }
        }

        return normalized;
    }

    /// <summary>
    /// Adds the values to the chosen existing rule, or appends a new enabled rule with the next id,
    /// name and action. Values of an unticked kind are left out.
    /// </summary>
    internal static List<ExclusionRuleInfo> BuildRulesWithTraffic2TargetsForSelfTest(IReadOnlyList<ExclusionRuleInfo> existingRules, IReadOnlyList<string> domains, IReadOnlyList<string> ips, int selectedRuleID, int nextRuleId, string newRuleName, string newRuleAction, bool includeDomains, bool includeIPs)
    {
        List<string> addedDomains = includeDomains ? NormalizeTraffic2RoutingDomains(domains) : [];
        List<string> addedIPs = includeIPs ? NormalizeTraffic2RoutingIPs(ips) : [];
        if (selectedRuleID > 0)
        {
            return existingRules
                .Select(rule => rule.Id == selectedRuleID ? CopyExclusionRuleWithAddedTraffic2Targets(rule, addedDomains, addedIPs) : rule)
                .ToList();
        }

        List<ExclusionRuleInfo> rules = existingRules.ToList();
        rules.Add(CopyExclusionRuleWithAddedTraffic2Targets(
            new ExclusionRuleInfo { Id = nextRuleId, Name = newRuleName, Enabled = true, Action = newRuleAction },
            addedDomains,
            addedIPs));
        return rules;
    }

    /// <summary>
    /// Every section offers the same buttons; under managed application rules the tunnel section
    /// hides some of them (ShouldShowExclusionRuleActionButtonForSelfTest). An unknown action gets
    /// none.
    /// </summary>
    internal static IReadOnlyList<string> BuildExclusionButtonsForSelfTest(string action)
    {
        if (action is not ("tunnel" or "direct" or "block"))
        {
            return [];
        }

        return ["+:110", "-:110", "Изменить:110", "Открыть:110", "Включить:110", "Выключить:110", "↑:110", "↓:110"];
    }

    internal static string BuildRoutingSchemeActiveMarkerForSelfTest() => "✓";

    internal static string FormatExclusionEnabledForSelfTest(bool enabled) => enabled ? "✓" : string.Empty;

    internal static string RoutingSchemeEditorButtonTextForSelfTest(bool readOnly) => readOnly ? "Открыть" : "Изменить";

    internal static string BuildDeleteExclusionRulesConfirmationForSelfTest(IReadOnlyList<string> names)
    {
        return names.Count == 1
            ? $"Удалить правило \"{names[0]}\"?"
            : $"Удалить правила ({names.Count}): " + string.Join(", ", names.Select(name => $"\"{name}\"")) + "?";
    }

    internal static string BuildCreateRoutingSchemeDialogTitleForSelfTest() => "Новая схема маршрутизации";

    internal static IReadOnlyList<string> BuildCreateRoutingSchemeDialogLabelsForSelfTest() => ["Название:", "На основе:"];

    internal static bool CanChangeOpenedRoutingSchemeForSelfTest(bool readOnly, bool busy) => !readOnly && !busy;

    /// <summary>
    /// With managed application rules the tunnel section belongs to the site, so no rule can be
    /// added there.
    /// </summary>
    internal static bool CanEditExclusionActionForSelfTest(string action, bool managedApplicationRules)
    {
        return !managedApplicationRules || action != "tunnel";
    }

    /// <summary>
    /// The editor stays open only while the scheme it shows is still in the list.
    /// </summary>
    internal static bool ShouldKeepRoutingSchemeEditorForSelfTest(string? editingSchemeId, IReadOnlyList<string> schemeIds)
    {
        return !string.IsNullOrEmpty(editingSchemeId) && schemeIds.Contains(editingSchemeId!);
    }

    internal static bool ShouldEnableRoutingSchemeActionForSelfTest(bool busy, bool hasSelection, bool allowed) => !busy && hasSelection && allowed;

    internal static bool ShouldEnableRoutingSchemeListForSelfTest(bool busy) => !busy;

    internal static bool ShouldEnableExclusionRulesListForSelfTest(bool busy) => !busy;

    internal static bool ShouldEnableExclusionRuleActionForSelfTest(bool busy, int selectedCount) => !busy && selectedCount > 0;

    internal static bool ShouldEnableSetExclusionRuleStateForSelfTest(bool busy, int selectedCount) => !busy && selectedCount > 0;

    internal static bool ShouldEnableEditExclusionRuleForSelfTest(int selectedCount) => selectedCount == 1;

    internal static bool ShouldEnableMoveExclusionRuleUpForSelfTest(IReadOnlyList<int> selectedIndexes, int count)
    {
        return selectedIndexes.Count > 0 && selectedIndexes.All(index => index > 0 && index < count);
    }

    internal static bool ShouldEnableMoveExclusionRuleDownForSelfTest(IReadOnlyList<int> selectedIndexes, int count)
    {
        return selectedIndexes.Count > 0 && selectedIndexes.All(index => index >= 0 && index < count - 1);
    }
}
