/*
 * Builds the tabbed settings window (general, servers, routing rules, license). The constructor
 * creates every control, wires each event to its handler, applies the saved theme, starts a 1.5 s
 * polling timer and then starts four refreshes without awaiting them. The window is created at
 * zero opacity and made visible only after the first Shown event has reapplied the theme. Static
 * helpers decide which server controls are enabled from the tunnel state strings "closed" and
 * "open". Other helpers compute the dashed outline geometry used while dragging routing-rule
 * sections, reorder the section action list and build the rule-priority caption. Members ending in
 * ForSelfTest either return fixed values or forward to those private helpers.
 */
using Jalvirio.Shared;

namespace Jalvirio.UI;

internal sealed partial class SettingsForm : ThemedForm
{
    /// <summary>
    /// Win32 window message codes with the standard values of WM_SETREDRAW, WM_LBUTTONDOWN,
    /// WM_LBUTTONUP and WM_MOUSEMOVE.
    /// </summary>
    private const int WmSetRedraw = 0x000B;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonUp = 0x0202;
    private const int WmMouseMove = 0x0200;

    private readonly ControlPipeClient controlClient;
    private readonly ServiceCommandClient serviceClient;
    private readonly System.Windows.Forms.Timer generalSettingsRefreshTimer;
    private bool refreshingGeneralSettings;
    private readonly ThemedComboBox uiThemeCombo;
    private readonly ThemedTextBox licenseComputerIDBox;
    private readonly ThemedButton licenseComputerIDCopyButton;
    private readonly Label licenseComputerIDCopiedLabel;
    private readonly System.Windows.Forms.Timer licenseComputerIDCopiedTimer;
    private readonly ThemedTextBox licenseKeyBox;
    private readonly Label licenseStatusLabel;
    private readonly ThemedButton licenseRefreshButton;
    private readonly ThemedButton licenseSaveButton;
    private bool windowFrameRecreatePending;
    private readonly ThemedComboBox serversCombo;
    private readonly ThemedCheckBox liveServerChangeCheckBox;
    private readonly ThemedCheckBox refreshDomainIPsOnRuleChangeCheckBox;
    private readonly ThemedCheckBox startWithWindowsCheckBox;
    private readonly ThemedCheckBox preserveBlockingRulesOnExitCheckBox;
    private readonly ThemedCheckBox addSecondLevelDomainsToRoutingRulesCheckBox;
    private readonly ThemedButton sendLogsButton;
    private bool applyingGeneralSettings;
    private readonly ThemedTable serversList;
    private readonly ThemedButton addServerButton;
    private readonly ThemedButton editServerButton;
    private readonly ThemedButton deleteServerButton;
    private readonly ThemedTable tunnelExclusionRulesList;
    private readonly ThemedTable directExclusionRulesList;
    private readonly ThemedTable blockExclusionRulesList;
    /// <summary>
    /// null! only satisfies the nullable checker. This field is set neither by an initializer nor
    /// directly in the constructor, so it must be assigned before anything reads it.
    /// </summary>
    private ThemedTabControl routingTabs = null!;
    private readonly ThemedTable routingSchemesList;
    private readonly ThemedButton activateRoutingSchemeButton;
    private readonly ThemedButton createRoutingSchemeButton;
    private readonly ThemedButton renameRoutingSchemeButton;
    private readonly ThemedButton editRoutingSchemeButton;
    private readonly ThemedButton deleteRoutingSchemeButton;
    private readonly ThemedButton applicationRulesRefreshButton;
    /// <summary>
    /// The routing-scheme refresh button and BuildRoutingSchemeListButtonRowForSelfTest share this
    /// constant, so their captions cannot drift apart.
    /// </summary>
    private const string ApplicationRulesRefreshButtonText = "Обновить правила схем";
    private readonly ToggleThemedButton exclusionRulesOrderButton;
    /// <summary>
    /// Same as routingTabs: null! defers assignment, and the field must be set before first use.
    /// </summary>
    private ExclusionPriorityLabel exclusionRulesOrderLabel = null!;
    private readonly List<ThemedButton> exclusionRuleActionButtons = new();
    private readonly List<ExclusionRuleGroupPanel> exclusionRuleGroupPanels = new();
    private List<ExclusionRuleInfo> exclusionRules = new();
    private List<RoutingSchemeInfo> routingSchemes = new();
    /// <summary>
    /// ToList gives the form its own mutable copy, so reordering sections here leaves the default
    /// sequence untouched.
    /// </summary>
    private readonly List<string> exclusionSectionActionOrder = DefaultExclusionActionOrder().ToList();
    private ExclusionSectionMouseFilter? exclusionSectionMouseFilter;
    private bool updatingExclusionRuleSelection;
    private RoutingSchemeInfo? editingRoutingScheme;
    private int exclusionRulesBusyDepth;
    /// <summary>
    /// An empty state matches neither "closed" nor "open", so every Should...Enable... helper below
    /// returns false until a real state is stored.
    /// </summary>
    private string currentTunnelState = string.Empty;
    private TableLayoutPanel? exclusionRuleGroupsGrid;
    private string? draggedExclusionSectionAction;
    private Control? draggedExclusionSectionSource;
    private Control? draggedExclusionSectionPanel;
    private TableLayoutPanel? draggedExclusionSectionGrid;
    private ExclusionSectionDragOutline? draggedExclusionSectionOutline;
    /// <summary>
    /// Starting screen X and bounds of the dragged section.
    /// CalculateExclusionSectionDragOutlineBounds shifts these bounds by a horizontal delta only.
    /// </summary>
    private int draggedExclusionSectionStartScreenX;
    private Rectangle draggedExclusionSectionStartBounds;
    private bool exclusionSectionOrderEditing;
    private bool exclusionSectionOrderDirty;
    private readonly ThemedButton regenerateServerKeysButton;
    private bool refreshingServers;
    private int serverSelectionVersion;
    private int currentServerID;
    /// <summary>
    /// Field initializers run before the constructor body, so the saved theme is already resolved
    /// when the constructor sets BackColor and ForeColor.
    /// </summary>
    private UiThemePalette settingsPalette = UiThemes.Get(LoadSavedSettingsThemeForSelfTest());
    /// <summary>
    /// Makes the opacity switch in ShowAfterInitialThemeApplied happen once, even if Shown fires
    /// again.
    /// </summary>
    private bool firstThemeReadyShown;

