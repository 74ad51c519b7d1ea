/*
 * Tests the shared UI pieces: saving and loading theme preferences, the themed dialog and message
 * box, the logger, the startup registry entry and the themed table. Several tests write real files
 * in the data and logs directories or the current user's Run key, and clean them up afterwards so
 * that later tests start from the defaults. UI bodies run inside Ui.Run. Ui.OnNextDialog and
 * Ui.AnswerMessageBox are armed before the call that shows a modal window, because that call
 * blocks until the window closes.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace Jalvirio.UI.Tests;

public class FoundationTests
{
    /// <summary>
    /// The file that UiPreferencesStore reads and writes; deleting it returns every later load to
    /// the defaults.
    /// </summary>
    private static string PreferencesFile => Path.Combine(RuntimePaths.DataDirectory(), "ui-preferences.json");

    [Fact]
    public void DialogOpensInSavedThemeAndRepaintsOnSwitch()
    {
        // Saving Dark before the form exists is what makes the dialog open dark. The finally block
        // removes the file again.
        UiPreferencesStore.Save(new UiPreferences { Theme = UiThemeKind.Dark });
        try
        {
            Ui.Run(async () =>
            {
                using var form = new Traffic2RoutingRuleTargetForm([], ["example.com"], ["198.51.100.1"]);
                form.Show();
                // The always-true predicate takes the first themed text box found in the form.
                ThemedTextBox box = Ui.Find<ThemedTextBox>(form, _ => true);
                Assert.Equal(UiThemes.Dark.WindowBack, form.BackColor);
                Assert.Equal(UiThemes.Dark.FieldBack, box.BackColor);
                Assert.NotNull(form.Icon);

                // Applying Light to the open form must repaint the form and its child controls,
                // not only newly created ones.
                ThemedWindow.Apply(form, UiThemes.Light);
                Assert.Equal(UiThemes.Light.WindowBack, form.BackColor);
                Assert.Equal(UiThemes.Light.FieldBack, box.BackColor);
                Assert.Equal(UiThemes.Light.Text, Ui.Find<ThemedCheckBox>(form, _ => true).ForeColor);

                // The message box still opens dark after the owner was switched to Light, so it
                // takes the saved preference rather than the owner's current palette.
                Task<string> answered = Ui.OnNextDialog<Form>(dialog =>
                {
                    Assert.Equal(UiThemes.Dark.WindowBack, dialog.BackColor);
                    Ui.ClickButton(dialog, "OK");
                });
                ThemedMessageBox.Show(form, "Готово", "Проверка", MessageBoxButtons.OK, MessageBoxIcon.Information);
                await answered;
            });
        }
        finally
        {
            // Removing the file here, rather than restoring Light, leaves the next test on the
            // defaults.
            File.Delete(PreferencesFile);
        }
    }

    [Fact]
    public void PreferencesSurviveRestartAndBrokenFileGivesDefaults()
    {
        // A round trip of all three fields through the file on disk.
        UiPreferencesStore.Save(new UiPreferences { Theme = UiThemeKind.Dark, StartWithWindows = true, AddSecondLevelDomainsToRoutingRules = true });
        UiPreferences loaded = UiPreferencesStore.Load();
        Assert.Equal((UiThemeKind.Dark, true, true), (loaded.Theme, loaded.StartWithWindows, loaded.AddSecondLevelDomainsToRoutingRules));

        // Malformed JSON must not throw; the load falls back to Light, false, false.
        File.WriteAllText(PreferencesFile, "{ not json");
        UiPreferences broken = UiPreferencesStore.Load();
        Assert.Equal((UiThemeKind.Light, false, false), (broken.Theme, broken.StartWithWindows, broken.AddSecondLevelDomainsToRoutingRules));

        // A missing file gives the same Light default, and SettingsForm's self-test hook reads
        // that default too.
        File.Delete(PreferencesFile);
        Assert.Equal(UiThemeKind.Light, UiPreferencesStore.Load().Theme);
        Assert.Equal(UiThemeKind.Light, SettingsForm.LoadSavedSettingsThemeForSelfTest());
    }

    [Fact]
    public void LoggerAppendsTimestampedLinesAndSwallowsFailures()
    {
        // The logs folder is removed first so that ui.log holds only this test's lines.
        string logs = RuntimePaths.LogsDirectory();
        if (Directory.Exists(logs))
        {
            Directory.Delete(logs, recursive: true);
        }

        AppLogger.Write("первая строка");
        AppLogger.Write("вторая строка");
        // Each row is bracketed on one line of tray.log, and a line break inside a value turns
        // into spaces: "b\r\nc" becomes "b  c", with one space for each of the two characters.
        AppLogger.WriteTrayMenuRows("a", "b\r\nc", "d", "e");
        string[] lines = File.ReadAllLines(Path.Combine(logs, "ui.log"));
        // Two lines, not three, because the tray rows go to tray.log and not to ui.log.
        Assert.Equal(2, lines.Length);
        // Each line is a local timestamp with milliseconds and a UTC offset, one space, then the
        // message.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} [+-]\d\d:\d\d вторая строка$", lines[1]);
        Assert.EndsWith("[a] [b  c] [d] [e]", File.ReadAllText(Path.Combine(logs, "tray.log")).TrimEnd());

        // A file where the folder should be makes every append fail; the caller never sees it.
        Directory.Delete(logs, recursive: true);
        // A plain file with the folder's name makes creating the folder, and every append, fail.
        File.WriteAllText(logs, string.Empty);
        try
        {
            // The test passes only if neither call lets an exception escape.
            AppLogger.Write("не записано");
            AppLogger.WriteTrayMenuRows("a", "b", "c", "d");
        }
        finally
        {
            File.Delete(logs);
        }
    }

    [Fact]
    public void StartupEntryIsWrittenAndRemoved()
    {
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // Enabling writes the quoted path of the running process's main module; the quotes keep a
        // path with spaces intact in the Run key.
        WindowsStartupManager.SetCurrentEditionEnabled(true);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey)!)
        {
            Assert.Equal($"\"{Process.GetCurrentProcess().MainModule!.FileName}\"", key.GetValue("Jalvirio Client"));
        }

        WindowsStartupManager.SetCurrentEditionEnabled(false);
        // A second disable, with the value already gone, must not throw.
        WindowsStartupManager.SetCurrentEditionEnabled(false);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey)!)
        {
            Assert.Null(key.GetValue("Jalvirio Client"));
        }
    }

    [Fact]
    public void TableReportsSelectionAndDoubleClickAndSelectsAgainAfterNewRows()
    {
        Ui.Run(async () =>
        {
            using var form = new Form();
            // Two columns, while each row below gives only one value.
            var table = new ThemedTable([new ThemedTableColumn { Title = "Имя", Width = 80 }, new ThemedTableColumn { Title = "Значение", Width = 80 }]) { Dock = DockStyle.Fill };
            form.Controls.Add(table);
            form.Show();
            int changes = 0, doubleClicks = 0;
            table.SelectedRowChanged += (_, _) => changes++;
            table.DoubleClick += (_, _) => doubleClicks++;
            ThemedTableRow[] rows = Enumerable.Range(1, 4).Select(index => new ThemedTableRow { Values = ["r" + index], Tag = index }).ToArray();
            table.SetRows(rows);
            var list = (ListView)table.Controls[0];
            // The missing second cell is filled with an empty string rather than left out.
            Assert.Equal(["r1", ""], list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(item => item.Text));

            // In single-select mode the predicate matches one row, and the table reports that row
            // object itself.
            table.SelectRows(row => (int)row.Tag! == 3);
            Assert.Same(rows[2], table.SelectedRow);
            Assert.True(changes > 0);

            table.MultiSelect = true;
            // With MultiSelect on, the even tags 2 and 4 select the rows at indices 1 and 3.
            table.SelectRows(row => (int)row.Tag! % 2 == 0);
            Assert.Equal([rows[1], rows[3]], table.SelectedRows);
            Assert.Equal([1, 3], table.SelectedIndices.OrderBy(index => index));

            // Fresh row objects with equal values and tags clear the selection, yet selecting by
            // predicate still works on the new rows.
            table.SetRows(rows.Select(row => new ThemedTableRow { Values = row.Values, Tag = row.Tag }).ToList());
            Assert.Empty(table.SelectedRows);
            table.SelectRows(row => (int)row.Tag! == 4);
            Assert.Equal(4, (int)table.SelectedRow!.Tag!);
            table.ClearSelection();
            Assert.Null(table.SelectedRow);

            // Reflection calls the protected OnDoubleClick on the inner ListView to simulate a
            // double click; the table must raise its own DoubleClick exactly once.
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(list, [EventArgs.Empty]);
            Assert.Equal(1, doubleClicks);
            // Gives the async lambda an await; nothing is awaited in substance.
            await Task.CompletedTask;
        });
    }

    /// <summary>
    /// Each case presses the button with the given label and expects its DialogResult.
    /// </summary>
    [Theory]
    [InlineData(MessageBoxButtons.OK, "OK", DialogResult.OK)]
    [InlineData(MessageBoxButtons.YesNo, "Да", DialogResult.Yes)]
    [InlineData(MessageBoxButtons.YesNo, "Нет", DialogResult.No)]
    public void MessageBoxReturnsPressedButton(MessageBoxButtons buttons, string pressed, DialogResult expected)
    {
        Ui.Run(async () =>
        {
            // Armed before the blocking Show; the task yields the box's text, which must contain
            // the message.
            Task<string> shown = Ui.AnswerMessageBox(pressed);
            Assert.Equal(expected, ThemedMessageBox.Show(null, "Удалить правило?", "Правила", buttons, MessageBoxIcon.Question));
            Assert.Contains("Удалить правило?", await shown);
        });
    }
}
