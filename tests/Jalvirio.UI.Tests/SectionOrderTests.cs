/*
 * Checks how the settings form reorders the exclusion sections of a routing scheme. One end-to-end
 * test and several table tests of static ...ForSelfTest helpers do this. The end-to-end test opens
 * a writable scheme, turns order editing on, and drags the first section to the last column with
 * real X pointer events. It then turns editing off and polls the service until the new order is
 * stored. The table tests pin the order button's on/off rule, when the order is saved, where a
 * dragged action lands, the outline geometry, and the colour segments of the order line. XInput
 * needs an X display and the libX11 and libXtst libraries.
 */
using System.Runtime.InteropServices;

namespace Jalvirio.UI.Tests;

public class SectionOrderTests
{
    [Fact]
    public void SectionDraggedToTheLastColumnIsSavedWithTheScheme()
    {
        using var service = StandInService.Start();
        Ui.Run(async () =>
        {
            var form = new SettingsForm(service.Client());
            // Closing, unlike the disposal after the test, takes the message filter off the shared
            // UI thread even when an assertion fails while order editing is on.
            try
            {
                form.Show();
                // The section panels lie on the exclusions tab, so that tab is brought forward for
                // them to be laid out and shown.
                var rulesTab = Ui.Find<TabPage>(form, page => page.Text == SettingsForm.ExclusionsTabTitle);
                ((TabControl)rulesTab.Parent!).SelectedTab = rulesTab;
                var schemesPage = Ui.Find<TabPage>(form, page => page.Text == "Схемы маршрутизации");
                var schemes = Ui.Find<ThemedTable>(schemesPage, _ => true);
                await Ui.WaitFor(() =>
                {
                    var found = false;
                    // The found flag makes the predicate true for the first writable row only.
                    // After the assignment succeeds once, !found short-circuits every later row.
                    // Until the table has loaded, nothing is selected and WaitFor tries again.
                    schemes.SelectRows(row => !found && (found = row.Tag is RoutingSchemeInfo { ReadOnly: false }));
                    return schemes.SelectedRow is not null;
                }, "a writable scheme");
                // The scheme's Id is kept so that its stored order can be found again later,
                // whatever its name.
                var scheme = (RoutingSchemeInfo)schemes.SelectedRow!.Tag!;
                Ui.ClickButton(schemesPage, "Изменить");
                var toggle = Ui.Find<Button>(form, button => button.Text == "Изменить порядок");
                // Section panels are the Panels whose Tag is a string action name. ToDictionary
                // throws if two panels share a Tag.
                var sections = Ui.AllControls(form).OfType<Panel>().Where(panel => panel.Tag is string).ToDictionary(panel => (string)panel.Tag);
                // A panel with a non-zero width has been laid out, so the screen points computed
                // below fall on the real sections.
                await Ui.WaitFor(() => toggle.Visible && sections.Values.All(panel => panel.Width > 0), "scheme editor");
                var grid = (TableLayoutPanel)sections["tunnel"].Parent!;
                var before = sections.Keys.OrderBy(action => grid.GetColumn(sections[action])).ToList();
                // Moving the first section to the end turns [a, b, c] into [b, c, a].
                var expected = new[] { before[1], before[2], before[0] };

                toggle.PerformClick();
                // A real press, as the X server delivers it, on the rule list of the first
                // section: only the application message filter turns a press there into a drag.
                var first = sections[before[0]];
                var last = sections[before[2]];
                // The press lands 20 px in from the left of the first section, at half its height.
                // The release lands at the horizontal centre of the last section, 40 px below its
                // top.
                await XInput.Drag(first.PointToScreen(new Point(20, first.Height / 2)), last.PointToScreen(new Point(last.Width / 2, 40)));
                // Checked right after the drag, because Drag pauses after every step and the UI
                // thread handles each event during those pauses.
                Assert.Equal(expected, sections.Keys.OrderBy(action => grid.GetColumn(sections[action])));

                toggle.PerformClick();
                Assert.True(first.Visible);
                var line = Ui.AllControls(form).Single(control => control.Text.StartsWith("Порядок применения правил:", StringComparison.Ordinal));
                Assert.Equal(SettingsForm.BuildExclusionPriorityTextForSelfTest(expected), line.Text);

                // Leaving order editing saves the order with the scheme (the routing part's save).
                List<string> stored = [];
                // Polls every 250 ms for up to 40 tries, about ten seconds, and stops as soon as
                // the stored order matches.
                for (var attempt = 0; attempt < 40 && !stored.SequenceEqual(expected); attempt++)
                {
                    await Task.Delay(250);
                    var response = await service.Client().GetRoutingSchemesAsync(CancellationToken.None);
                    stored = response.RoutingSchemes!.Single(saved => saved.Id == scheme.Id).RuleActionOrder;
                }

                Assert.Equal(expected, stored);
            }
            finally
            {
                form.Close();
            }
        });
    }

    // Toggle: a press turns it on at once; only a release inside turns it off.
    [Theory]
    [InlineData(false, true, false, true)]
    [InlineData(false, false, true, false)]
    [InlineData(true, true, false, true)]
    [InlineData(true, false, true, false)]
    [InlineData(true, false, false, true)]
    public void OrderButtonState(bool current, bool mouseDown, bool upInside, bool expected)
    {
        // From off, a press turns the button on, and a release inside without a press leaves it
        // off. From on, a press keeps it on, a release inside turns it off, and a release outside
        // keeps it on.
        Assert.Equal(expected, SettingsForm.CalculateOrderButtonStateForSelfTest(current, mouseDown, upInside));
    }

