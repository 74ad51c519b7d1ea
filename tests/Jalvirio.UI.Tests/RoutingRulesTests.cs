/*
 * Exercises routing schemes and their rules, using the RoutingTests helpers imported statically
 * for opening the form and schemes, finding tables and buttons, reading rows and reading what the
 * service stored. UI tests drive the rule dialogs against a StandInService and then check the
 * scheme the service holds through StoredAsync. The decisions behind buttons and dialogs are
 * tested directly through the static ForSelfTest hooks with tabular cases. Each UI test ends with
 * DialogsClosedAsync, so no dialog is left open.
 */
using static Jalvirio.UI.Tests.RoutingTests;

namespace Jalvirio.UI.Tests;

/// <summary>
/// Rules of an opened scheme, the rule dialogs and the decisions they rest on.
/// </summary>
public class RoutingRulesTests
{
    /// <summary>
    /// Text boxes in control-tree order; tests index into this list (0 for the name, 4 for the
    /// domains), so reordering a dialog's fields breaks them.
    /// </summary>
    private static List<ThemedTextBox> TextBoxes(Form dialog) => Ui.AllControls(dialog).OfType<ThemedTextBox>().ToList();

    [Fact]
    public void RulesAreAddedEditedMovedSwitchedAndDeletedWithinManagedLimits()
    {
        // The service is started outside Ui.Run and disposed after the whole UI body has finished.
        using var service = StandInService.Start();
        Ui.Run(async () =>
        {
            var form = await OpenAsync(service);
            await OpenSchemeAsync(form, "Основная");
            var direct = Field<ThemedTable>(form, "directExclusionRulesList");
            // The site owns the tunnel section of a managed scheme, and a site rule stays as it is.
            Assert.Equal([false, true], new[] { "add:tunnel", "open:tunnel" }.Select(tag => RuleButton(form, tag).Visible));
            Select(direct, "Сервер лицензий и обновлений");
            // A site rule is selected: edit, delete and disable are off, while enable and open
            // stay on.
            Assert.Equal([false, false, false, true, true], new[] { "edit", "delete", "disable", "enable", "open" }.Select(command => RuleButton(form, command + ":direct").Enabled));

            // The dialog handler fills in the name and domains and confirms, adding a third rule.
            _ = Ui.OnNextDialog<ExclusionRuleEditForm>(dialog =>
            {
                TextBoxes(dialog)[0].Text = "Почта";
                TextBoxes(dialog)[4].Text = "mail.example.com";
                Ui.ClickButton(dialog, "OK");
            });
            RuleButton(form, "add:direct").PerformClick();
            await Ui.WaitFor(() => Rows(direct).Count == 3, "added rule");

            Select(direct, "Почта");
            _ = Ui.OnNextDialog<ExclusionRuleEditForm>(dialog =>
            {
                TextBoxes(dialog)[0].Text = "Почта 2";
                Ui.ClickButton(dialog, "OK");
            });
            RuleButton(form, "edit:direct").PerformClick();
            await Ui.WaitFor(() => Rows(direct).Any(row => row[1] == "Почта 2"), "edited rule");

            Select(direct, "Почта 2");
            RuleButton(form, "up:direct").PerformClick();
            // Column 1 holds the name; a single move up puts the new rule, appended last, at index
            // 1.
            await Ui.WaitFor(() => Rows(direct)[1][1] == "Почта 2", "moved rule");
            // The selection follows the moved rule.
            Assert.Equal("Почта 2", (direct.SelectedRow?.Tag as ExclusionRuleInfo)?.Name);

            RuleButton(form, "disable:direct").PerformClick();
            // Column 0 is empty for a disabled rule; an enabled one shows a tick.
            await Ui.WaitFor(() => Row(direct, "Почта 2")[0] == "", "disabled rule");
            Assert.Equal("Почта 2", (direct.SelectedRow?.Tag as ExclusionRuleInfo)?.Name);
            // Reading back from the service proves that the move and the disable were saved, not
            // just shown.
            var stored = await StoredAsync(service, "Основная");
            Assert.Equal(["Сервер лицензий и обновлений", "Почта 2", "Банки и госуслуги напрямую"], stored.Rules.Where(rule => rule.Action == "direct").Select(rule => rule.Name));
            Assert.False(stored.Rules.First(rule => rule.Name == "Почта 2").Enabled);

            // The delete asks for confirmation, answered with the Yes button; the question quotes
            // the rule's name.
            var question = Ui.AnswerMessageBox("Да");
            RuleButton(form, "delete:direct").PerformClick();
            Assert.Contains("Удалить правило \"Почта 2\"?", await question);
            await Ui.WaitFor(() => Rows(direct).Count == 2, "deleted rule");
            await DialogsClosedAsync();
        });
    }

