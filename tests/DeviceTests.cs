/*
 * Tests how FocusLinePanel handles devices inside a Host window. It checks adding and removing
 * devices, refusing devices whose data lists do not fit their model, selecting the first device by
 * itself in a shown window, and feeding the parameter grid from the selected devices. Each test
 * builds and disposes its own Host, so no window state carries over between tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Calderix.Communication.Types;
using Calderix.Focus.DeviceList;
using Calderix.Focus.ParametersControl;
using Xunit;

namespace Calderix.Focus.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void AddDeviceListsItAndRemoveDeviceTakesItOut()
        {
            using (Host host = new Host(1, 2))
            {
                FocusDeviceData data = host.Panel.GetFocusDeviceList(false)[1];
                Assert.Equal("Device 1", data.Name);
                Assert.Equal("Line 8", data.DeviceType);

                host.Panel.RemoveDevice(1);

                // Removal must take address 2's neighbour out of both places: the panel's list
                // keeps only key 2, and the device list grid keeps a single row.
                Assert.Equal(new[] { 2 }, host.Panel.GetFocusDeviceList(false).Keys);
                Assert.Single(host.Find<FocusLineDeviceList.DeviceListGrid>().Rows.Cast<DataGridViewRow>());
            }
        }

        [Fact]
        public void DeviceWhoseDataDoesNotFitItsModelIsRefused()
        {
            using (Host host = new Host())
            {
                List<DataType> dataTypes;
                // The device is built directly rather than through Host.Add, so its data list can
                // be cut short before AddDevice sees it. Assert.Throws<Exception> passes only for
                // exactly System.Exception, not for a subclass.
                var status = Example.Program.CreateDevice(1, "a", true, out dataTypes);
                dataTypes.Remove(dataTypes.OfType<FocusDelay>().Last());
                Assert.Equal("Wrong focusDelay count", Assert.Throws<Exception>(() => host.Panel.AddDevice(status, dataTypes)).Message);

                status = Example.Program.CreateDevice(2, "b", true, out dataTypes);
                dataTypes.Remove(dataTypes.OfType<Xover>().First());
                Assert.Equal("Wrong focusXover count", Assert.Throws<Exception>(() => host.Panel.AddDevice(status, dataTypes)).Message);
            }
        }

        [Fact]
        public void FirstDeviceAddedToAShownWindowIsSelectedAndFedWithoutAClick()
        {
            using (Host host = new Host())
            {
                host.Form.Show();
                host.Add(1);
                host.Add(2);

                // No Select or Click is made here. Once the form is visible, the panel itself must
                // select row 0 and show the parameter rows.
                Assert.True(host.Find<FocusLineDeviceList.DeviceListGrid>().Rows[0].Selected);
                Assert.True(host.Cell("Scan angle [°]").OwningRow.Visible);
            }
        }

        [Fact]
        public void SelectingDevicesFeedsTheGridAndMixedValuesAreMarked()
        {
            using (Host host = new Host(1, 2))
            {
                // Device 2's channel 1, index 7 value differs from device 1's, so selecting both
                // must paint some pixels in this colour. Setting it back to 0 must leave no such
                // pixel.
                host.Param(2, 1, 7).Value = -6;
                host.Select(1, 2);

                FocusLineParametersGrid grid = host.Find<FocusLineParametersGrid>();
                Assert.True(grid.Rows.Cast<DataGridViewRow>().Count(r => r.Visible) > 10);
                Assert.True(Host.Pixels(grid, Color.FromArgb(0xFF, 0xCC, 0x00)).Count > 0);

                host.Param(2, 1, 7).Value = 0;
                Assert.Empty(Host.Pixels(grid, Color.FromArgb(0xFF, 0xCC, 0x00)));

                host.Select();
                Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.False(r.Visible));

                // Device 1 was fed twice and is gone from the grid: its changes mark nothing.
                host.Select(2);
                // The private field is read by reflection, and Host.Field finds only fields
                // declared on the object's own runtime type.
                FocusLineParametersControl control = (FocusLineParametersControl)Host.Field(host.Panel, "parametersControl");
                control.Update();
                host.Param(1, 1, 7).Value = -3;
                Assert.False((bool)Host.Field(control, "updateGrid"));
            }
        }
    }
}
