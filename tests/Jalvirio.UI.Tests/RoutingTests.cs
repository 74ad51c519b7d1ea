/*
 * Drives the routing schemes tab and the scheme editor of SettingsForm on the shared UI thread,
 * against a StandInService process. Controls are reached by their private field names through
 * reflection, by caption, or by Tag. Tables are read as rows of cell texts, with column 0 holding
 * the active mark and column 1 the scheme name. Each test opens the form with OpenAsync, acts
 * through clicks, and checks both the table and the schemes read back from the service. A handler
 * for a dialog is armed with Ui.OnNextDialog or Ui.AnswerMessageBox before the click that opens
 * it.
 */
using System.Globalization;
using System.Reflection;

namespace Jalvirio.UI.Tests;

/// <summary>
/// The routing schemes tab and the scheme editor, driven through the settings window against the
/// service stand-in.
/// </summary>
public class RoutingTests
{
    /// <summary>
    /// GetField with these flags searches the runtime type only, so a private field declared in a
    /// base class is not found. A wrong name makes GetField return null, and the call then throws
    /// instead of returning a value.
    /// </summary>
    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>
    /// The table holds exactly one ListView, and Single throws otherwise. Each row becomes an array
    /// of its subitem texts in column order, so index 0 is the first column.
    /// </summary>
    internal static List<string[]> Rows(ThemedTable table) =>
        Ui.AllControls(table).OfType<ListView>().Single().Items.Cast<ListViewItem>()
            .Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text).ToArray()).ToList();

    /// <summary>
    /// First throws when no row has that name. Code that waits for a row to appear uses
    /// Rows(...).Any inside WaitFor instead.
    /// </summary>
    internal static string[] Row(ThemedTable table, string name) => Rows(table).First(row => row[1] == name);

    /// <summary>
    /// The match is made on the row model's Values[1], not on the ListView text. Every row whose
    /// name is listed is selected.
    /// </summary>
    internal static void Select(ThemedTable table, params string[] names) =>
        table.SelectRows(row => names.Contains(row.Values[1]));

    internal static TabPage Page(Control root, string text) => Ui.Find<TabPage>(root, page => page.Text == text);

    /// <summary>
    /// Walks from the page up through its parents. At each level where a TabPage sits directly in a
    /// TabControl, that tab is selected, so an inner tab and the outer tab that holds it both come
    /// forward.
    /// </summary>
    internal static void ShowPage(TabPage page)
    {
        // Buttons click only while they can be seen, so every tab on the way is brought forward.
        for (Control? control = page; control is not null; control = control.Parent)
        {
            if (control is TabPage tab && tab.Parent is TabControl tabs)
            {
                tabs.SelectedTab = tab;
            }
        }
    }

    internal static ThemedButton Button(Control root, string text) => Ui.Find<ThemedButton>(root, button => button.Text == text);

    /// <summary>
    /// Rule buttons carry a Tag of the form "verb:action", such as "open:tunnel". One Tag per
    /// button is enough to find it, because all rule buttons share the same captions.
    /// </summary>
    internal static ThemedButton RuleButton(SettingsForm form, string tag) =>
        Ui.Find<ThemedButton>(form, button => button.Tag as string == tag);

    /// <summary>
    /// A dialog's answer task completes inside its modal loop; the body must not end before the
    /// dialog has really closed.
    /// </summary>
    internal static Task DialogsClosedAsync() =>
        Ui.WaitFor(() => Application.OpenForms.Cast<Form>().Count(form => form.Visible) == 1, "dialogs closed");

    internal static async Task<SettingsForm> OpenAsync(StandInService service)
    {
        var form = new SettingsForm(service.Client());
        form.Show();
        // The service lists three schemes. Waiting for all three means the asynchronous load has
        // finished before any row is read or selected.
        await Ui.WaitFor(() => Rows(Field<ThemedTable>(form, "routingSchemesList")).Count == 3, "schemes");
        ShowPage(Page(form, "Схемы маршрутизации"));
        return form;
    }

    /// <summary>
    /// The editor counts as open once routingTabs selects a tab whose text is the scheme name.
    /// Until then, the editor's fields may still show the previous scheme.
    /// </summary>
    internal static async Task OpenSchemeAsync(SettingsForm form, string name)
    {
        ShowPage(Page(form, "Схемы маршрутизации"));
        Select(Field<ThemedTable>(form, "routingSchemesList"), name);
        Field<ThemedButton>(form, "editRoutingSchemeButton").PerformClick();
        await Ui.WaitFor(() => Field<ThemedTabControl>(form, "routingTabs").SelectedTab?.Text == name, "editor of " + name);
    }

    /// <summary>
    /// Reads through a fresh pipe client, so the check sees what the service stored and not what
    /// the form shows. First throws when the name is missing.
    /// </summary>
    internal static async Task<RoutingSchemeInfo> StoredAsync(StandInService service, string name)
    {
        ControlResponse response = await service.Client().GetRoutingSchemesAsync(CancellationToken.None);
        return response.RoutingSchemes!.First(scheme => scheme.Name == name);
    }

    /// <summary>
    /// The table shows times in the machine's local zone in this format. For example, 08:00 UTC
    /// shows as "11:00:00" on a machine three hours ahead, so expected values are converted the
    /// same way and the test holds in any zone.
    /// </summary>
    private static string LocalTime(string utc) =>
        DateTimeOffset.Parse(utc, CultureInfo.InvariantCulture).LocalDateTime.ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture);

    [Fact]
    public void SchemesAreListedActivatedCreatedRenamedAndDeleted()
    {
        using var service = StandInService.Start();
        Ui.Run(async () =>
        {
            var form = await OpenAsync(service);
            var schemes = Field<ThemedTable>(form, "routingSchemesList");
            var page = Page(form, "Схемы маршрутизации");
            // After the mark and the name come three counts and then two timestamps.
            Assert.Equal(["✓", "Основная", "5", "10", "3", LocalTime("2025-03-01T08:00:00Z"), LocalTime("2025-05-12T17:45:00Z")], Row(schemes, "Основная"));

            // The system scheme is active and name-locked; the read-only one only opens for viewing.
            Select(schemes, "Основная");
            Assert.Equal([false, false, true, false], new[] { "Активировать", "Переименовать", "Изменить", "Удалить" }.Select(text => Button(page, text).Enabled));
            Select(schemes, "Только просмотр");
            // For the read-only scheme, the "Открыть" button stands where "Изменить" stands for
            // the others. This scheme can be activated but not renamed or deleted.
            Assert.Equal([true, false, true, false], new[] { "Активировать", "Переименовать", "Открыть", "Удалить" }.Select(text => Button(page, text).Enabled));
            Select(schemes, "Работа");
            Assert.True(Button(page, "Удалить").Enabled && Button(page, "Переименовать").Enabled);

            Button(page, "Активировать").PerformClick();
            // Activation moves the mark: the new active row gets "✓" and the former one gets an
            // empty cell.
            await Ui.WaitFor(() => Row(schemes, "Работа")[0] == "✓" && Row(schemes, "Основная")[0] == "", "activation");

            // The dialog has one text box, one check box and one combo box, so each Find with a
            // match-all test gets the only one. The combo box items are RoutingSchemeInfo objects,
            // so the base scheme is picked by its Name.
            _ = Ui.OnNextDialog<Form>(dialog =>
            {
                Ui.Find<ThemedTextBox>(dialog, _ => true).Text = "Копия";
                Ui.Find<ThemedCheckBox>(dialog, _ => true).Checked = true;
                var basedOn = Ui.Find<ThemedComboBox>(dialog, _ => true);
                basedOn.SelectedItem = basedOn.Items.Cast<RoutingSchemeInfo>().First(scheme => scheme.Name == "Только просмотр");
                Ui.ClickButton(dialog, "OK");
            });
            Button(page, "Создать новую схему").PerformClick();
            await Ui.WaitFor(() => Rows(schemes).Any(row => row[1] == "Копия"), "created scheme");
            var created = await StoredAsync(service, "Копия");
            // The copy takes its rule action order and its rules from the base scheme. This is the
            // same order the read-only scheme shows in its columns in
            // ReadOnlySchemeOpensForViewingInItsSectionOrder.
            Assert.Equal(["block", "tunnel", "direct"], created.RuleActionOrder);
            Assert.Equal(["Браузер через туннель"], created.Rules.Select(rule => rule.Name));

            Select(schemes, "Копия");
            _ = Ui.OnNextDialog<Form>(dialog =>
            {
                // The spaces around the name are typed on purpose: the row that appears is "Копия
                // 2", so the name is trimmed before it is stored.
                Ui.Find<ThemedTextBox>(dialog, _ => true).Text = "  Копия 2 ";
                Ui.ClickButton(dialog, "OK");
            });
            Button(page, "Переименовать").PerformClick();
            await Ui.WaitFor(() => Rows(schemes).Any(row => row[1] == "Копия 2"), "renamed scheme");

            Select(schemes, "Копия 2");
            var question = Ui.AnswerMessageBox("Да");
            Button(page, "Удалить").PerformClick();
            Assert.Contains("Удалить схему \"Копия 2\"?", await question);
            // Back to the three schemes the service started with.
            await Ui.WaitFor(() => Rows(schemes).Count == 3, "deleted scheme");
        });
    }

    [Fact]
    public void ApplicationRulesAreRefreshedFromTheSite()
    {
        using var service = StandInService.Start();
        Ui.Run(async () =>
        {
            var form = await OpenAsync(service);
            // The summary box is armed before the click, because it opens while the refresh runs.
            var summary = Ui.AnswerMessageBox("OK");
            Button(form, "Обновить правила схем").PerformClick();
            string text = await summary;
            Assert.Contains("Версия: 8", text);
            Assert.Contains("Результат: обновлено схем: 1", text);
            // Site rule 104 is new and rule 103 has a second IP range.
            await Ui.WaitFor(() => Row(Field<ThemedTable>(form, "routingSchemesList"), "Основная")[2] == "6", "refreshed rule count");
            // Column 4 moves from 3 to 4, while column 2 counts rules and moves from 5 to 6.
            Assert.Equal("4", Row(Field<ThemedTable>(form, "routingSchemesList"), "Основная")[4]);
            // The summary's answer task completes inside the box's modal loop, so the body waits
            // until only the settings form is visible.
            await DialogsClosedAsync();
        });
    }

    [Fact]
    public void ReadOnlySchemeOpensForViewingInItsSectionOrder()
    {
        using var service = StandInService.Start();
        Ui.Run(async () =>
        {
            var form = await OpenAsync(service);
            Select(Field<ThemedTable>(form, "routingSchemesList"), "Только просмотр");
            await OpenSchemeAsync(form, "Только просмотр");
            var grid = Field<TableLayoutPanel>(form, "exclusionRuleGroupsGrid");
            // Each section panel carries its action as its Tag, and its grid column gives its
            // place. Columns 1, 2 and 0 for tunnel, direct and block mean the scheme's order is
            // block, tunnel, direct.
            Assert.Equal([1, 2, 0], new[] { "tunnel", "direct", "block" }.Select(action => grid.GetColumn(grid.Controls.Cast<Control>().First(panel => panel.Tag as string == action))));
            var tunnel = Field<ThemedTable>(form, "tunnelExclusionRulesList");
            Assert.Equal(["✓", "Браузер через туннель"], Rows(tunnel).Single());

            Select(tunnel, "Браузер через туннель");
            // In a read-only scheme, only viewing is offered.
            Assert.False(RuleButton(form, "add:tunnel").Enabled || RuleButton(form, "edit:tunnel").Enabled || RuleButton(form, "delete:tunnel").Enabled);
            Assert.True(RuleButton(form, "open:tunnel").Enabled);
            // The returned task completes with the texts of the dialog's labels, so the assertion
            // after the click checks the process names the viewer showed.
            var viewed = Ui.OnNextDialog<RoutingRuleViewForm>(dialog =>
            {
                Assert.False(Button(dialog, "Включить/выключить").Enabled);
                Ui.ClickButton(dialog, "OK");
            });
            RuleButton(form, "open:tunnel").PerformClick();
            Assert.Contains("firefox.exe, chrome.exe", await viewed);
            await DialogsClosedAsync();
        });
    }
}
