/*
 * Tests the servers tab and the server combo box of the settings form, with a StandInService
 * started inside each UI body. List rows are found by the text in their first column and selected
 * through the tab's ThemedTable by Values[0]. Service rows carry an id first, so their name is at
 * Values[1] and every column sits one place later than in the list. Server edit dialogs and
 * password prompts are answered by handlers armed before the click or combo choice that opens
 * them. The current server is read from the service status by id.
 */
namespace Jalvirio.UI.Tests;

public class ServersTests
{
    /// <summary>
    /// The servers page holds one ListView, and Find returns the first one.
    /// </summary>
    private static async Task<(SettingsForm Form, TabPage Page, ListView List)> OpenServersAsync(StandInService service)
    {
        SettingsForm form = await SettingsWindow.OpenAsync(service);
        TabPage page = SettingsWindow.Page(form, "Серверы");
        return (form, page, Ui.Find<ListView>(page, _ => true));
    }

    /// <summary>
    /// Returns null for a missing name instead of throwing, so it works both in WaitFor conditions
    /// and in checks that a row is gone.
    /// </summary>
    private static ListViewItem? Row(ListView list, string name) => list.Items.Cast<ListViewItem>().FirstOrDefault(item => item.Text == name);

    private static void SelectRow(TabPage page, string name) =>
        Ui.Find<ThemedTable>(page, _ => true).SelectRows(row => row.Values[0] == name);

    private static List<ThemedTextBox> Fields(Form dialog) => Ui.AllControls(dialog).OfType<ThemedTextBox>().ToList();

    /// <summary>
    /// Values run as id, name, code, address, port, user and prepared flag. So the prepared flag is
    /// index 6 here and SubItems[5] in the list.
    /// </summary>
    private static async Task<List<string>?> ServiceRow(StandInService service, string name)
    {
        ControlResponse response = await service.Client().GetServersAsync(CancellationToken.None);
        return response.Rows!.Select(row => row.Values).FirstOrDefault(values => values[1] == name);
    }

    /// <summary>
    /// The value is the server's id as text, such as "1" for the first server.
    /// </summary>
    private static async Task<string> CurrentServer(StandInService service) => (await SettingsWindow.Status(service)).Data!["Текущий сервер"];