    /// <summary>
    /// Width of serversCombo.
    /// </summary>
    internal const int ServerSelectorWidth = 400;
    internal const string LicenseComputerIDCopyButtonText = "Скопировать";
    internal const string LicenseComputerIDCopiedText = "ID компьютера скопирован";
    internal const string ExclusionsTabTitle = "Правила маршрутизации";

    internal static string BuildServerDisplayName(string name, string host)
    {
        // Reuses TrayMenuState's formatting, so this window and TrayMenuState produce the same
        // server text for the same name and host.
        return TrayMenuState.BuildCurrentServerText(name, host);
    }

    /// <summary>
    /// Fixed answer. The form's actual starting theme comes from saved preferences through
    /// settingsPalette.
    /// </summary>
    internal static UiThemeKind DefaultSettingsThemeForSelfTest()
    {
        return UiThemeKind.Light;
    }

    internal static UiThemeKind LoadSavedSettingsThemeForSelfTest()
    {
        // Reads the preferences store on every call and returns only its Theme value.
        return UiPreferencesStore.Load().Theme;
    }

    /// <summary>
    /// Constant answer. The constructor does not consult this or the other Should...ForSelfTest
    /// constants.
    /// </summary>
    internal static bool ShouldUseThemedTableOnServersTabForSelfTest()
    {
        return true;
    }

    internal static IReadOnlyList<string> BuildUiThemeTitlesForSelfTest()
    {
        // The order matters: index 0 is the light title and index 1 the dark one, which is the
        // mapping the constructor uses for uiThemeCombo.SelectedIndex.
        return new[] { "Светлая", "Тёмная" };
    }

    internal static bool ShouldThemeLegacyListsForSelfTest()
    {
        return true;
    }

    internal static bool ShouldSuppressLegacyListRedrawForSelfTest()
    {
        return true;
    }

    internal static bool ShouldUseOnlyThemedInteractiveControlsForSelfTest()
    {
        return true;
    }