    [Fact]
    public void RuleViewSwitchesADomainAndSavesIt()
    {
        using var service = StandInService.Start();
        Ui.Run(async () =>
        {
            var form = await OpenAsync(service);
            await OpenSchemeAsync(form, "Основная");
            Select(Field<ThemedTable>(form, "tunnelExclusionRulesList"), "Видеохостинги");
            var shown = Ui.OnNextDialog<RoutingRuleViewForm>(dialog =>
            {
                var domains = Ui.AllControls(dialog).OfType<ThemedTable>().First();
                // Selects the domain row by its value in column 1 and toggles it on.
                domains.SelectRows(row => row.Values[1] == "ytimg.com");
                Ui.ClickButton(dialog, "Включить/выключить");
                Assert.Equal(["✓", "ytimg.com"], Row(domains, "ytimg.com"));
                Ui.ClickButton(dialog, "OK");
            });
            RuleButton(form, "open:tunnel").PerformClick();
            // Intersect keeps the dialog's lines that match these four, in the order the dialog
            // shows them, so this checks both presence and order.
            Assert.Equal(["Видеохостинги", "В туннель", "tcp, udp", "443"], (await shown).Split('\n').Intersect(["Видеохостинги", "В туннель", "tcp, udp", "443"]));
            await DialogsClosedAsync();
            // The rules table is enabled again once the save has finished.
            await Ui.WaitFor(() => Field<ThemedTable>(form, "tunnelExclusionRulesList").Enabled, "saved");
            // Every domain of the first rule is now enabled in the stored scheme.
            Assert.True((await StoredAsync(service, "Основная")).Rules[0].Domains.All(value => value.Enabled));
        });
    }

    [Fact]
    public void SelectedValuesAreCopiedIntoANewScheme()
    {
        using var service = StandInService.Start();
        Ui.Run(async () =>
        {
            var form = await OpenAsync(service);
            await OpenSchemeAsync(form, "Работа");
            Select(Field<ThemedTable>(form, "directExclusionRulesList"), "Рабочая почта напрямую");
            _ = Ui.OnNextDialog<ExclusionRuleEditForm>(editor =>
            {
                // Selects the first entry of every list in the editor, so those values are copied.
                foreach (var list in Ui.AllControls(editor).OfType<ThemedListBox>())
                {
                    list.SetSelected(0, true);
                }

                // The target dialog prefills the scheme name in box 0; Add stays off until a rule
                // name is given in box 1 and turns off again for a blank scheme name.
                _ = Ui.OnNextDialog<Traffic2RoutingRuleTargetForm>(target =>
                {
                    var names = TextBoxes(target);
                    var add = Button(target, "Добавить");
                    Assert.Equal("Браузерный отчёт", names[0].Text);
                    Assert.False(add.Enabled);
                    names[1].Text = "Почта";
                    Assert.True(add.Enabled);
                    names[0].Text = " ";
                    Assert.False(add.Enabled);
                    names[0].Text = "Отчёт";
                    add.PerformClick();
                });
                Ui.ClickButton(editor, "Скопировать выбранные в схему…");
                // Cancelling the editor does not undo the copy, which was already saved as a new
                // scheme.
                Ui.ClickButton(editor, "Отмена");
            });
            RuleButton(form, "edit:direct").PerformClick();
            await Ui.WaitFor(() => Rows(Field<ThemedTable>(form, "routingSchemesList")).Count == 4, "new scheme");
            var rule = (await StoredAsync(service, "Отчёт")).Rules.Single();
            // The new scheme holds one rule with the entered name, the tunnel action and the
            // selected domain and IP.
            Assert.Equal("Почта:tunnel:mail.example.org:203.0.113.200", $"{rule.Name}:{rule.Action}:{rule.Domains.Single().Value}:{rule.IPs.Single().Value}");
            await DialogsClosedAsync();
        });
    }