    [Fact]
    public void ListShowsServersAndAddedAndEditedServerReachesTheService()
    {
        Ui.Run(async () =>
        {
            using var service = StandInService.Start();
            (SettingsForm form, TabPage page, ListView list) = await OpenServersAsync(service);
            Assert.Equal(new[] { "Франкфурт", "Амстердам", "Хельсинки" }, list.Items.Cast<ListViewItem>().Select(item => item.Text));
            Assert.Equal(new[] { "Амстердам", "198.51.100.24", "2222", "jalvirio", "AMS", "нет" }, Row(list, "Амстердам")!.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text));
            // The combo box shows the current server as "name (address)".
            Assert.Equal("Франкфурт (203.0.113.10)", SettingsWindow.ServersCombo(form).Text);

            // A port that is not a number keeps the dialog open with a warning.
            string portWarning = string.Empty;
            // The dialog's text boxes come in order: name, code, address, port. The warning box is
            // armed inside the handler, before the first OK. Its modal loop runs the polling timer
            // that answers it, so by the time ClickButton returns the warning task is complete.
            Task<string> added = Ui.OnNextDialog<ServerEditForm>(dialog =>
            {
                List<ThemedTextBox> fields = Fields(dialog);
                fields[0].Text = "Варшава";
                fields[1].Text = "WAW";
                fields[2].Text = "192.0.2.77";
                fields[3].Text = "порт";
                Task<string> warning = Ui.AnswerMessageBox("OK");
                Ui.ClickButton(dialog, "OK");
                portWarning = warning.IsCompleted ? warning.Result : "still open";
                // The dialog is still open after the warning, so the same fields are corrected and
                // OK is clicked again.
                fields[3].Text = "2022";
                Ui.ClickButton(dialog, "OK");
            });
            Ui.ClickButton(page, "Добавить");
            await added;
            Assert.Contains("Порт должен быть числом", portWarning);
            await Ui.WaitFor(() => Row(list, "Варшава") is not null, "added server listed");
            // The service gives the new server id 4, the next after the three it holds. The fields
            // the test did not fill come back as "root" and "нет".
            Assert.Equal(new[] { "4", "Варшава", "WAW", "192.0.2.77", "2022", "root", "нет" }, await ServiceRow(service, "Варшава"));

            // The edited server keeps its id, and the dialog starts from its values.
            SelectRow(page, "Хельсинки");
            string shownName = string.Empty;
            Task<string> edited = Ui.OnNextDialog<ServerEditForm>(dialog =>
            {
                List<ThemedTextBox> fields = Fields(dialog);
                shownName = fields[0].Text;
                fields[0].Text = "Хельсинки 2";
                Ui.ClickButton(dialog, "OK");
            });
            Ui.ClickButton(page, "Изменить");
            await edited;
            Assert.Equal("Хельсинки", shownName);
            await Ui.WaitFor(() => Row(list, "Хельсинки 2") is not null, "edited server listed");
            // The id stays 3, and every value except the name is the one the server already had.
            Assert.Equal(new[] { "3", "Хельсинки 2", "HEL", "203.0.113.45", "22", "root", "да" }, await ServiceRow(service, "Хельсинки 2"));
        });
    }

    [Theory]
    [InlineData("Да")]
    [InlineData("Нет")]
    public void DeleteAndRegenerateKeysAskFirst(string answer)
    {
        Ui.Run(async () =>
        {
            using var service = StandInService.Start();
            (_, TabPage page, ListView list) = await OpenServersAsync(service);
            bool yes = answer == "Да";

            SelectRow(page, "Хельсинки");
            Task<string> regenerateQuestion = Ui.AnswerMessageBox(answer);
            Ui.ClickButton(page, "Пересоздать ключи");
            // The question names the server with its address.
            Assert.Contains("Хельсинки (203.0.113.45)", await regenerateQuestion);
            // New keys leave the server unprepared; a "no" leaves it as it was.
            await Ui.WaitFor(() => Row(list, "Хельсинки")?.SubItems[5].Text == (yes ? "нет" : "да"), "list after the answer");
            Assert.Equal(yes ? "нет" : "да", (await ServiceRow(service, "Хельсинки"))![6]);

            // The row is selected again before the second button is clicked.
            SelectRow(page, "Хельсинки");
            Task<string> deleteQuestion = Ui.AnswerMessageBox(answer);
            Ui.ClickButton(page, "Удалить");
            Assert.Contains("Удалить сервер Хельсинки", await deleteQuestion);
            // When the answer is "Нет", the awaited condition holds at once. The pause gives a
            // delete that should not have happened time to show in the list before it is checked.
            await Task.Delay(500);
            await Ui.WaitFor(() => (Row(list, "Хельсинки") is null) == yes, "list after the answer");
            Assert.Equal(yes, await ServiceRow(service, "Хельсинки") is null);
        });
    }

    [Fact]
    public void SwitchingToAPreparedServerNeedsNoPassword()
    {
        Ui.Run(async () =>
        {
            using var service = StandInService.Start();
            (SettingsForm form, _, _) = await OpenServersAsync(service);
            ThemedComboBox combo = SettingsWindow.ServersCombo(form);

            // Server 3 is already prepared, so choosing it in the combo box switches to it without
            // asking for a password.
            combo.SelectedItem = combo.Items.Cast<ServerListItem>().Single(server => server.Id == 3);

            // Polls every 100 ms for up to 40 tries, about four seconds.
            for (int attempt = 0; attempt < 40 && await CurrentServer(service) != "3"; attempt++)
            {
                await Task.Delay(100);
            }

            Assert.Equal("3", await CurrentServer(service));
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), open => open is PasswordPromptForm);
        });
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SwitchingToAnUnpreparedServerAsksForItsPassword(bool givePassword)
    {
        Ui.Run(async () =>
        {
            using var service = StandInService.Start();
            (SettingsForm form, _, ListView list) = await OpenServersAsync(service);
            ThemedComboBox combo = SettingsWindow.ServersCombo(form);
            Task<string>? warning = null;
            // Server 2 is not prepared, so choosing it opens the password prompt. The prompt's
            // texts contain the server's name and address.
            Task<string> prompt = Ui.OnNextDialog<PasswordPromptForm>(dialog =>
            {
                if (givePassword)
                {
                    Fields(dialog)[0].Text = "secret";
                    Ui.ClickButton(dialog, "OK");
                    return;
                }

                // The warning box opens after Отмена, so it is armed before that click.
                warning = Ui.AnswerMessageBox("OK");
                Ui.ClickButton(dialog, "Отмена");
            });

            combo.SelectedItem = combo.Items.Cast<ServerListItem>().Single(server => server.Id == 2);

            Assert.Contains("Амстердам (198.51.100.24)", await prompt);
            if (givePassword)
            {
                await Ui.WaitFor(() => Row(list, "Амстердам")?.SubItems[5].Text == "да", "server prepared and listed");
                Assert.Equal("2", await CurrentServer(service));
                Assert.Equal("Амстердам (198.51.100.24)", combo.Text);
            }
            else
            {
                Assert.Contains("Пароль сервера не указан.", await warning!);
                // After a refused password, the combo box returns to server 1 and the service's
                // current server does not change.
                await Ui.WaitFor(() => combo.Text == "Франкфурт (203.0.113.10)", "combo back on the current server");
                Assert.Equal("1", await CurrentServer(service));
            }
        });
    }

    [Fact]
    public void LiveChangeWithTheTunnelOpenPreparesTheServerFirst()
    {
        Ui.Run(async () =>
        {
            using var service = StandInService.Start();
            (SettingsForm form, _, ListView list) = await OpenServersAsync(service);
            ThemedComboBox combo = SettingsWindow.ServersCombo(form);
            ThemedCheckBox live = SettingsWindow.Box(form, "Сменить сервер на лету");
            // The tunnel is opened through the service directly. The form learns about it only by
            // polling, and shows it by disabling the combo box.
            await service.Client().SendAsync("OpenTunnel", CancellationToken.None);
            await Ui.WaitFor(() => !combo.Enabled, "tunnel state polled");
            live.Checked = true;
            Task<string> prompt = Ui.OnNextDialog<PasswordPromptForm>(dialog =>
            {
                Fields(dialog)[0].Text = "secret";
                Ui.ClickButton(dialog, "OK");
            });

            // Setting SelectedItem in code works even while the combo box is disabled. With the
            // live change box checked, the choice goes ahead with the tunnel open.
            combo.SelectedItem = combo.Items.Cast<ServerListItem>().Single(server => server.Id == 2);

            await prompt;
            await Ui.WaitFor(() => Row(list, "Амстердам")?.SubItems[5].Text == "да", "server prepared and listed");
            ControlResponse status = await SettingsWindow.Status(service);
            Assert.Equal("2", status.Data!["Текущий сервер"]);
            // The tunnel stays open across the change.
            Assert.Equal("open", status.State);
            // The live change is a one-off choice.
            Assert.False(live.Checked);
        });
    }

    [Theory]
    [InlineData("1|Франкфурт|FRA|203.0.113.10|22|root")]
    [InlineData("x|Франкфурт|FRA|203.0.113.10|22|root|да")]
    [InlineData("1|Франкфурт|FRA|203.0.113.10|ssh|root|да")]
    public void RowThatCannotBeReadIsSkipped(string values)
    {
        // Each row breaks one rule: the prepared flag is missing, the id is not a number, or the
        // port is not a number. FromRow returns null for each of them.
        Assert.Null(ServerListItem.FromRow(new ControlTableRow { Values = values.Split('|').ToList() }));
    }
}
