/*
 * Drives the settings window against a StandInService process over the control pipe. Most tests
 * start their own service, open the form through SettingsWindow.OpenAsync and find controls by
 * their visible text or properties. They check that service toggles travel both ways and that the
 * status poll locks the server selector while a tunnel is open. Other tests cover local
 * preferences that revert when a save fails, sending logs, the licence page, and the window with
 * no service or with one that stops answering. SettingsWindow.Pause freezes the service's process
 * with the kill command to hold a request in flight.
 */
using System.Diagnostics;
using System.Reflection;

namespace Jalvirio.UI.Tests;

/// <summary>
/// Opens the settings window and finds its parts by what the user sees.
/// </summary>
internal static class SettingsWindow
{
    /// <summary>
    /// Returns only after both the server list and the computer ID have arrived, so tests do not
    /// race the form's first loads.
    /// </summary>
    public static async Task<SettingsForm> OpenAsync(StandInService service)
    {
        var form = new SettingsForm(service.Client());
        form.Show();
        await Ui.WaitFor(() => ServersCombo(form).Items.Count > 0 && IDBox(form).Text.Length > 0, "servers and licence loaded");
        return form;
    }

    /// <summary>
    /// Selecting the tab as well makes its controls the visible ones before a test clicks them.
    /// </summary>
    public static TabPage Page(SettingsForm form, string title)
    {
        TabPage page = Ui.Find<TabPage>(form, candidate => candidate.Text == title);
        ((TabControl)page.Parent).SelectedTab = page;
        return page;
    }

    public static ThemedCheckBox Box(SettingsForm form, string textStart) => Ui.Find<ThemedCheckBox>(form, box => box.Text.StartsWith(textStart, StringComparison.Ordinal));

    /// <summary>
    /// The server selector is recognised only by its width, so changing
    /// SettingsForm.ServerSelectorWidth or giving another combo that width breaks this lookup.
    /// </summary>
    public static ThemedComboBox ServersCombo(SettingsForm form) => Ui.Find<ThemedComboBox>(form, combo => combo.Width == SettingsForm.ServerSelectorWidth);

    /// <summary>
    /// The computer ID box is the read-only text box on the licence page; the key input is the
    /// multiline one.
    /// </summary>
    public static ThemedTextBox IDBox(SettingsForm form) => Ui.Find<ThemedTextBox>(LicencePage(form), box => box.ReadOnly);

    public static Label LicenceLine(SettingsForm form) => Ui.Find<Label>(LicencePage(form), label => label.Text.StartsWith("Лицензия", StringComparison.Ordinal));

    private static TabPage LicencePage(SettingsForm form) => Ui.Find<TabPage>(form, page => page.Text == "Лицензия");

    /// <summary>
    /// Uses a fresh client of its own, so it reads the service's state independently of the form.
    /// </summary>
    public static async Task<ControlResponse> Status(StandInService service) => await service.Client().SendAsync("GetStatus", CancellationToken.None);

    /// <summary>
    /// Stops or resumes the stand-in's process, so a request stays in flight as long as a test
    /// needs to see the window wait for it.
    /// </summary>
    public static void Pause(StandInService service, bool paused)
    {
        // Reads StandInService's private field "process" by reflection; renaming that field makes
        // this throw.
        var process = (Process)typeof(StandInService).GetField("process", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!;
        // SIGSTOP freezes the process so its pipe goes unanswered, and SIGCONT resumes it; waiting
        // for kill to exit ensures the signal was sent before returning.
        Process.Start("kill", (paused ? "-STOP " : "-CONT ") + process.Id)!.WaitForExit();
    }
}

public class GeneralSettingsTests
{
    [Fact]
    public void ChoosingTheDarkThemeSavesItAndRethemesTheWindowOnce()
    {
        Ui.Run(async () =>
        {
            using var service = StandInService.Start();
            SettingsForm form = await SettingsWindow.OpenAsync(service);
            var raised = new List<UiThemePalette>();
            // Each palette raised is collected, so Assert.Single below proves the event fired
            // exactly once.
            form.ThemeChanged += raised.Add;
            int handlesCreated = 0;
            // Counts recreations of the window handle; switching theme must recreate the frame
            // exactly once.
            form.HandleCreated += (_, _) => handlesCreated++;
            try
            {
                // Index 1 is expected to be the dark entry in the combo that lists it.
                Ui.Find<ThemedComboBox>(form, combo => combo.Items.Contains("Тёмная")).SelectedIndex = 1;

                Assert.Equal(UiThemeKind.Dark, UiPreferencesStore.Load().Theme);
                Assert.Same(UiThemes.Dark, Assert.Single(raised));
                Assert.Equal(UiThemes.Dark.WindowBack, form.BackColor);
                Assert.All(Ui.AllControls(form).OfType<TabPage>(), page => Assert.Equal(UiThemes.Dark.PanelBack, page.BackColor));
                Assert.All(Ui.AllControls(form).OfType<ThemedTable>(), table => Assert.Equal(UiThemes.Dark.TableBack, table.BackColor));
                // After the first recreation, a further 700 ms must pass with no second one.
                await Ui.WaitFor(() => handlesCreated > 0, "window frame recreated");
                await Task.Delay(700);
                Assert.Equal(1, handlesCreated);
            }
            finally
            {
                // Loading and changing only Theme restores Light without touching the other saved
                // preferences.
                UiPreferences preferences = UiPreferencesStore.Load();
                preferences.Theme = UiThemeKind.Light;
                UiPreferencesStore.Save(preferences);
            }
        });
    }