    [Fact]
    public void WithoutTheServiceTheSchemesTabReportsTheErrorAndStaysUsable()
    {
        Ui.Run(async () =>
        {
            var form = new SettingsForm(new ControlPipeClient("JalvirioNoService" + Guid.NewGuid().ToString("N")));
            form.Show();
            var schemes = Field<ThemedTable>(form, "routingSchemesList");
            // The schemes table shows an error row instead of staying empty.
            await Ui.WaitFor(() => Rows(schemes).Any(row => row[1].StartsWith("Ошибка связи")), "error row");
            ShowPage(Page(form, "Схемы маршрутизации"));
            var create = Button(form, "Создать новую схему");
            Task<string>? failure = null;
            // Handles the name prompt: it arms the answer for the failure box, then confirms the
            // prompt.
            _ = Ui.OnNextDialog<Form>(dialog =>
            {
                failure = Ui.AnswerMessageBox("OK");
                Ui.ClickButton(dialog, "OK");
            });
            create.PerformClick();
            await Ui.WaitFor(() => failure is not null, "prompt");
            Assert.NotEmpty(await failure!);
            // After the failure the create button is enabled again.
            await Ui.WaitFor(() => create.Enabled, "create enabled again");
            await DialogsClosedAsync();
        });
    }

    /// <summary>
    /// Up is off when any selected rule is first, and down when any is last. For { 0, 2 } of 3 both
    /// are off; for { 1, 2 } only up is on.
    /// </summary>
    [Theory]
    [InlineData(new int[0], 3, false, false)]
    [InlineData(new[] { 0 }, 3, false, true)]
    [InlineData(new[] { 1, 2 }, 3, true, false)]
    [InlineData(new[] { 0, 2 }, 3, false, false)]
    public void MovesNeedNoSelectedRuleAtTheEdge(int[] selected, int count, bool up, bool down)
    {
        Assert.Equal(up, SettingsForm.ShouldEnableMoveExclusionRuleUpForSelfTest(selected, count));
        Assert.Equal(down, SettingsForm.ShouldEnableMoveExclusionRuleDownForSelfTest(selected, count));
    }

    /// <summary>
    /// Values are trimmed, blanks and invalid IPs dropped, and duplicates removed ignoring case.
    /// For rule 1 " A.example " and "B.example" add nothing, giving a.example,b.example and one
    /// 10.0.0.1. With ID 0 a new rule 4 is appended and keeps the first spelling, A.example.
    /// </summary>
    [Theory]
    [InlineData(1, true, true, "1:A:direct:a.example,b.example:10.0.0.1|3:B:block::")]
    [InlineData(1, false, true, "1:A:direct:a.example:10.0.0.1|3:B:block::")]
    [InlineData(0, true, false, "1:A:direct:a.example:|3:B:block::|4:Новое:tunnel:A.example,b.example:")]
    public void CopiedTargetsGoIntoTheChosenOrANewRule(int selectedRuleID, bool includeDomains, bool includeIPs, string expected)
    {
        ExclusionRuleInfo[] existing =
        [
            new() { Id = 1, Name = "A", Action = "direct", Domains = [new() { Value = "a.example", Enabled = true }] },
            new() { Id = 3, Name = "B", Action = "block" }
        ];
        var rules = SettingsForm.BuildRulesWithTraffic2TargetsForSelfTest(
            existing, [" A.example ", "b.example", "B.example", ""], ["10.0.0.1", "nonsense", " 10.0.0.1"],
            selectedRuleID, 4, "Новое", "tunnel", includeDomains, includeIPs);
        Assert.Equal(expected, string.Join("|", rules.Select(rule =>
            $"{rule.Id}:{rule.Name}:{rule.Action}:{string.Join(",", rule.Domains.Select(value => value.Value))}:{string.Join(",", rule.IPs.Select(value => value.Value))}")));
    }

