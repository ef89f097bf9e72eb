/*
 * Tests listener lines: which ones the panel accepts, how they show in their grid, the grid's sort
 * and context menu, deletion, and the edit dialog. It checks the static IsValid limits and the
 * length text of a single ListenerLine.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Calderix.Focus.ListenerLines;
using Xunit;

namespace Calderix.Focus.Tests
{
    public class ListenerLineTests
    {
        [Fact]
        public void ValidLinesAreAddedInvalidOnesDroppedAndResetEmptiesTheList()
        {
            using (Host host = new Host())
            {
                // Of these three calls, the panel is expected to keep only "Front". "Short" and
                // the one with an empty name must be dropped without an exception.
                host.Panel.AddListenerLine(true, "Front", 2, 1.2f, 30, 2);
                host.Panel.AddListenerLine(true, "Short", 2, 1, 2.4f, 1);
                host.Panel.AddListenerLine(true, "", 2, 1, 20, 1);

                ListenerLine line = Assert.Single(host.Panel.GetListenerLines());
                Assert.Equal("Front", line.Name);
                Assert.Equal(30, line.X2);
                // Column 1 of the listener line grid shows the line's name.
                Assert.Equal("Front", host.ListenerLineGrid().Rows[0].Cells[1].Value);

                // After the reset, both the panel's list and the grid must be empty.
                host.Panel.ResetListenerLines();
                Assert.Empty(host.Panel.GetListenerLines());
                Assert.Empty(host.ListenerLineGrid().Rows.Cast<DataGridViewRow>());
            }
        }

        [Fact]
        public void LineLimits()
        {
            Assert.True(ListenerLine.IsValid(0, 0, 0.5f, 1000, "a"));
            // A negative coordinate, a coordinate past 1000, a first x beyond the second, and a
            // 21-character name are each refused. A name of 20 characters or fewer is not shown to
            // fail.
            Assert.False(ListenerLine.IsValid(-0.1f, 0, 10, 0, "a"));
            Assert.False(ListenerLine.IsValid(0, 0, 1000.1f, 0, "a"));
            Assert.False(ListenerLine.IsValid(10, 0, 1, 0, "a"));
            Assert.False(ListenerLine.IsValid(0, 0, 10, 0, new string('a', 21)));

            ListenerLine line = new ListenerLine(0, 0, 3, 4);
            // The constructor's points (0,0) and (3,4) are 5 m apart. After this Update, that
            // length must still be shown.
            line.Update(0, 0, 0.2f, 0, "b");
            // The comma is replaced so the check passes under cultures that write decimals with a
            // comma.
            Assert.Equal("5.0 m", line.ToString().Replace(',', '.'));
        }

        [Fact]
        public void VisibleToggleDeleteAndSortByLength()
        {
            using (Host host = new Host())
            {
                host.Panel.AddListenerLine(true, "Long", 0, 0, 30, 0);
                host.Panel.AddListenerLine(true, "Short", 0, 0, 3, 0);
                host.Panel.AddListenerLine(true, "Middle", 0, 0, 10, 0);
                DataGridView grid = host.ListenerLineGrid();

                // With all lines starting at (0,0), the lengths are 3, 10 and 30, so sorting
                // column 2 ascending gives Short, Middle, Long.
                grid.Sort(grid.Columns[2], ListSortDirection.Ascending);
                Assert.Equal(new[] { "Short", "Middle", "Long" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value).ToArray());

                grid.ClearSelection();
                grid.Rows[0].Selected = true;
                // The context menu acts on the selected grid row. Toggling visibility must leave
                // the line selected.
                grid.ContextMenu.MenuItems.Cast<MenuItem>().First(m => m.Text == "Toggle visible state").PerformClick();
                Assert.False(host.Panel.GetListenerLines().Single(l => l.Name == "Short").Visible);
                Assert.True(host.Panel.GetListenerLines().Single(l => l.Name == "Short").Selected);

                // DeleteSelected is private to the list control and is invoked by reflection. The
                // panel's order, Long then Middle, shows that removal keeps insertion order
                // regardless of the grid's sort.
                Host.Call(Host.Field(host.Panel, "listenerLineList"), "DeleteSelected");
                Assert.Equal(new[] { "Long", "Middle" }, host.Panel.GetListenerLines().Select(l => l.Name).ToArray());
            }
        }

        [Fact]
        public void EditDialogGivesALineOnlyForValidInput()
        {
            using (EditListenerLine dialog = new EditListenerLine(1, 1, 10, 2, "Balcony"))
            {
                dialog.Show();
                // Only X2 is edited. The other values, including the name, come from the
                // constructor.
                dialog.Controls.Find("textBoxX2", true)[0].Text = "20";
                Assert.True(dialog.Controls.Find("buttonOk", true)[0].Enabled);
                dialog.Close();
                // The dialog builds ListenerLine on Close, so the properties are read after Close.
                Assert.Equal(20, dialog.ListenerLine.X2);
                Assert.Equal("Balcony", dialog.ListenerLine.Name);
            }

            using (EditListenerLine dialog = new EditListenerLine())
            {
                dialog.Show();
                // Non-numeric input must disable OK, and closing then leaves ListenerLine null.
                dialog.Controls.Find("textBoxX1", true)[0].Text = "x";
                Assert.False(dialog.Controls.Find("buttonOk", true)[0].Enabled);
                dialog.Close();
                Assert.Null(dialog.ListenerLine);
            }
        }
    }
}
