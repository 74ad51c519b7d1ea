namespace Jalvirio.UI;

/// <summary>
/// Table of rows over the owner-drawn ThemedListView. Each list item carries its row in Tag, so
/// selections are read back as the rows the caller handed in.
/// </summary>
internal sealed class ThemedTable : Control, IThemedControl
{
    private readonly ThemedListView list;

    public ThemedTable(IEnumerable<ThemedTableColumn> columns)
    {
        list = new ThemedListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false,
            BorderStyle = BorderStyle.FixedSingle
        };
        foreach (ThemedTableColumn column in columns)
        {
            list.Columns.Add(column.Title, column.Width);
        }

        list.SelectedIndexChanged += (_, _) => SelectedRowChanged?.Invoke(this, EventArgs.Empty);
        list.DoubleClick += (_, e) => OnDoubleClick(e);
        Controls.Add(list);
    }

    public event EventHandler? SelectedRowChanged;

    public bool MultiSelect
    {
        get => list.MultiSelect;
        set => list.MultiSelect = value;
    }

    public ThemedTableRow? SelectedRow => SelectedRows.FirstOrDefault();

    public IReadOnlyList<ThemedTableRow> SelectedRows =>
        list.SelectedItems.Cast<ListViewItem>().OrderBy(item => item.Index).Select(item => (ThemedTableRow)item.Tag).ToList();

    public IReadOnlyList<int> SelectedIndices => list.SelectedIndices.Cast<int>().ToList();

    public void ApplyTheme(UiThemePalette palette)
    {
        BackColor = palette.TableBack;
        list.ApplyTheme(palette);
    }

    /// <summary>
    /// Replaces every row; the selection goes with the old rows, and callers that keep it call
    /// SelectRows afterwards.
    /// </summary>
    public void SetRows(IReadOnlyList<ThemedTableRow> rows)
    {
        list.BeginUpdate();
        try
        {
            list.Items.Clear();
            foreach (ThemedTableRow row in rows)
            {
                var item = new ListViewItem(Enumerable.Range(0, Math.Max(1, list.Columns.Count)).Select(index => index < row.Values.Count ? row.Values[index] : string.Empty).ToArray())
                {
                    Tag = row,
                    ToolTipText = row.ToolTipText
                };
                list.Items.Add(item);
            }
        }
        finally
        {
            list.EndUpdate();
        }
    }

    /// <summary>
    /// Selects exactly the rows that match, for example the rules that a save has just changed.
    /// </summary>
    public void SelectRows(Func<ThemedTableRow, bool> match)
    {
        foreach (ListViewItem item in list.Items)
        {
            item.Selected = match((ThemedTableRow)item.Tag);
        }
    }

    public void ClearSelection()
    {
        list.SelectedItems.Clear();
    }
}