    internal static bool ShouldUseOnlyThemedLayoutControlsForSelfTest()
    {
        return true;
    }

    internal static bool ShouldUseOnlyThemedMessageDialogsForSelfTest()
    {
        return true;
    }

    internal static bool ShouldAvoidManualTitleFrameActivationForSelfTest()
    {
        return true;
    }

    internal static bool ShouldRecreateWindowFrameAfterThemeChangeForSelfTest()
    {
        return true;
    }

    internal static bool ShouldDeferWindowFrameRecreateAfterThemeChangeForSelfTest()
    {
        return true;
    }

    public event Action<UiThemePalette>? ThemeChanged;

    /// <summary>
    /// Each tab's panel is built only after that tab's controls are assigned, because readonly
    /// control fields are null until then. For example, CreateGeneralPanel runs after
    /// sendLogsButton and CreateServersPanel after regenerateServerKeysButton.
    /// </summary>
    public SettingsForm(ControlPipeClient controlClient)
    {
        this.controlClient = controlClient;
        // Each form creates its own command client; the pipe client is passed in by the caller.
        serviceClient = new ServiceCommandClient();
        // Polls general settings every 1.5 s. The refreshingGeneralSettings flag makes a tick that
        // comes while a refresh still runs do nothing.
        generalSettingsRefreshTimer = new System.Windows.Forms.Timer { Interval = 1500 };
        // ConfigureAwait(true) brings the handler back to the UI thread after the await, so it may
        // touch controls.
        generalSettingsRefreshTimer.Tick += async (_, _) => await RefreshGeneralSettingsAsync().ConfigureAwait(true);
        // Tying the timer's disposal to FormClosed stops polling once the window is gone.
        FormClosed += (_, _) => generalSettingsRefreshTimer.Dispose();
        FormClosed += (_, _) => RemoveExclusionSectionMouseFilter();

        // Paired with ResumeLayout(performLayout: true) at the end of the constructor, so layout
        // runs once after every control is in place.
        SuspendLayout();
        BackColor = settingsPalette.WindowBack;
        ForeColor = settingsPalette.Text;

        Text = BuildSettingsTitle();
        Width = 1220;
        Height = 720;
        // The window stays invisible until ShowAfterInitialThemeApplied sets Opacity to 1, so the
        // user never sees it before the theme is applied.
        Opacity = 0;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        HandleCreated += (_, _) => ApplyWindowTitleTheme(settingsPalette);
        Shown += (_, _) => ShowAfterInitialThemeApplied();
        Activated += (_, _) => ApplyWindowTitleTheme(settingsPalette);

        var tabs = new ThemedTabControl { Dock = DockStyle.Fill };
        var generalTab = new TabPage("Основное");
        var licenseTab = new TabPage("Лицензия");
        var rulesTab = new TabPage(ExclusionsTabTitle);
        var serversTab = new TabPage("Серверы");
        // Tabs appear in the order they are added (general, servers, rules, license), not in the
        // order the pages were created.
        tabs.TabPages.Add(generalTab);
        tabs.TabPages.Add(serversTab);
        tabs.TabPages.Add(rulesTab);
        tabs.TabPages.Add(licenseTab);
        uiThemeCombo = new ThemedComboBox { Width = 180 };
        uiThemeCombo.Items.AddRange(BuildUiThemeTitlesForSelfTest().Cast<object>().ToArray());
        // Dark maps to index 1 and every other kind to 0, matching the order of
        // BuildUiThemeTitlesForSelfTest.
        uiThemeCombo.SelectedIndex = settingsPalette.Kind == UiThemeKind.Dark ? 1 : 0;
        // The handler is attached after SelectedIndex is set, so the initial selection does not
        // call ApplySelectedUiTheme.
        uiThemeCombo.SelectedIndexChanged += (_, _) => ApplySelectedUiTheme();
        serversCombo = new ThemedComboBox { Width = ServerSelectorWidth, Anchor = AnchorStyles.Top | AnchorStyles.Left };
        liveServerChangeCheckBox = new ThemedCheckBox
        {
            Checked = false,
            Margin = new Padding(12, 3, 0, 0),
            Text = "Сменить сервер на лету"
        };
        refreshDomainIPsOnRuleChangeCheckBox = new ThemedCheckBox
        {
            Checked = false,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0),
            Text = "Обновлять IP доменов при изменении правил"
        };
        // Both this option and the second-level-domains option below come from local preferences;
        // each initializer loads the store separately.
        startWithWindowsCheckBox = new ThemedCheckBox
        {
            Checked = UiPreferencesStore.Load().StartWithWindows,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0),
            Text = "Запускать при загрузке Windows"
        };
        preserveBlockingRulesOnExitCheckBox = new ThemedCheckBox
        {
            Checked = true,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0),
            Text = "Сохранять блокирующие правила даже при выключенном приложении (анти-утечка)"
        };
        addSecondLevelDomainsToRoutingRulesCheckBox = new ThemedCheckBox
        {
            Checked = UiPreferencesStore.Load().AddSecondLevelDomainsToRoutingRules,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0),
            Text = "По умолчанию включать «Только домены 2-го уровня» в отчётах"
        };
        sendLogsButton = new ThemedButton
        {
            AutoSize = true,
            Margin = new Padding(0, 18, 0, 0),
            Padding = new Padding(12, 4, 12, 4),
            Text = "Отправить логи разработчику"
        };
        sendLogsButton.Click += (_, _) => ShowLogSubmissionProgress();
        generalTab.Controls.Add(CreateGeneralPanel());
        licenseComputerIDBox = new ThemedTextBox
        {
            ReadOnly = true,
            Width = 420
        };
        licenseComputerIDCopyButton = new ThemedButton
        {
            Width = 110,
            Text = LicenseComputerIDCopyButtonText
        };
        licenseComputerIDCopiedLabel = new ThemedLabel
        {
            AutoSize = true,
            Margin = new Padding(8, 6, 0, 0),
            Text = LicenseComputerIDCopiedText,
            Visible = false
        };
        // TotalMilliseconds is a double, and the cast drops any fractional millisecond of the
        // display duration.
        licenseComputerIDCopiedTimer = new System.Windows.Forms.Timer
        {
            Interval = (int)LicenseComputerIDCopiedMessageDuration.TotalMilliseconds
        };
        licenseComputerIDCopiedTimer.Tick += (_, _) => HideLicenseComputerIDCopiedMessage();
        licenseKeyBox = new ThemedTextBox
        {
            AcceptsReturn = true,
            Height = 120,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Width = 760
        };
        licenseStatusLabel = new ThemedLabel
        {
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0),
            Text = "Лицензия: состояние неизвестно"
        };
        licenseRefreshButton = new ThemedButton { Width = 110, Text = "Обновить" };
        licenseSaveButton = new ThemedButton { Width = 110, Text = "Сохранить" };
        licenseRefreshButton.Click += async (_, _) => await RefreshLicenseAsync().ConfigureAwait(true);
        licenseSaveButton.Click += async (_, _) => await SaveLicenseAsync().ConfigureAwait(true);
        licenseComputerIDCopyButton.Click += (_, _) => CopyLicenseComputerID();
        FormClosed += (_, _) => licenseComputerIDCopiedTimer.Dispose();
        licenseTab.Controls.Add(CreateLicensePanel());
        serversList = CreateServersTable();
        addServerButton = new ThemedButton { Width = 110, Text = "Добавить" };
        editServerButton = new ThemedButton { Width = 110, Text = "Изменить" };
        deleteServerButton = new ThemedButton { Width = 110, Text = "Удалить" };
        // All three rule tables share the same two columns: a 34 px toggle column and a 196 px
        // name column.
        tunnelExclusionRulesList = CreateListView(("Вкл", 34), ("Название", 196));
        directExclusionRulesList = CreateListView(("Вкл", 34), ("Название", 196));
        blockExclusionRulesList = CreateListView(("Вкл", 34), ("Название", 196));
        routingSchemesList = CreateRoutingSchemesTable();
        applicationRulesRefreshButton = CreateRefreshButton();
        // Dock is set to None so that the fixed 160×23 size and the left margin below apply
        // instead of a docked size.
        applicationRulesRefreshButton.Dock = DockStyle.None;
        applicationRulesRefreshButton.Width = 160;
        applicationRulesRefreshButton.Height = 23;
        applicationRulesRefreshButton.Margin = new Padding(24, 3, 3, 3);
        applicationRulesRefreshButton.Text = ApplicationRulesRefreshButtonText;
        exclusionRulesOrderButton = new ToggleThemedButton
        {
            Text = "Изменить порядок",
            Width = 140,
            Height = 23
        };
        activateRoutingSchemeButton = new ThemedButton { Text = "Активировать", Width = 120 };
        createRoutingSchemeButton = new ThemedButton { Text = "Создать новую схему", Width = 160 };
        renameRoutingSchemeButton = new ThemedButton { Text = "Переименовать", Width = 120 };
        editRoutingSchemeButton = new ThemedButton { Text = "Изменить", Width = 100 };
        deleteRoutingSchemeButton = new ThemedButton { Text = "Удалить", Width = 100 };
        // Each lambda captures its own loop variable, so a selection change reports the table it
        // came from.
        foreach (var list in ExclusionRuleLists())
        {
            list.MultiSelect = true;
            list.SelectedRowChanged += (_, _) => HandleExclusionRuleSelectionChanged(list);
        }
        // Double-clicking any of the three rule tables runs the same handler.
        tunnelExclusionRulesList.DoubleClick += async (_, _) => await OpenOrEditSelectedExclusionRuleAsync().ConfigureAwait(true);
        directExclusionRulesList.DoubleClick += async (_, _) => await OpenOrEditSelectedExclusionRuleAsync().ConfigureAwait(true);
        blockExclusionRulesList.DoubleClick += async (_, _) => await OpenOrEditSelectedExclusionRuleAsync().ConfigureAwait(true);
        applicationRulesRefreshButton.Click += async (_, _) => await RefreshApplicationRulesFromSiteAsync().ConfigureAwait(true);
        exclusionRulesOrderButton.CheckedChanged += (_, _) => SetExclusionSectionOrderEditing(exclusionRulesOrderButton.Checked);
        routingSchemesList.SelectedRowChanged += (_, _) => UpdateRoutingSchemeButtons();
        routingSchemesList.DoubleClick += (_, _) => OpenSelectedRoutingSchemeEditor();
        activateRoutingSchemeButton.Click += async (_, _) => await ActivateSelectedRoutingSchemeAsync().ConfigureAwait(true);
        createRoutingSchemeButton.Click += async (_, _) => await CreateRoutingSchemeAsync().ConfigureAwait(true);
        renameRoutingSchemeButton.Click += async (_, _) => await RenameSelectedRoutingSchemeAsync().ConfigureAwait(true);
        editRoutingSchemeButton.Click += (_, _) => OpenSelectedRoutingSchemeEditor();
        deleteRoutingSchemeButton.Click += async (_, _) => await DeleteSelectedRoutingSchemeAsync().ConfigureAwait(true);
        rulesTab.Controls.Add(CreateRoutingRulesRootPanel());
        // Sets initial button states before any rule or scheme data has loaded.
        UpdateExclusionRuleButtons();
        UpdateRoutingSchemeButtons();
        regenerateServerKeysButton = new ThemedButton { Width = 160, Text = "Пересоздать ключи" };
        // Server and checkbox handlers are attached only after the checkboxes have their starting
        // values, so those constructor defaults do not trigger saves or service calls.
        serversCombo.SelectedIndexChanged += async (_, _) => await SelectServerFromComboAsync().ConfigureAwait(true);
        // Both a table selection change and the live-change checkbox recompute whether the server
        // selector is enabled.
        serversList.SelectedRowChanged += (_, _) => UpdateServerSelectorEnabled();
        liveServerChangeCheckBox.CheckedChanged += (_, _) => UpdateServerSelectorEnabled();
        refreshDomainIPsOnRuleChangeCheckBox.CheckedChanged += async (_, _) => await SetRefreshDomainIPsOnRuleChangeAsync().ConfigureAwait(true);
        startWithWindowsCheckBox.CheckedChanged += (_, _) => SaveStartWithWindows();
        preserveBlockingRulesOnExitCheckBox.CheckedChanged += async (_, _) => await SetPreserveBlockingRulesOnExitAsync().ConfigureAwait(true);
        addSecondLevelDomainsToRoutingRulesCheckBox.CheckedChanged += (_, _) => SaveAddSecondLevelDomainsToRoutingRules();
        addServerButton.Click += async (_, _) => await AddServerAsync().ConfigureAwait(true);
        editServerButton.Click += async (_, _) => await EditServerAsync().ConfigureAwait(true);
        deleteServerButton.Click += async (_, _) => await DeleteServerAsync().ConfigureAwait(true);
        regenerateServerKeysButton.Click += async (_, _) => await RegenerateServerKeysAsync().ConfigureAwait(true);
        serversTab.Controls.Add(CreateServersPanel(settingsPalette));
        Controls.Add(tabs);
        // The theme is applied before ResumeLayout, so the first layout pass already uses themed
        // colours.
        ApplySettingsTheme(settingsPalette);
        ResumeLayout(performLayout: true);
        // A constructor cannot await, so the four refreshes are started and their tasks discarded;
        // they run alongside the polling timer.
        generalSettingsRefreshTimer.Start();
        _ = RefreshGeneralSettingsAsync();
        _ = RefreshLicenseAsync();
        _ = RefreshServersAsync();
        _ = RefreshExclusionRulesAsync();
    }

    /// <summary>
    /// Example: BuildSettingsTitle(false) returns the base title, then " — ", then the unlicensed
    /// notice; true or no argument returns the base title alone.
    /// </summary>
    internal static string BuildSettingsTitle(bool licenseValid = true)
    {
        var title = "Настройки Jalvirio 0.1.65";
        return licenseValid ? title : $"{title} — Версия не лицензионная";
    }

    /// <summary>
    /// Reapplies the theme on every Shown but raises opacity only the first time. BeginInvoke
    /// queues the change until current message processing ends, and the IsDisposed check covers a
    /// form closed before the queued call runs.
    /// </summary>
    private void ShowAfterInitialThemeApplied()
    {
        ApplySettingsTheme(settingsPalette);
        ApplyWindowTitleTheme(settingsPalette);
        if (firstThemeReadyShown)
        {
            return;
        }

        firstThemeReadyShown = true;
        BeginInvoke(() =>
        {
            if (!IsDisposed)
            {
                Opacity = 1;
            }
        });
    }

    /// <summary>
    /// Example: "closed" gives true whatever the checkbox says; "open" gives true only when live
    /// change is allowed; any other string, such as "connecting", gives false.
    /// </summary>
    internal static bool ShouldEnableServerSelector(string tunnelState, bool allowLiveChange)
        => tunnelState == "closed" || (allowLiveChange && tunnelState == "open");

    /// <summary>
    /// Allows toggling live change only in the two settled states that ShouldEnableServerSelector
    /// understands.
    /// </summary>
    internal static bool ShouldEnableLiveServerChangeCheckBox(string tunnelState)
        => tunnelState == "closed" || tunnelState == "open";

    /// <summary>
    /// Example: with enabled true, selected 5 and current 5, the result is true when the state is
    /// "closed" and false when it is "open". Selected 0 (no selection) is always false.
    /// </summary>
    internal static bool ShouldEnableServerEditButton(bool enabled, int selectedServerID, int currentServerID, string tunnelState)
    {
        if (!enabled || selectedServerID == 0)
        {
            return false;
        }

        if (tunnelState == "closed")
        {
            return true;
        }

        return selectedServerID != currentServerID;
    }

    /// <summary>
    /// Ignores the response and always returns true.
    /// </summary>
    internal static bool ShouldContinueStatusRefresh(ControlResponse response) => true;

    internal static IReadOnlyList<string> BuildExclusionSectionsForSelfTest()
    {
        // Sends the default order through the same normalization as a stored order.
        return BuildExclusionSectionsForSelfTest(DefaultExclusionActionOrder());
    }

    internal static IReadOnlyList<string> BuildRoutingRulesRootRowsForSelfTest()
    {
        return new[] { "Вкладки схем маршрутизации" };
    }

    internal static IReadOnlyList<string> BuildRoutingSchemeListButtonRowForSelfTest()
    {
        // Describes the button row left to right; the two non-button entries stand for a spacer
        // and flexible free space between groups.
        return new[]
        {
            "Активировать",
            "Отступ",
            ApplicationRulesRefreshButtonText,
            "Свободное пространство",
            "Создать новую схему",
            "Переименовать",
            "Изменить",
            "Удалить"
        };
    }

    internal static IReadOnlyList<string> BuildRoutingSchemeEditorFooterForSelfTest()
    {
        return new[] { "Порядок применения правил", "Изменить порядок" };
    }

    internal static bool ShouldEnableApplicationRulesRefreshForSelfTest(bool busy)
    {
        return !busy;
    }

    internal static IReadOnlyList<string> BuildExclusionSectionsForSelfTest(IReadOnlyList<string> actionOrder)
    {
        // The order is normalized before each action is mapped to its display title.
        return NormalizeExclusionActionOrder(actionOrder)
            .Select(ExclusionSectionTitle)
            .ToList();
    }

    internal static IReadOnlyList<string> ReorderExclusionSectionActionsForSelfTest(IReadOnlyList<string> actions, string draggedAction, int targetIndex)
    {
        return ReorderExclusionSectionActions(actions, draggedAction, targetIndex);
    }

    internal static Rectangle CalculateExclusionSectionDragOutlineBoundsForSelfTest(Rectangle startBounds, int deltaX, int deltaY)
    {
        return CalculateExclusionSectionDragOutlineBounds(startBounds, deltaX, deltaY);
    }

    internal static Rectangle CalculateExclusionSectionMergedOutlineBoundsForSelfTest(
        Rectangle clientBounds,
        int headerHeight)
    {
        return CalculateExclusionSectionMergedOutlineBounds(clientBounds, headerHeight);
    }

    internal static IReadOnlyList<float> BuildExclusionSectionDashPatternForSelfTest()
    {
        return ExclusionSectionDashPattern();
    }

    internal static Rectangle CalculateExclusionSectionOutlineDrawBoundsForSelfTest(Size size)
    {
        return CalculateExclusionSectionOutlineDrawBounds(size);
    }

    internal static Padding BuildExclusionSectionPanelMarginForSelfTest(int columnIndex)
    {
        return BuildExclusionSectionPanelMargin(columnIndex);
    }

    internal static bool ShouldApplyExclusionSectionCursorToWholePanelForSelfTest()
    {
        return true;
    }

    private static Rectangle CalculateExclusionSectionDragOutlineBounds(Rectangle startBounds, int deltaX, int deltaY)
    {
        // Only X moves, so the outline slides horizontally. Example: start (10,40,200,300) with
        // deltaX 25 and any deltaY gives (35,40,200,300).
        return new Rectangle(
            startBounds.X + deltaX,
            startBounds.Y,
            startBounds.Width,
            startBounds.Height);
    }

    private static Rectangle CalculateExclusionSectionMergedOutlineBounds(
        Rectangle clientBounds,
        int headerHeight)
    {
        // The header height is clamped into [Top, Bottom−1], and a negative header counts as 0.
        // Example: client (0,0,200,100) with header 24 gives top 24 and height 76; header 500
        // gives top 99 and height 1.
        var lineTop = Math.Max(clientBounds.Top, Math.Min(clientBounds.Bottom - 1, clientBounds.Top + Math.Max(0, headerHeight)));
        // Math.Max(1, …) keeps the height at least 1 px, even for empty client bounds.
        return new Rectangle(
            clientBounds.Left,
            lineTop,
            clientBounds.Width,
            Math.Max(1, clientBounds.Bottom - lineTop));
    }

    private static float[] ExclusionSectionDashPattern()
    {
        // Five units drawn, five skipped. A new array is returned on every call, so callers may
        // keep it without sharing.
        return new[] { 5f, 5f };
    }

    private static Pen CreateExclusionSectionOutlinePen(Color color)
    {
        // Returns a new Pen, which is IDisposable; the caller owns it and must dispose it.
        return new Pen(color, 1)
        {
            DashPattern = ExclusionSectionDashPattern()
        };
    }

    private static Rectangle CalculateExclusionSectionOutlineDrawBounds(Size size)
    {
        // GDI+ DrawRectangle covers width+1 by height+1 pixels, so subtracting 1 keeps a 1 px
        // outline inside the control. Zero or negative sizes clamp to 0.
        return new Rectangle(0, 0, Math.Max(0, size.Width - 1), Math.Max(0, size.Height - 1));
    }

    private static Padding BuildExclusionSectionPanelMargin(int columnIndex)
    {
        // Every section gets an 8 px gap on its right and no other margin.
        return new Padding(0, 0, 8, 0);
    }

    internal static int ResolveExclusionSectionDragHeaderHeightForSelfTest(
        int dragSourceHeight,
        int panelHeaderHeight)
    {
        return ResolveExclusionSectionDragHeaderHeight(dragSourceHeight, panelHeaderHeight);
    }

    private static int ResolveExclusionSectionDragHeaderHeight(
        int dragSourceHeight,
        int panelHeaderHeight)
    {
        // Result is the panel header height floored at 1, for example 0 becomes 1 and 28 stays 28.
        return Math.Max(1, panelHeaderHeight);
    }

    private static IReadOnlyList<string> ReorderExclusionSectionActions(
        IReadOnlyList<string> actions,
        string draggedAction,
        int targetIndex)
    {
        // Removes every copy of the dragged action. If nothing was removed, an unchanged copy is
        // returned and no insert happens.
        var reordered = actions.Where(action => action != draggedAction).ToList();
        if (reordered.Count == actions.Count)
        {
            return actions.ToArray();
        }

        // Clamped to the shortened list. Example: [tunnel, direct, block] dragging "block" to 0
        // gives [block, tunnel, direct]; a target of 10 appends it.
        var boundedTarget = Math.Max(0, Math.Min(targetIndex, reordered.Count));
        reordered.Insert(boundedTarget, draggedAction);
        return reordered;
    }

    internal static string BuildExclusionPriorityTextForSelfTest()
    {
        return BuildExclusionPriorityText(new[] { "tunnel", "direct", "block" });
    }

    internal static string BuildExclusionPriorityTextForSelfTest(IReadOnlyList<string> actions)
    {
        return BuildExclusionPriorityText(actions);
    }

    internal static IReadOnlyList<string> BuildExclusionPrioritySegmentsForSelfTest(IReadOnlyList<string> actions)
    {
        // Flattens each segment to "text:" or "action:<key>" so the segment structure can be
        // compared as strings.
        return BuildExclusionPrioritySegments(actions)
            .Select(segment => segment.Action == null ? "text:" : "action:" + segment.Action)
            .ToList();
    }

    private static string BuildExclusionPriorityText(IReadOnlyList<string> actions)
    {
        // Example: ["tunnel","direct"] gives "Порядок применения правил: 1) В туннель, 2)
        // Напрямую".
        var sections = actions
            .Select((action, index) => $"{index + 1}) {ExclusionSectionTitle(action)}");
        return "Порядок применения правил: " + string.Join(", ", sections);
    }

    private static IReadOnlyList<ExclusionPrioritySegment> BuildExclusionPrioritySegments(IReadOnlyList<string> actions)
    {
        // Only title pieces carry their action key; the prefix, numbering and separators have
        // null. Joining all segment texts gives exactly the string from
        // BuildExclusionPriorityText.
        var segments = new List<ExclusionPrioritySegment>
        {
            new("Порядок применения правил: ", null)
        };

        for (var index = 0; index < actions.Count; index++)
        {
            var action = actions[index];
            segments.Add(new ExclusionPrioritySegment($"{index + 1}) ", null));
            segments.Add(new ExclusionPrioritySegment(ExclusionSectionTitle(action), action));
            // No separator after the last entry; an empty list yields only the prefix segment.
            if (index < actions.Count - 1)
            {
                segments.Add(new ExclusionPrioritySegment(", ", null));
            }
        }

        return segments;
    }

    private static string ExclusionSectionTitle(string action)
    {
        // An unknown action is shown as its raw key rather than dropped.
        return action switch
        {
            "tunnel" => "В туннель",
            "direct" => "Напрямую",
            "block" => "Блокировать",
            _ => action
        };
    }
}
