/*
 * Drives the device-list grid of a Host through its context menu, its column sort and the status
 * colours it paints. A separate test checks the position-info form by itself. The tests see device
 * rows through the FocusBaseData held in each row's first cell.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Calderix.Focus.DeviceList;
using Calderix.GUI;
using Calderix.SpeakerArray;
using Xunit;

namespace Calderix.Focus.Tests
{
    public class DeviceListTests
    {
        private static MenuItem MenuItem(Host host, string text)
        {
            // First throws when no menu item has the text, so a renamed entry makes the test fail
            // here.
            return host.Find<FocusLineDeviceList.DeviceListGrid>().ContextMenu.MenuItems.Cast<MenuItem>().First(m => m.Text == text);
        }

        [Fact]
        public void BeamSettingsCopiedFromOneDeviceArePastedOntoAnother()
        {
            using (Host host = new Host(1, 2))
            {
                host.Param(1, 1, 4).Value = 10;
                host.Param(1, 1, 8).Value = 30;
                // Function 2 is the z position; device 1's 5 must not carry over in the paste.
                host.Param(1, 1, 2).Value = 5;

                host.Select(1);
                MenuItem(host, "Copy beam settings").PerformClick();
                host.Select(2);
                MenuItem(host, "Paste beam settings").PerformClick();

                for (int channel = 1; channel <= 2; channel++)
                    for (int index = 4; index <= 9; index++)
                        Assert.Equal(host.Param(1, channel, index).Value, host.Param(2, channel, index).Value);
                // The paste copies only functions 4 to 9 of both channels, so device 2 keeps its
                // own z position of 2.
                Assert.Equal(2, host.Param(2, 1, 2).Value);
                Assert.Equal(host.Delays(1, 1), host.Delays(2, 1));
                // Scan 10 is positive, so the delays of the pasted device rise from the first
                // speaker to the last.
                Assert.True(host.Delays(2, 1)[7] > host.Delays(2, 1)[0]);
            }
        }

        [Fact]
        public void PositionInfoShowsZPosHeightAndTop()
        {
            using (DeviceInfoForm form = new DeviceInfoForm(3, 2, 0.84))
            {
                Assert.Equal("Position info ID 3", form.Text);
                Assert.Equal("2.00", form.Controls.Find("textBoxZPos", true)[0].Text);
                Assert.Equal("0.84", form.Controls.Find("textBoxHeight", true)[0].Text);
                // Top is z position plus height: 2 + 0.84 = 2.84, shown with two decimals.
                Assert.Equal("2.84", form.Controls.Find("textBoxTop", true)[0].Text);
            }
        }

        [Fact]
        public void ColumnsSortByTheirDevices()
        {
            // The devices are added out of order (3, 1, 2), so a sort by address has to move rows.
            using (Host host = new Host(3, 1, 2))
            {
                host.Status[2].Online = false;
                DataGridView grid = host.Find<FocusLineDeviceList.DeviceListGrid>();

                grid.Sort(grid.Columns[0], System.ComponentModel.ListSortDirection.Ascending);
                Assert.Equal(new[] { 1, 2, 3 }, Order(grid));

                grid.Sort(grid.Columns[3], System.ComponentModel.ListSortDirection.Ascending);
                // With device 2 offline, the sort on column 3 puts it first, then 3, then 1, an
                // order the addresses alone don't give.
                Assert.Equal(new[] { 2, 3, 1 }, Order(grid));
            }
        }

        [Fact]
        public void StatusShowsOnlineOfflineAndVirtual()
        {
            using (Host host = new Host(1))
            {
                DataGridView grid = host.Find<FocusLineDeviceList.DeviceListGrid>();
                Assert.NotEmpty(Host.Pixels(grid, CalderixNetColor.Green));

                // Setting Online raises NewData on the status's emulation data type, which makes
                // the grid repaint red in place of green.
                host.Status[1].Online = false;
                Assert.Empty(Host.Pixels(grid, CalderixNetColor.Green));
                Assert.NotEmpty(Host.Pixels(grid, CalderixNetColor.Red));

                // A sub-array made of two speakers adds a virtual device, which is drawn in blue.
                host.Panel.CreateSubArray(new List<CombinedSpeaker> { new CombinedArraySpeaker(11, 1), new CombinedArraySpeaker(12, 1) }, 0.6f);
                Assert.NotEmpty(Host.Pixels(grid, CalderixNetColor.Blue));
            }
        }

        private static int[] Order(DataGridView grid)
        {
            // Reads the rows from top to bottom, so the array is the order the grid shows after a
            // sort.
            return grid.Rows.Cast<DataGridViewRow>().Select(r => ((FocusBaseData)r.Cells[0].Value).GetDeviceAddr()).ToArray();
        }
    }
}
