namespace Jalvirio.UI.Tests;

public class SmokeTests
{
    [Fact]
    public void ThemedTableShowsRows()
    {
        Ui.Run(async () =>
        {
            using var form = new Form();
            var table = new ThemedTable([new ThemedTableColumn { Title = "A", Width = 50 }]);
            form.Controls.Add(table);
            form.Show();
            table.SetRows([new ThemedTableRow { Values = ["x"] }]);
            var text = new ThemedTextBox();
            form.Controls.Add(text);
            await Ui.WaitFor(() => text.IsHandleCreated, "handle");
            var answered = Ui.AnswerMessageBox("Да");
            Assert.Equal(DialogResult.Yes, ThemedMessageBox.Show(form, "Вопрос?", "T", MessageBoxButtons.YesNo, MessageBoxIcon.Question));
            Assert.Contains("Вопрос?", await answered);
        });
    }
}
