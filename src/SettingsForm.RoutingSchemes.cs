/*
 * Drives the routing part of the settings form: it sets which server controls are enabled, fills
 * the routing scheme table and the three exclusion rule tables, and sends scheme activate, rename
 * and delete requests through controlClient. Exclusion rules come from control response rows
 * (ParseExclusionRules) or from a scheme's rule list. They are sorted by the section order and
 * split by Action into the tunnel, direct and block tables, and each row's Tag holds its rule.
 * Button state depends on the exclusionRulesBusyDepth counter, the opened editingRoutingScheme and
 * the one table that holds a selection. Each scheme request raises that counter before it is sent
 * and lowers it in a finally block.
 */
using System.Globalization;
using System.Net;
using System.Windows.Forms;

namespace Jalvirio.UI;

internal sealed partial class SettingsForm : ThemedForm
{
    /// <summary>
    /// All three controls are disabled while refreshingServers is set. The combo box also needs at
    /// least one item and reads the checkbox's Checked value, not its Enabled value. The edit
    /// button gets 0 as the selected ID when no server is selected.
    /// </summary>
    private void UpdateServerSelectorEnabled()
    {
        liveServerChangeCheckBox.Enabled = !refreshingServers && ShouldEnableLiveServerChangeCheckBox(currentTunnelState);
        serversCombo.Enabled = !refreshingServers &&
            serversCombo.Items.Count > 0 &&
            ShouldEnableServerSelector(currentTunnelState, liveServerChangeCheckBox.Checked);
        editServerButton.Enabled = ShouldEnableServerEditButton(
            !refreshingServers,
            SelectedServer()?.Id ?? 0,
            currentServerID,
            currentTunnelState);
    }

    /// <summary>
    /// Returns 0 when Data is null, the "Текущий сервер" key is missing or its text is not an
    /// integer. For example "7" gives 7 and "abc" gives 0.
    /// </summary>
    private static int CurrentServerID(ControlResponse response)
    {
        return response.Data != null &&
            response.Data.TryGetValue("Текущий сервер", out string value) &&
            int.TryParse(value, out int serverID)
                ? serverID
                : 0;
    }

    /// <summary>
    /// Both values must match. A result tagged with version 3 and server 5 counts only while the
    /// current version is still 3 and the current server is 5. Any later version bump makes it
    /// stale.
    /// </summary>
    internal static bool IsCurrentServerSelection(
        int operationVersion,
        int currentVersion,
        int operationServerID,
        int currentServerID)
    {
        return operationVersion == currentVersion && operationServerID == currentServerID;
    }

    /// <summary>
    /// Builds one seven-column row per scheme, in the order of routingSchemes. The Tag keeps the
    /// scheme object so SelectedRoutingScheme can read it back. Buttons are recomputed after
    /// SetRows so they match the new rows.
    /// </summary>
    private void FillRoutingSchemesList()
    {
        List<ThemedTableRow> rows = new List<ThemedTableRow>();
        foreach (RoutingSchemeInfo scheme in routingSchemes)
        {
            (int domains, int ips) = CountRoutingSchemeValues(scheme.Rules);
            rows.Add(new ThemedTableRow
            {
                Values = new[]
                {
                    scheme.Active ? BuildRoutingSchemeActiveMarkerForSelfTest() : string.Empty,
                    scheme.Name,
                    scheme.Rules.Count.ToString(CultureInfo.InvariantCulture),
                    domains.ToString(CultureInfo.InvariantCulture),
                    ips.ToString(CultureInfo.InvariantCulture),
                    FormatRoutingSchemeTime(scheme.CreatedAt),
                    FormatRoutingSchemeTime(scheme.UpdatedAt),
                },
                Tag = scheme,
            });
        }

        routingSchemesList.SetRows(rows);
        UpdateRoutingSchemeButtons();
    }

    /// <summary>
    /// Sums the entries across rules. Two rules with 3 and 2 domains give 5 domains, and an empty
    /// rule list gives (0, 0).
    /// </summary>
    private static (int Domains, int Ips) CountRoutingSchemeValues(IReadOnlyList<ExclusionRuleInfo> rules)
    {
        return (
            rules.Sum(rule => rule.Domains.Count),
            rules.Sum(rule => rule.IPs.Count));
    }