    // Save only when editing is switched off after something moved.
    [Theory]
    [InlineData(true, false, true, true)]
    [InlineData(true, false, false, false)]
    [InlineData(false, false, true, false)]
    [InlineData(true, true, true, false)]
    public void OrderSavedOnLeavingEditing(bool wasEditing, bool enabled, bool dirty, bool expected)
    {
        // Only the first row saves: editing was on, is now off, and something moved. Each other
        // row breaks exactly one of those three conditions.
        Assert.Equal(expected, SettingsForm.ShouldSaveExclusionSectionOrderOnEditingChangeForSelfTest(wasEditing, enabled, dirty));
    }

    [Theory]
    [InlineData("tunnel", 2, "direct,block,tunnel")]
    [InlineData("block", 0, "block,tunnel,direct")]
    [InlineData("direct", 99, "tunnel,block,direct")]
    [InlineData("direct", -1, "direct,tunnel,block")]
    [InlineData("other", 0, "tunnel,direct,block")]
    public void SectionReorder(string dragged, int target, string expected)
    {
        // The dragged action is moved to the target index, with the index clamped to the list. So
        // 99 puts "direct" last and -1 puts it first. An action not in the list leaves the order
        // unchanged.
        Assert.Equal(expected, string.Join(",", SettingsForm.ReorderExclusionSectionActionsForSelfTest(new[] { "tunnel", "direct", "block" }, dragged, target)));
    }

    // Outline of a section, and the header line of the drag outline clamped into it.
    [Theory]
    [InlineData(100, 40, 28, 0, 0, 99, 39, 28, 11)]
    [InlineData(100, 40, 200, 0, 0, 99, 39, 38, 1)]
    [InlineData(100, 40, -5, 0, 0, 99, 39, 0, 39)]
    [InlineData(0, 0, 28, 0, 0, 0, 0, 0, 1)]
    public void SectionOutline(int width, int height, int header, int x, int y, int w, int h, int lineTop, int bodyHeight)
    {
        // The outline starts at the origin and is one pixel smaller than the section in each
        // dimension, so 100×40 gives 99×39. An empty section gives an empty outline rather than a
        // negative one.
        var outline = SettingsForm.CalculateExclusionSectionOutlineDrawBoundsForSelfTest(new Size(width, height));
        Assert.Equal(new Rectangle(x, y, w, h), outline);
        // The header line's top is clamped between 0 and one pixel above the outline's bottom, and
        // the body below it is at least 1 pixel high. For example, a header of 200 in a 39-high
        // outline gives top 38 and height 1, and a header of -5 gives top 0 and height 39.
        var body = SettingsForm.CalculateExclusionSectionMergedOutlineBoundsForSelfTest(outline, header);
        Assert.Equal((lineTop, bodyHeight), (body.Top, body.Height));
    }

    [Fact]
    public void OrderLineColoursOnlyTheTitles()
    {
        // Each action adds two plain text segments and then one action segment. Only the action
        // segments name an action to colour, written as "kind:value".
        Assert.Equal(
            "text:,text:,action:block,text:,text:,action:tunnel",
            string.Join(",", SettingsForm.BuildExclusionPrioritySegmentsForSelfTest(new[] { "block", "tunnel" })));
    }

    /// <summary>
    /// Real pointer input through the X server's XTEST extension, so the program sees the press,
    /// the held button and the release the way it sees a user's.
    /// </summary>
    private static class XInput
    {
        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern int XFlush(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, ulong delay);

        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeButtonEvent(IntPtr display, uint button, int press, ulong delay);

        /// <summary>
        /// XOpenDisplay with a null name opens the display named by the DISPLAY environment
        /// variable. Screen -1 places the pointer on the current screen. Button 1 is the left
        /// button, where press value 1 presses it and 0 releases it.
        /// </summary>
        public static async Task Drag(Point from, Point to)
        {
            var display = XOpenDisplay(IntPtr.Zero);
            try
            {
                // The middle move goes halfway across at the target's height, so the program sees
                // motion with the button held before the pointer reaches the drop point.
                foreach (var step in new Action[]
                {
                    () => XTestFakeMotionEvent(display, -1, from.X, from.Y, 0),
                    () => XTestFakeButtonEvent(display, 1, 1, 0),
                    () => XTestFakeMotionEvent(display, -1, (from.X + to.X) / 2, to.Y, 0),
                    () => XTestFakeMotionEvent(display, -1, to.X, to.Y, 0),
                    () => XTestFakeButtonEvent(display, 1, 0, 0)
                })
                {
                    step();
                    // XFlush sends the queued request to the server at once instead of leaving it
                    // in the Xlib buffer.
                    XFlush(display);
                    // Drag is awaited on the UI thread, so this pause lets the message loop
                    // receive and handle each event before the next one is sent.
                    await Task.Delay(300);
                }
            }
            finally
            {
                // The display connection is closed even when a step throws.
                XCloseDisplay(display);
            }
        }
    }
}
