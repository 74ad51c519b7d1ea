namespace Jalvirio.UI;

// SKELETON: to be written.
sealed partial class SettingsForm
{
    internal static List<ExclusionRuleInfo> BuildRulesWithTraffic2TargetsForSelfTest(IReadOnlyList<ExclusionRuleInfo> existingRules, IReadOnlyList<string> domains, IReadOnlyList<string> ips, int selectedRuleID, int nextRuleId, string newRuleName, string newRuleAction, bool includeDomains, bool includeIPs) => throw new NotImplementedException();
    internal static string BuildCreateRoutingSchemeDialogTitleForSelfTest() => "";
    internal static IReadOnlyList<string> BuildCreateRoutingSchemeDialogLabelsForSelfTest() => ["", ""];
    internal static bool ShouldEnableExclusionRulesListForSelfTest(bool busy) => !busy;
    internal static bool ShouldEnableRoutingSchemeListForSelfTest(bool busy) => !busy;
    internal static bool CanEditExclusionActionForSelfTest(string action, bool managedApplicationRules) => true;
    private int NextExclusionRuleID() => 1;
    internal static bool ShouldEnableEditExclusionRuleForSelfTest(int selectedCount) => selectedCount == 1;
    internal static bool ShouldKeepRoutingSchemeEditorForSelfTest(string? editingSchemeId, IReadOnlyList<string> schemeIds) => true;
    internal static string BuildDeleteExclusionRulesConfirmationForSelfTest(IReadOnlyList<string> names) => "";
    internal static bool ShouldEnableMoveExclusionRuleUpForSelfTest(IReadOnlyList<int> selectedIndexes, int count) => false;
    internal static bool ShouldEnableMoveExclusionRuleDownForSelfTest(IReadOnlyList<int> selectedIndexes, int count) => false;
    private Task<bool> SaveExclusionRulesAndRefreshAsync(IReadOnlyList<ExclusionRuleInfo> rules, HashSet<int> selectedRuleIds) => Task.FromResult(false);
    internal static string FormatExclusionEnabledForSelfTest(bool enabled) => "";
    internal static bool CanChangeOpenedRoutingSchemeForSelfTest(bool readOnly, bool busy) => !readOnly && !busy;
    internal static string BuildRoutingSchemeActiveMarkerForSelfTest() => "";
    internal static bool ShouldEnableSetExclusionRuleStateForSelfTest(bool busy, int selectedCount) => false;
    internal static bool ShouldEnableExclusionRuleActionForSelfTest(bool busy, int selectedCount) => false;
    internal static bool ShouldEnableRoutingSchemeActionForSelfTest(bool busy, bool hasSelection, bool allowed) => false;
    internal static string RoutingSchemeEditorButtonTextForSelfTest(bool readOnly) => "";
    internal static IReadOnlyList<string> BuildExclusionButtonsForSelfTest(string action) => [];
    private Task SaveCurrentRoutingSchemeOrderAsync() => Task.CompletedTask;
    private ThemedTable CreateListView(params (string Title, int Width)[] columns) => new([]);
    private ThemedTable CreateRoutingSchemesTable() => new([]);
    private ThemedButton CreateRefreshButton() => new();
    private Task CreateRoutingSchemeAsync() => Task.CompletedTask;
    private Task RefreshExclusionRulesAsync() => Task.CompletedTask;
    internal static List<string> NormalizeTraffic2RoutingDomains(IReadOnlyList<string> domains) => [];
}