    /// <summary>
    /// Only the tunnel section of a managed scheme refuses new rules.
    /// </summary>
    [Theory]
    [InlineData("tunnel", true, false)]
    [InlineData("direct", true, true)]
    [InlineData("tunnel", false, true)]
    public void ManagedTunnelSectionTakesNoNewRules(string action, bool managed, bool expected)
    {
        Assert.Equal(expected, SettingsForm.CanEditExclusionActionForSelfTest(action, managed));
    }

    /// <summary>
    /// Values can be switched unless the rule is always enabled; here site rule ID and managed
    /// state alone do not decide.
    /// </summary>
    [Theory]
    [InlineData(true, 101, false, true)]
    [InlineData(true, 102, true, false)]
    [InlineData(false, 0, false, true)]
    public void RuleValuesSwitchUnlessTheRuleIsAlwaysEnabled(bool managed, long siteRuleId, bool alwaysEnabled, bool expected)
    {
        Assert.Equal(expected, RoutingRuleViewForm.CanChangeValuesForSelfTest(managed, siteRuleId, alwaysEnabled));
    }

    [Theory]
    [InlineData("b", true)]
    [InlineData("gone", false)]
    [InlineData(null, false)]
    public void EditorStaysOnlyWhileItsSchemeExists(string? editing, bool expected)
    {
        // The editor stays only while its scheme name is still in the list; null never matches.
        Assert.Equal(expected, SettingsForm.ShouldKeepRoutingSchemeEditorForSelfTest(editing, ["a", "b"]));
    }

    [Fact]
    public void EditedRuleKeepsIdentityAndFlagsOfUnchangedValues()
    {
        Ui.Run(() =>
        {
            ExclusionRuleInfo rule = new()
            {
                Id = 7, SiteRuleId = 0, AlwaysEnabled = true, Enabled = true, Name = "R", Action = "block",
                Domains = [new() { Identifier = "x", Value = "x.example", Enabled = false }, new() { Identifier = "y", Value = "y.example", Enabled = false }]
            };
            using var form = new ExclusionRuleEditForm(rule, 9, "tunnel", UiThemes.Light, (_, _) => Task.CompletedTask);
            var boxes = TextBoxes(form);
            // Ports: only 443 parses as a valid port, so "x" and -1 are dropped.
            boxes[3].Text = "443, x, -1";
            // x.example keeps its identifier and disabled flag, y.example is removed, and the new
            // z.example gets no identifier and is enabled.
            boxes[4].Text = "x.example, z.example";
            Ui.Find<ThemedCheckBox>(form, _ => true).Checked = false;
            var result = form.Rule;
            // Id 7 and action block come from the rule, not from the 9 and "tunnel" passed in.
            // Enabled stays True though the first check box was cleared, on a rule with
            // AlwaysEnabled set.
            Assert.Equal("7:True:block:443", $"{result.Id}:{result.Enabled}:{result.Action}:{string.Join(",", result.Ports)}");
            Assert.Equal(["x:x.example:False", ":z.example:True"], result.Domains.Select(value => $"{value.Identifier}:{value.Value}:{value.Enabled}"));
            return Task.CompletedTask;
        });
    }
}