    /// <summary>
    /// Text with no offset is read as UTC because of AssumeUniversal, then shown in local time.
    /// Text that does not parse, including an empty string, is returned unchanged.
    /// </summary>
    private static string FormatRoutingSchemeTime(string value)
    {
        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out DateTimeOffset time)
                ? time.LocalDateTime.ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture)
                : value;
    }

    private void FillExclusionRulesList()
    {
        // The field itself is replaced with the sorted list, so later ExclusionRulesForAction
        // calls see rules in the same order as the tables.
        exclusionRules = SortExclusionRules(exclusionRules, exclusionSectionActionOrder);
        List<ThemedTableRow> tunnelRows = new List<ThemedTableRow>();
        List<ThemedTableRow> directRows = new List<ThemedTableRow>();
        List<ThemedTableRow> blockRows = new List<ThemedTableRow>();
        foreach (ExclusionRuleInfo rule in exclusionRules)
        {
            ThemedTableRow row = new ThemedTableRow
            {
                Values = new[] { FormatExclusionEnabledForSelfTest(rule.Enabled), rule.Name },
                Tag = rule,
            };
            // Any action other than "direct" or "block", including unknown ones, lands in the
            // tunnel table. This matches the default branch of ExclusionRuleListForAction.
            switch (rule.Action)
            {
                case "direct":
                    directRows.Add(row);
                    break;
                case "block":
                    blockRows.Add(row);
                    break;
                default:
                    tunnelRows.Add(row);
                    break;
            }
        }

        tunnelExclusionRulesList.SetRows(tunnelRows);
        directExclusionRulesList.SetRows(directRows);
        blockExclusionRulesList.SetRows(blockRows);
    }

    /// <summary>
    /// Unknown or empty actions get the same label as "tunnel".
    /// </summary>
    private static string FormatExclusionAction(string action)
    {
        return action switch
        {
            "direct" => "Напрямую",
            "tunnel" => "В туннель",
            "block" => "Блокировать",
            _ => "В туннель",
        };
    }

    /// <summary>
    /// With the default order, tunnel is 0, direct is 1 and block is 2.
    /// </summary>
    private static int ExclusionRuleActionOrder(string action)
    {
        return ExclusionRuleActionOrder(action, DefaultExclusionActionOrder());
    }

    private static int ExclusionRuleActionOrder(string action, IReadOnlyList<string> actionOrder)
    {
        List<string> normalized = NormalizeExclusionActionOrder(actionOrder);
        int index = normalized.IndexOf(action);
        // The normalized order always contains "direct", so an unknown action never yields -1. For
        // the order [block, tunnel, direct], the action "foo" sorts at 2.
        return index >= 0 ? index : normalized.IndexOf("direct");
    }

    private static IReadOnlyList<string> DefaultExclusionActionOrder()
    {
        return new[] { "tunnel", "direct", "block" };
    }

    /// <summary>
    /// Keeps the first occurrence of each of the three known actions in the given order and drops
    /// unknown values and repeats. It then appends any known action still missing, in default
    /// order, so the result always has exactly three entries. For example ["block", "x", "block"]
    /// becomes [block, tunnel, direct], and null becomes the default order.
    /// </summary>
    private static List<string> NormalizeExclusionActionOrder(IReadOnlyList<string> order)
    {
        List<string> normalized = new List<string>();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string action in order ?? Array.Empty<string>())
        {
            if ((action == "tunnel" || action == "direct" || action == "block") &&
                seen.Add(action))
            {
                normalized.Add(action);
            }
        }

        foreach (string action in DefaultExclusionActionOrder())
        {
            if (seen.Add(action))
            {
                normalized.Add(action);
            }
        }

        return normalized;
    }

    private static List<ExclusionRuleInfo> SortExclusionRules(IReadOnlyList<ExclusionRuleInfo> rules)
    {
        return SortExclusionRules(rules, DefaultExclusionActionOrder());
    }

    /// <summary>
    /// OrderBy is a stable sort, so rules with the same action keep their incoming relative order.
    /// Only whole sections move.
    /// </summary>
    private static List<ExclusionRuleInfo> SortExclusionRules(
        IReadOnlyList<ExclusionRuleInfo> rules,
        IReadOnlyList<string> actionOrder)
    {
        return
            rules
            .OrderBy(rule => ExclusionRuleActionOrder(rule.Action, actionOrder))
            .ToList();
    }

    /// <summary>
    /// A null input gives an empty list. Rows with fewer than 9 values, or a first value that is
    /// not an integer, are skipped silently. Columns 0–8 are ID, enabled text, name, programs,
    /// domains, IPs, protocols, ports and action. Column 9 is an optional site rule ID, which
    /// becomes 0 when missing or not a number. Column 10 is an optional always-enabled flag, which
    /// is true only when it parses as true.
    /// </summary>
    private static List<ExclusionRuleInfo> ParseExclusionRules(List<ControlTableRow> rows)
    {
        List<ExclusionRuleInfo> output = new List<ExclusionRuleInfo>();
        if (rows == null)
        {
            return output;
        }

        foreach (ControlTableRow row in rows)
        {
            List<string> values = row.Values;
            if (values.Count >= 9 && int.TryParse(values[0], out int id))
            {
                output.Add(new ExclusionRuleInfo
                {
                    Id = id,
                    SiteRuleId = values.Count > 9 && long.TryParse(values[9], out long siteRuleId) ? siteRuleId : 0,
                    AlwaysEnabled = values.Count > 10 && bool.TryParse(values[10], out bool alwaysEnabled) && alwaysEnabled,
                    Enabled = values[1].Equals("включено", StringComparison.OrdinalIgnoreCase),
                    Name = values[2],
                    Programs = SplitRuleValues(values[3]),
                    Domains = SplitRuleValues(values[4]).Select(value => new RuleValueInfo
                    {
                        Value = value,
                        Enabled = true,
                    }).ToList(),
                    IPs = SplitRuleValues(values[5]).Select(value => new RuleValueInfo
                    {
                        Value = value,
                        Enabled = true,
                    }).ToList(),
                    Protocols = SplitRuleValues(values[6]),
                    Ports = SplitRulePorts(values[7]),
                    Action = values[8],
                });
            }
        }

        return output;
    }

    internal static List<string> SplitRuleValues(string value)
    {
        // Splits on commas, trims each part and drops empty parts. For example " a, ,b " gives
        // ["a", "b"], and an empty string gives an empty list.
        return value.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
    }

    /// <summary>
    /// Every list is rebuilt and every RuleValueInfo is a new object, so editing the clone's lists
    /// or values leaves the original rule untouched.
    /// </summary>
    private static ExclusionRuleInfo CloneExclusionRule(ExclusionRuleInfo rule)
    {
        return new ExclusionRuleInfo
        {
            Id = rule.Id,
            SiteRuleId = rule.SiteRuleId,
            AlwaysEnabled = rule.AlwaysEnabled,
            Enabled = rule.Enabled,
            Name = rule.Name,
            Programs = rule.Programs.ToList(),
            Domains = CopyRuleValues(rule.Domains),
            IPs = CopyRuleValues(rule.IPs),
            Protocols = rule.Protocols.ToList(),
            Ports = rule.Ports.ToList(),
            Action = rule.Action,
        };
    }

    private static List<RuleValueInfo> CopyRuleValues(IReadOnlyList<RuleValueInfo> values)
    {
        return CopyRuleValuesForSelfTest(values);
    }

    /// <summary>
    /// Makes a new RuleValueInfo for each entry and copies Identifier, Value and Enabled. The input
    /// order is kept.
    /// </summary>
    internal static List<RuleValueInfo> CopyRuleValuesForSelfTest(IReadOnlyList<RuleValueInfo> values)
    {
        return values.Select(value => new RuleValueInfo
        {
            Identifier = value.Identifier,
            Value = value.Value,
            Enabled = value.Enabled,
        }).ToList();
    }

    private static ExclusionRuleInfo CopyExclusionRuleWithAddedDomains(
        ExclusionRuleInfo rule,
        IReadOnlyList<string> domains)
    {
        List<RuleValueInfo> copiedDomains = CopyRuleValues(rule.Domains);
        // The set is seeded with the existing values only to test new ones. Duplicates already in
        // the rule stay in the list.
        HashSet<string> seen = new HashSet<string>(copiedDomains.Select(value => value.Value), StringComparer.OrdinalIgnoreCase);
        foreach (string domain in domains)
        {
            // Matching ignores case and does not trim. With "A.com" already present, adding
            // ["a.com", "b.com", "B.com"] appends only "b.com", marked as enabled.
            if (seen.Add(domain))
            {
                copiedDomains.Add(new RuleValueInfo { Value = domain, Enabled = true });
            }
        }

        return new ExclusionRuleInfo
        {
            Id = rule.Id,
            SiteRuleId = rule.SiteRuleId,
            AlwaysEnabled = rule.AlwaysEnabled,
            Enabled = rule.Enabled,
            Name = rule.Name,
            Programs = rule.Programs.ToList(),
            Domains = copiedDomains,
            IPs = CopyRuleValues(rule.IPs),
            Protocols = rule.Protocols.ToList(),
            Ports = rule.Ports.ToList(),
            Action = rule.Action,
        };
    }

    private static ExclusionRuleInfo CopyExclusionRuleWithAddedTraffic2Targets(
        ExclusionRuleInfo rule,
        IReadOnlyList<string> domains,
        IReadOnlyList<string> ips)
    {
        // Domains and IPs are merged separately with the same rule as
        // CopyExclusionRuleWithAddedDomains. Existing entries keep their order and flags, and new
        // values are appended as enabled.
        List<RuleValueInfo> copiedDomains = CopyRuleValues(rule.Domains);
        HashSet<string> seenDomains = new HashSet<string>(
            copiedDomains.Select(value => value.Value),
            StringComparer.OrdinalIgnoreCase);
        foreach (string domain in domains)
        {
            if (seenDomains.Add(domain))
            {
                copiedDomains.Add(new RuleValueInfo { Value = domain, Enabled = true });
            }
        }

        List<RuleValueInfo> copiedIPs = CopyRuleValues(rule.IPs);
        // Ignoring case matters for IPv6 text, where "FE80::1" and "fe80::1" count as the same
        // value.
        HashSet<string> seenIPs = new HashSet<string>(
            copiedIPs.Select(value => value.Value),
            StringComparer.OrdinalIgnoreCase);
        foreach (string ip in ips)
        {
            if (seenIPs.Add(ip))
            {
                copiedIPs.Add(new RuleValueInfo { Value = ip, Enabled = true });
            }
        }

        return new ExclusionRuleInfo
        {
            Id = rule.Id,
            SiteRuleId = rule.SiteRuleId,
            AlwaysEnabled = rule.AlwaysEnabled,
            Enabled = rule.Enabled,
            Name = rule.Name,
            Programs = rule.Programs.ToList(),
            Domains = copiedDomains,
            IPs = copiedIPs,
            Protocols = rule.Protocols.ToList(),
            Ports = rule.Ports.ToList(),
            Action = rule.Action,
        };
    }

    private static List<string> NormalizeTraffic2RoutingIPs(IReadOnlyList<string> ips)
    {
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> normalized = new List<string>();
        foreach (string rawValue in ips)
        {
            string value = rawValue.Trim();
            if (value.Length != 0 && IPAddress.TryParse(value, out _) && seen.Add(value))
            {
                normalized.Add(value);
            }
        }

        return normalized;
    }

    private static List<string> SplitTraffic2CellValues(string value)
    {
        // Uses the same comma, trim and drop-empty splitting as SplitRuleValues.
        return value.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
    }

    private static string ValueAt(IReadOnlyList<string> row, int index)
    {
        // An index out of range, including the -1 that FindColumnIndex returns for a missing
        // column, reads as an empty string instead of throwing.
        return index >= 0 && index < row.Count ? row[index] : string.Empty;
    }

    private static int FindColumnIndex(IReadOnlyList<string> columns, string column)
    {
        // Uses an exact, case-sensitive match and returns the first matching column.
        for (int index = 0; index < columns.Count; index++)
        {
            if (string.Equals(columns[index], column, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    private static string BuildDNSProxyTunnelRuleName(IReadOnlyList<ExclusionRuleInfo> rules)
    {
        const string prefix = "DNS proxy tunnel";
        // Name comparison ignores case, so an existing "dns proxy tunnel" blocks the base name.
        HashSet<string> names = new HashSet<string>(rules.Select(rule => rule.Name), StringComparer.OrdinalIgnoreCase);
        if (!names.Contains(prefix))
        {
            return prefix;
        }

        // The numbered names start at 2. If the base name and "DNS proxy tunnel 2" are taken, the
        // result is "DNS proxy tunnel 3". The set is finite, so the loop always ends.
        for (int index = 2; ; index++)
        {
            string candidate = $"{prefix} {index}";
            if (!names.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    internal static List<int> SplitRulePorts(string value)
    {
        // Parts that are not integers become 0 and are then dropped together with negative values.
        // For example "80, x, -1, 443" gives [80, 443].
        return SplitRuleValues(value).Select(item => int.TryParse(item, out int port) ? port : 0).Where(port => port > 0).ToList();
    }

    private ExclusionRuleInfo SelectedExclusionRule()
    {
        // Returns null when no table has a selection or the row's Tag is not a rule.
        return SelectedExclusionRulesList()?.SelectedRow?.Tag as ExclusionRuleInfo;
    }

    private List<ExclusionRuleInfo> SelectedExclusionRules()
    {
        ThemedTable selectedList = SelectedExclusionRulesList();
        if (selectedList == null)
        {
            return new List<ExclusionRuleInfo>();
        }

        // Collects only the rules from the one table that holds the selection. When nothing is
        // selected the list is empty.
        return selectedList.SelectedRows.Select(row => row.Tag).OfType<ExclusionRuleInfo>().ToList();
    }

    private List<ExclusionRuleInfo> ExclusionRulesForAction(string action)
    {
        // Matches Action exactly and case-sensitively. Only rules whose Action equals the given
        // string are returned.
        return exclusionRules.Where(rule => string.Equals(rule.Action, action, StringComparison.Ordinal)).ToList();
    }

    private IReadOnlyList<ThemedTable> ExclusionRuleLists()
    {
        // This order decides which table SelectedExclusionRulesList checks first.
        return new[]
        {
            tunnelExclusionRulesList,
            directExclusionRulesList,
            blockExclusionRulesList,
        };
    }

    private ThemedTable ExclusionRuleListForAction(string action)
    {
        return action switch
        {
            "direct" => directExclusionRulesList,
            "block" => blockExclusionRulesList,
            _ => tunnelExclusionRulesList,
        };
    }

    private ThemedTable SelectedExclusionRulesList()
    {
        // Relies on HandleExclusionRuleSelectionChanged leaving a selection in at most one table.
        return ExclusionRuleLists().FirstOrDefault(list => list.SelectedRows.Count > 0);
    }

    private void HandleExclusionRuleSelectionChanged(ThemedTable selectedList)
    {
        // The flag stops re-entry while the other tables are being cleared. The guarded call also
        // skips the button update.
        if (updatingExclusionRuleSelection)
        {
            return;
        }

        updatingExclusionRuleSelection = true;
        try
        {
            // Deselecting rows leaves the other tables as they are. Only a new selection clears
            // them, so selection stays within one table.
            if (selectedList.SelectedRows.Count > 0)
            {
                foreach (ThemedTable list in ExclusionRuleLists())
                {
                    if (!ReferenceEquals(list, selectedList))
                    {
                        list.ClearSelection();
                    }
                }
            }
        }
        finally
        {
            updatingExclusionRuleSelection = false;
        }

        UpdateExclusionRuleButtons();
    }

    private List<int> SelectedExclusionRuleIndices()
    {
        ThemedTable selectedList = SelectedExclusionRulesList();
        // Indices are sorted in ascending order because the move checks below take the list in
        // that order.
        return selectedList == null
            ? new List<int>()
            : selectedList.SelectedIndices.OrderBy(index => index).ToList();
    }

    private void UpdateExclusionRuleButtons()
    {
        List<int> selectedIndices = SelectedExclusionRuleIndices();
        bool busy = exclusionRulesBusyDepth > 0;
        bool canModify = CanChangeOpenedRoutingSchemeForSelfTest(editingRoutingScheme?.ReadOnly == true, busy);
        bool managedApplicationRules = editingRoutingScheme?.ManagedApplicationRules == true;
        applicationRulesRefreshButton.Enabled = ShouldEnableApplicationRulesRefreshForSelfTest(busy);
        exclusionRulesOrderButton.Enabled = canModify;
        ThemedTable selectedList = SelectedExclusionRulesList();
        List<ExclusionRuleInfo> selectedListRules = SelectedExclusionRules();
        // For schemes with managed application rules, a selected rule with a non-zero SiteRuleId
        // blocks edit, delete and move.
        bool canChangeSelection =
            canModify &&
            (!managedApplicationRules ||
             selectedListRules.All(rule => rule.SiteRuleId == 0));
        // Disable is blocked if any selected rule is marked AlwaysEnabled.
        bool canDisableSelection =
            canModify &&
            selectedListRules.All(rule => !rule.AlwaysEnabled);
        foreach (ThemedButton button in exclusionRuleActionButtons)
        {
            // Each button's Tag has the form "command:action". For example "up:direct" gives the
            // command "up" and the action "direct". A missing Tag gives an empty command, which
            // disables the button.
            string[] parts = (button.Tag?.ToString() ?? string.Empty).Split(':');
            string command = parts.Length > 0 ? parts[0] : string.Empty;
            string action = parts.Length > 1 ? parts[1] : string.Empty;
            // Row commands are enabled only when the selection is in the table for the button's
            // own action.
            bool rowContext = selectedList != null && ReferenceEquals(selectedList, ExclusionRuleListForAction(action));
            button.Visible = ShouldShowExclusionRuleActionButtonForSelfTest(action, command, managedApplicationRules);
            button.Enabled = command switch
            {
                "add" => canModify && CanEditExclusionActionForSelfTest(action, managedApplicationRules),
                "enable" => rowContext && canModify && ShouldEnableSetExclusionRuleStateForSelfTest(busy, selectedIndices.Count),
                "disable" => rowContext && canDisableSelection && ShouldEnableSetExclusionRuleStateForSelfTest(busy, selectedIndices.Count),
                "open" => rowContext && !busy && selectedIndices.Count == 1,
                "edit" => rowContext && canChangeSelection && !busy && ShouldEnableEditExclusionRuleForSelfTest(selectedIndices.Count),
                "delete" => rowContext && canChangeSelection && ShouldEnableExclusionRuleActionForSelfTest(busy, selectedIndices.Count),
                "up" => rowContext && canChangeSelection && !busy && ShouldEnableMoveExclusionRuleUpForSelfTest(
                    selectedIndices,
                    ExclusionRulesForAction(action).Count),
                "down" => rowContext && canChangeSelection && !busy && ShouldEnableMoveExclusionRuleDownForSelfTest(
                    selectedIndices,
                    ExclusionRulesForAction(action).Count),
                "refresh-site" => canModify,
                _ => false,
            };
        }
    }

    /// <summary>
    /// A button is hidden only for managed application rules in the tunnel section, and only for
    /// commands other than enable, disable and open. With managed rules, "add:tunnel" is hidden
    /// while "add:direct" stays visible.
    /// </summary>
    internal static bool ShouldShowExclusionRuleActionButtonForSelfTest(
        string action,
        string command,
        bool managedApplicationRules)
    {
        return !managedApplicationRules ||
                         action != "tunnel" ||
                         command == "enable" ||
                         command == "disable" ||
                         command == "open";
    }

    private RoutingSchemeInfo SelectedRoutingScheme()
    {
        return routingSchemesList.SelectedRow?.Tag as RoutingSchemeInfo;
    }

    /// <summary>
    /// Uses the opened editingRoutingScheme, not the row selected in the scheme list. No opened
    /// scheme counts as not read-only.
    /// </summary>
    private bool CanChangeOpenedRoutingScheme()
    {
        return CanChangeOpenedRoutingSchemeForSelfTest(editingRoutingScheme?.ReadOnly == true, exclusionRulesBusyDepth > 0);
    }

    private void UpdateRoutingSchemeButtons()
    {
        RoutingSchemeInfo selected = SelectedRoutingScheme();
        bool busy = exclusionRulesBusyDepth > 0;
        // Creating a scheme needs no selection and is blocked only while a request is in progress.
        createRoutingSchemeButton.Enabled = !busy;
        // Only an inactive scheme can be activated. Rename needs a scheme that is neither
        // name-locked nor read-only. Delete needs one that is neither system, active nor read-only. The editor
        // button stays available for read-only schemes and only changes its text.
        activateRoutingSchemeButton.Enabled = ShouldEnableRoutingSchemeActionForSelfTest(busy, selected != null, selected != null && !selected.Active);
        renameRoutingSchemeButton.Enabled = ShouldEnableRoutingSchemeActionForSelfTest(busy, selected != null, selected != null && !selected.LockedName && !selected.ReadOnly);
        editRoutingSchemeButton.Enabled = ShouldEnableRoutingSchemeActionForSelfTest(busy, selected != null, selected != null);
        editRoutingSchemeButton.Text = RoutingSchemeEditorButtonTextForSelfTest(selected?.ReadOnly == true);
        deleteRoutingSchemeButton.Enabled = ShouldEnableRoutingSchemeActionForSelfTest(busy, selected != null, selected != null && !selected.System && !selected.Active && !selected.ReadOnly);
    }

    private void OpenSelectedRoutingSchemeEditor()
    {
        RoutingSchemeInfo selected = SelectedRoutingScheme();
        if (selected == null)
        {
            return;
        }

        // Section order editing is closed before the opened scheme changes.
        if (exclusionSectionOrderEditing)
        {
            SetExclusionSectionOrderEditing(false);
        }

        editingRoutingScheme = selected;
        // The scheme's action order must be applied before FillExclusionRulesList, because that
        // method sorts by exclusionSectionActionOrder.
        ApplyExclusionActionOrderFromScheme(selected);
        // The list is copied so that sorting does not reorder the scheme's own list. The rule
        // objects themselves are shared.
        exclusionRules = selected.Rules.ToList();
        FillExclusionRulesList();
        string tabText = string.IsNullOrWhiteSpace(selected.Name) ? "Схема" : selected.Name;
        // The editor tab is created once, when only the scheme list tab exists. Later calls reuse
        // the second tab and only rename it and apply the theme again.
        if (routingTabs.TabPages.Count == 1)
        {
            TabPage editorPage = new TabPage(tabText);
            editorPage.Controls.Add(CreateExclusionsPanel());
            routingTabs.TabPages.Add(editorPage);
            ThemedPanel.ThemeControlTree(editorPage, settingsPalette);
        }
        else
        {
            routingTabs.TabPages[1].Text = tabText;
            ThemedPanel.ThemeControlTree(routingTabs.TabPages[1], settingsPalette);
        }

        routingTabs.SelectedIndex = 1;
        UpdateExclusionRuleButtons();
    }

    /// <summary>
    /// The busy counter rises before the request and drops in finally, so a failed or cancelled
    /// request still re-enables the buttons. The token cancels after 20 seconds.
    /// ConfigureAwait(true) resumes on the captured context, which lets ApplyRoutingSchemeResponse
    /// update controls.
    /// </summary>
    private async Task ActivateSelectedRoutingSchemeAsync()
    {
        RoutingSchemeInfo selected = SelectedRoutingScheme();
        if (selected == null)
        {
            return;
        }

        BeginExclusionRulesBusy();
        try
        {
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            ControlResponse response = await controlClient.ActivateRoutingSchemeAsync(selected.Id, timeout.Token).ConfigureAwait(true);
            ApplyRoutingSchemeResponse(response);
        }
        finally
        {
            EndExclusionRulesBusy();
        }
    }

    /// <summary>
    /// Read-only schemes are skipped here even if the button state allows the call. A null, empty
    /// or whitespace name from the prompt stops the rename, and a valid name is sent trimmed. The
    /// busy and timeout handling match the activate request.
    /// </summary>
    private async Task RenameSelectedRoutingSchemeAsync()
    {
        RoutingSchemeInfo selected = SelectedRoutingScheme();
        if (selected == null || selected.ReadOnly)
        {
            return;
        }

        string name = PromptForRoutingSchemeName(selected.Name, "Название схемы");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        BeginExclusionRulesBusy();
        try
        {
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            ControlResponse response = await controlClient.RenameRoutingSchemeAsync(selected.Id, name.Trim(), timeout.Token).ConfigureAwait(true);
            ApplyRoutingSchemeResponse(response);
        }
        finally
        {
            EndExclusionRulesBusy();
        }
    }

    /// <summary>
    /// Read-only schemes are skipped. The request is sent only when the confirmation dialog returns
    /// Yes, which is the default button. The busy and timeout handling match the activate request.
    /// </summary>
    private async Task DeleteSelectedRoutingSchemeAsync()
    {
        RoutingSchemeInfo selected = SelectedRoutingScheme();
        if (selected == null || selected.ReadOnly)
        {
            return;
        }

        DialogResult result = ThemedMessageBox.Show(
            this,
            $"Удалить схему \"{selected.Name}\"?",
            "Схемы маршрутизации",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1);
        if (result != DialogResult.Yes)
        {
            return;
        }

        BeginExclusionRulesBusy();
        try
        {
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            ControlResponse response = await controlClient.DeleteRoutingSchemeAsync(selected.Id, timeout.Token).ConfigureAwait(true);
            ApplyRoutingSchemeResponse(response);
        }
        finally
        {
            EndExclusionRulesBusy();
        }
    }
}