    [Fact]
    public void ServiceTogglesReachTheServiceAndFollowItsValue()
    {
        Ui.Run(async () =>
        {
            using var service = StandInService.Start();
            SettingsForm form = await SettingsWindow.OpenAsync(service);
            ThemedCheckBox refresh = SettingsWindow.Box(form, "Обновлять IP доменов");
            ThemedCheckBox preserve = SettingsWindow.Box(form, "Сохранять блокирующие правила");
            // Waits for the form to show the service's starting values before anything is changed.
            await Ui.WaitFor(() => refresh.Checked && !preserve.Checked, "the service's values");

            // Setting Checked sends the new value to the service without waiting, so GetStatus is
            // polled up to 40 times at 100 ms, about 4 s, until both flags match.
            refresh.Checked = false;
            preserve.Checked = true;
            ControlResponse status = await SettingsWindow.Status(service);
            for (int attempt = 0; attempt < 40 && (status.RefreshDomainIPsOnRuleChange || !status.PreserveBlockingRulesOnExit); attempt++)
            {
                await Task.Delay(100);
                status = await SettingsWindow.Status(service);
            }

            Assert.False(status.RefreshDomainIPsOnRuleChange);
            Assert.True(status.PreserveBlockingRulesOnExit);

            // The stand-in refuses neither flag; the refusal branch applies the reply as the poll
            // does, so a value the service holds puts the box back.
            await service.Client().SetRefreshDomainIPsOnRuleChangeAsync(true, CancellationToken.None);
            await Ui.WaitFor(() => refresh.Checked, "the box back to the service's value");
        });
    }

    [Fact]
    public void StatusPollKeepsTheServerControlsInStepWithTheTunnel()
    {
        Ui.Run(async () =>
        {
            using var service = StandInService.Start();
            SettingsForm form = await SettingsWindow.OpenAsync(service);
            ThemedComboBox combo = SettingsWindow.ServersCombo(form);
            ThemedCheckBox live = SettingsWindow.Box(form, "Сменить сервер на лету");
            // With no tunnel open, the server selector is free.
            Assert.True(combo.Enabled);

            // The tunnel is opened through a separate client, so the form can learn of it only
            // through its status poll.
            Assert.True((await service.Client().SendAsync("OpenTunnel", CancellationToken.None)).Success);
            await Ui.WaitFor(() => !combo.Enabled && live.Enabled, "selector locked while the tunnel is open");
            // Ticking the on-the-fly switch unlocks the selector while the tunnel stays open; it
            // is cleared again afterwards.
            live.Checked = true;
            Assert.True(combo.Enabled);
            live.Checked = false;

            // Closing the tunnel must free the selector again through the next poll.
            await service.Client().SendAsync("CloseTunnel", CancellationToken.None);
            await Ui.WaitFor(() => combo.Enabled, "selector free again after the tunnel closed");
        });
    }

    [Theory]
    [InlineData("Запускать при загрузке Windows")]
    [InlineData("По умолчанию включать «Только домены 2-го уровня»")]
    public void LocalPreferenceIsSavedAndAFailedSavePutsTheBoxBack(string boxText)
    {
        Ui.Run(async () =>
        {
            using var service = StandInService.Start();
            SettingsForm form = await SettingsWindow.OpenAsync(service);
            ThemedCheckBox box = SettingsWindow.Box(form, boxText);
            // Picks the preference field that the tested box maps to.
            Func<UiPreferences, bool> saved = boxText.StartsWith("Запускать", StringComparison.Ordinal)
                ? preferences => preferences.StartWithWindows
                : preferences => preferences.AddSecondLevelDomainsToRoutingRules;

            // The save happens at once, so a load straight after already sees it.
            box.Checked = true;
            Assert.True(box.Checked);
            Assert.True(saved(UiPreferencesStore.Load()));

            // The preferences file held open for reading only can still be read, but no save can
            // write it.
            string file = Path.Combine(RuntimePaths.DataDirectory(), "ui-preferences.json");
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Armed before unchecking: the failed save shows a message, and the box goes back
                // to checked.
                Task<string> message = Ui.AnswerMessageBox("OK");
                box.Checked = false;
                Assert.False(string.IsNullOrWhiteSpace(await message));
                Assert.True(box.Checked);
            }

            // Once the read handle is closed, the same change saves.
            box.Checked = false;
            Assert.False(saved(UiPreferencesStore.Load()));
        });
    }

