/*
 * Tests the parameter grid: which rows show for the selected devices' flag bits, how wheel,
 * increment and decrement steps change values, how a knob drag maps onto a value, resending a
 * value, and the auxiliary cardioid and position sensor rows. Each test feeds devices through Host
 * and changes their data lists directly, so values set before Select are what the grid reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Calderix.Communication.Types;
using Calderix.Focus.ParametersControl;
using Xunit;

namespace Calderix.Focus.Tests
{
    public class ParameterGridTests
    {
        private static bool RowVisible(Host host, string name)
        {
            // Cell throws if no row has this name, so a misspelt name fails the test instead of
            // returning false.
            return host.Cell(name).OwningRow.Visible;
        }

        [Fact]
        public void FlagRowsShowOnlyWhereTheBitIsValidAndSplitBeamFoldsChannelTwo()
        {
            using (Host host = new Host())
            {
                List<DataType> dataTypes;
                var status = Example.Program.CreateDevice(1, "a", true, out dataTypes);
                // The parameter is swapped in the list before AddDevice, so the panel is built
                // from the altered entry. host.Data is then pointed at this same list so that
                // Param sees it.
                int steer = dataTypes.IndexOf(dataTypes.OfType<LineFocusParameters>().First(p => p.Channel == 1 && p.FunctionIndex == 5));
                dataTypes[steer] = new LineFocusParameters(1, 1, 5, 0, 0);   // offers no flag bits
                host.Panel.AddDevice(status, dataTypes);
                host.Data[1] = dataTypes;
                host.Select(1);

                // With those flags, "Steer angle [°]" and "Split beam" must show, while "Bow
                // curve" and "Scan angle 2 [°]" must be hidden.
                Assert.True(RowVisible(host, "Steer angle [°]"));
                Assert.False(RowVisible(host, "Bow curve"));
                Assert.True(RowVisible(host, "Split beam"));
                Assert.False(RowVisible(host, "Scan angle 2 [°]"));

                host.Cell("Split beam").Value = "1";
                host.Cell("Split beam").CommitEdit();

                // Committing "1" must set Flags to 1 on channel 2's index 4 parameter and bring
                // the channel 2 rows into view.
                Assert.Equal(1, host.Param(1, 2, 4).Flags);
                Assert.True(RowVisible(host, "Scan angle 2 [°]"));
                Assert.True(RowVisible(host, "Bow curve 2"));
            }
        }

        [Fact]
        public void WheelStepsFollowTheRowModeAndMixedValuesCollapse()
        {
            using (Host host = new Host(1, 2))
            {
                // Devices 1 and 2 start with differing scan angles, so the selected pair shows a
                // mixed value.
                host.Param(2, 1, 4).Value = 7;
                host.Select(1, 2);

                // The wheel reaches the grid as Mono raises it, with a plain MouseEventArgs.
                FocusLineParametersGrid grid = host.Find<FocusLineParametersGrid>();
                grid.CurrentCell = host.Cell("Scan angle [°]");
                // OnMouseWheel is protected and is invoked by reflection. One notch of 120 must
                // leave both devices equal, and either 0.5 or 7.5 is accepted as the result.
                Host.Call(grid, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
                Assert.Contains(host.Param(1, 1, 4).Value, new[] { 0.5, 7.5 });
                Assert.Equal(host.Param(1, 1, 4).Value, host.Param(2, 1, 4).Value);

                host.Cell("Center [%]").DecValue();
                // Center and Center dot change by different steps per call: a decrement must give
                // 49 and an increment 0.1.
                Assert.Equal(49, host.Param(1, 1, 8).Value);

                host.Cell("Center dot [ms]").IncValue();
                Assert.Equal(0.1, host.Param(1, 1, 9).Value);

                host.Cell("Simulation frequency [Hz]").IncValue();
                // Simulation frequency is read from the panel's own device entry rather than from
                // host.Data, and one increment must give 1800 * 1.02 + 1.
                LineFocusParameters simFreq = host.Panel.GetFocusDeviceList(false)[1].Parameters.OfType<LineFocusParameters>().First(p => p.FunctionIndex == 11);
                Assert.Equal(1800 * 1.02 + 1, simFreq.Value);
            }
        }

        [Fact]
        public void DragMapsTheKnobAngleOntoTheParameterRange()
        {
            using (Host host = new Host(1))
            {
                host.Select(1);
                FocusLineParameterValueCell scan = host.Cell("Scan angle [°]");
                host.Param(1, 1, 4).Value = 40;
                // A value of 40 must put the knob at 265, and a quarter of that angle must give
                // -20.
                Assert.Equal(265, scan.RotateInit());

                scan.RotateValue(265 / 4f);
                Assert.Equal(-20, host.Param(1, 1, 4).Value);

                scan.Value = "abc";
                scan.CommitEdit();
                // Text that is not a number must leave the stored value unchanged.
                Assert.Equal(-20, host.Param(1, 1, 4).Value);
            }
        }

        [Fact]
        public void SyncValueSendsTheShownValueAgain()
        {
            using (Host host = new Host(1))
            {
                host.Select(1);
                // Loading with the DspValueReadback trigger changes the value but must leave every
                // channel 1 delay at 0.
                host.Param(1, 1, 4).Load(new LineFocusParameters(1, 1, 4, 10, 0), DataTypeNewDataEventTrigger.DspValueReadback);
                Assert.All(host.Delays(1, 1), d => Assert.Equal(0, d));

                FocusLineParametersGrid grid = host.Find<FocusLineParametersGrid>();
                Host.Pixels(grid, Color.Black);   // paint shows the value in the cell
                grid.CurrentCell = host.Cell("Scan angle [°]");
                // "Sync value" acts on the current cell and must recompute the delays, so that
                // speaker 7's delay ends up above speaker 0's.
                grid.ContextMenu.MenuItems.Cast<MenuItem>().First(m => m.Text == "Sync value").PerformClick();

                Assert.True(host.Delays(1, 1)[7] > host.Delays(1, 1)[0]);
            }
        }

        [Fact]
        public void CardioidAndPositionSensorRowsReachTheAuxData()
        {
            using (Host host = new Host(1, 2))
            {
                host.Select(1, 2);
                host.Cell("Cardioid").Value = "1";
                // One commit with both devices selected must switch on the CardioidSwitch of each
                // device.
                host.Cell("Cardioid").CommitEdit();
                Assert.True(host.Get<CardioidSwitch>(1).On);
                Assert.True(host.Get<CardioidSwitch>(2).On);

                List<DataTypeNewDataEventTrigger> answers = new List<DataTypeNewDataEventTrigger>();
                host.Get<PositionSensor>(1).NewData += (s, e) => answers.Add(((DataTypeNewDataEventArgs)e).Trigger);

                // Paint lays out the READ button, then a press on it and a click read the sensors.
                Host.Pixels(host.Find<FocusLineParametersGrid>(), Color.Black);
                FocusLineParameterValueCell sensor = host.Cell("Position sensor [°]");
                // The press is given at (3,3) inside the cell. Only after both the press and the
                // click must device 1's sensor report one readback, and both sensors must be
                // marked Changed.
                Host.Call(sensor, "OnMouseDown", new DataGridViewCellMouseEventArgs(1, sensor.RowIndex, 3, 3, new MouseEventArgs(MouseButtons.Left, 1, 3, 3, 0)));
                Host.Call(sensor, "OnClick", new DataGridViewCellEventArgs(1, sensor.RowIndex));

                Assert.Equal(DataTypeNewDataEventTrigger.DspValueReadback, Assert.Single(answers));
                Assert.True(host.Get<PositionSensor>(1).Changed && host.Get<PositionSensor>(2).Changed);
            }
        }
    }
}
