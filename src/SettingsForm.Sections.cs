namespace Jalvirio.UI;

// SKELETON: to be written.
sealed partial class SettingsForm
{
    private sealed class ExclusionPriorityLabel : Control
    {
        public void SetActions(IReadOnlyList<string> actions) => throw new NotImplementedException();
    }

    private sealed record ExclusionPrioritySegment(string Text, string? Action);

    private sealed class ExclusionRuleGroupPanel : ThemedPanel
    {
        public Color OutlineColor { get; set; }
        public Control? Header { get; set; }
        public bool OutlineVisible { get; set; }
        public void CreateBorderOverlay() => throw new NotImplementedException();
    }

    private sealed class ExclusionRuleGroupHeader : Control
    {
        public ExclusionRuleGroupHeader(string action, string title) { }
    }

    private sealed class ExclusionSectionDragOutline : Control
    {
        public ExclusionSectionDragOutline(string action, string title, int headerHeight) { }
    }

    private sealed class ExclusionSectionMouseFilter : IMessageFilter
    {
        public ExclusionSectionMouseFilter(SettingsForm form) { }
        public bool PreFilterMessage(ref Message m) => throw new NotImplementedException();
    }

    private sealed record ExclusionSectionHit(Panel Panel, TableLayoutPanel Grid, string Action);

    private sealed class ToggleThemedButton : ThemedButton
    {
        public bool Checked { get; set; }
        public event EventHandler? CheckedChanged;
    }

    private sealed class LegacyListThemeState
    {
        public UiThemePalette Palette { get; init; } = UiThemes.Light;
    }
}