    [Fact]
    public void SendingLogsShowsProgressThenTheReportNumber()
    {
        Ui.Run(async () =>
        {
            using var service = StandInService.Start();
            SettingsForm form = await SettingsWindow.OpenAsync(service);
            // Brings the main page forward so the send-logs button is on the visible page.
            SettingsWindow.Page(form, "Основное");
            Task<string>? result = null;
            // The stand-in is held still until the progress dialog has been seen.
            SettingsWindow.Pause(service, true);
            // Runs when the progress dialog appears: it arms the answer for the result box, then
            // resumes the service so the request can finish.
            Task<string> progress = Ui.OnNextDialog<Form>(_ =>
            {
                result = Ui.AnswerMessageBox("OK");
                SettingsWindow.Pause(service, false);
            });
            Ui.ClickButton(form, "Отправить логи разработчику");

            Assert.Contains("Логи отправляются разработчику", await progress);
            // On this fresh service the test expects report number 1.
            Assert.Contains("Номер отчёта: 1", await result!);
        });
    }

    [Fact]
    public void LicenceShowsStateCopiesTheIDAndShowsTheRefusedKey()
    {
        Ui.Run(async () =>
        {
            using var service = StandInService.Start();
            SettingsForm form = await SettingsWindow.OpenAsync(service);
            TabPage page = SettingsWindow.Page(form, "Лицензия");
            Label line = SettingsWindow.LicenceLine(form);
            // Waits for the licence state read from the service.
            await Ui.WaitFor(() => line.Text == "Лицензия: Лицензия не активирована", "licence state");
            // The window title carries the unlicensed suffix.
            Assert.EndsWith("— Версия не лицензионная", form.Text);

            Ui.ClickButton(page, SettingsForm.LicenseComputerIDCopyButtonText);
            // The copy button puts exactly the shown ID on the clipboard.
            Assert.Equal(SettingsWindow.IDBox(form).Text, Clipboard.GetText());
            Label copied = Ui.Find<Label>(page, label => label.Text == SettingsForm.LicenseComputerIDCopiedText);
            Assert.True(copied.Visible);
            // The copied notice hides by itself after a delay; up to 10 s is allowed.
            await Ui.WaitFor(() => !copied.Visible, "copied message hidden", timeoutSeconds: 10);

            // The key goes into the multiline box, which this lookup tells apart from the
            // read-only ID box.
            Ui.Find<ThemedTextBox>(page, box => box.Multiline).Text = "AAAA-BBBB-CCCC";
            Task<string> refusal = Ui.AnswerMessageBox("OK");
            Ui.ClickButton(page, "Сохранить");
            // The refusal appears both in a message box and in the licence line, and the title
            // stays unlicensed.
            Assert.Contains("не принят", await refusal);
            Assert.Contains("не принят", line.Text);
            Assert.EndsWith("— Версия не лицензионная", form.Text);
        });
    }

    [Fact]
    public void WindowOpensWithTheServiceStoppedAndShowsTheConnectionError()
    {
        Ui.Run(async () =>
        {
            // A pipe name made unique with a GUID has no server listening, so every request fails.
            using var form = new SettingsForm(new ControlPipeClient("JalvirioStopped" + Guid.NewGuid().ToString("N")));
            form.Show();
            ListView servers = Ui.Find<ListView>(SettingsWindow.Page(form, "Серверы"), _ => true);
            // The 30 s timeout gives the failed connection attempts time to end and reach the
            // error row.
            await Ui.WaitFor(() => servers.Items.Count == 1 && servers.Items[0].Text == "Ошибка связи", "error row", timeoutSeconds: 30);
            Label line = SettingsWindow.LicenceLine(form);
            await Ui.WaitFor(() => line.Text.StartsWith("Лицензия: ошибка связи; ", StringComparison.Ordinal), "licence error", timeoutSeconds: 30);

            Ui.ClickButton(SettingsWindow.Page(form, "Лицензия"), SettingsForm.LicenseComputerIDCopyButtonText);
            // With no ID loaded, copying shows a notice in the licence line instead.
            Assert.Equal("Лицензия: ID компьютера пока недоступен", line.Text);
        });
    }

    [Fact]
    public void ActionsShowTheErrorWhenTheServiceStopsAnswering()
    {
        Ui.Run(async () =>
        {
            // Not in a using block, because the service is disposed mid-test to stop it answering.
            var service = StandInService.Start();
            SettingsForm form = await SettingsWindow.OpenAsync(service);
            SettingsWindow.Page(form, "Основное");
            service.Dispose();

            // Armed before the toggle, whose failed send shows an error box.
            Task<string> toggleError = Ui.AnswerMessageBox("OK");
            SettingsWindow.Box(form, "Сохранять блокирующие правила").Checked = true;
            Assert.False(string.IsNullOrWhiteSpace(await toggleError));

            Task<string>? logsError = null;
            // The progress dialog still appears; its handler arms the answer for the error box
            // that follows.
            Task<string> progress = Ui.OnNextDialog<Form>(_ => logsError = Ui.AnswerMessageBox("OK"));
            Ui.ClickButton(form, "Отправить логи разработчику");
            Assert.Contains("Логи отправляются разработчику", await progress);
            // The final message must not be the success text.
            Assert.DoesNotContain("Логи отправлены", await logsError!);
        });
    }
}
