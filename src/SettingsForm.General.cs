namespace Jalvirio.UI;

// SKELETON: to be written.
sealed partial class SettingsForm
{
    internal static readonly TimeSpan LicenseComputerIDCopiedMessageDuration = TimeSpan.FromSeconds(3);

    private static string TrimText(string text) => text;

    internal static bool ShouldResetLiveServerChangeAfterSelection(bool allowLiveChange) => false;

    internal static TimeSpan SelectServerTimeout(bool allowLiveChange) => TimeSpan.FromSeconds(30);

    internal static bool ShouldPrepareWithPasswordAfterServerSwitchFailure(bool allowLiveChange, ControlResponse response) => false;

    internal static bool ShouldPrepareServerBeforeSelection(bool isPrepared, bool liveChange) => false;

    private void ApplySelectedUiTheme() { }

    private void ShowLogSubmissionProgress() { }

    private Control CreateGeneralPanel() => new ThemedPanel();

    private Control CreateLicensePanel() => new ThemedPanel();

    private ThemedTable CreateServersTable() => new([]);

    private void SaveAddSecondLevelDomainsToRoutingRules() { }

    private void ApplySettingsTheme(UiThemePalette palette) { }
}
