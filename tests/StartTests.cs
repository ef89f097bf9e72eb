/*
 * Checks the panel built with no devices: the parameter grid has one row per entry of the embedded
 * focus_parameters.xml, all rows hidden, and the device list, listener line grid, simulation panel
 * and graph panel are each present.
 */
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Calderix.Focus.DeviceList;
using Calderix.Focus.ParametersControl;
using Calderix.Focus.Simulation;
using Xunit;

namespace Calderix.Focus.Tests
{
    public class StartTests
    {
        [Fact]
        public void PanelHoldsDeviceListListenerLinesGridMapAndGraph()
        {
            using (Host host = new Host())
            {
                XDocument xml = XDocument.Load(typeof(FocusLinePanel).Assembly.GetManifestResourceStream("Calderix.Focus.Resources.focus_parameters.xml"));
                string[] rows = xml.Root.Elements().Select(e => (string)e.Attribute("name")).ToArray();

                FocusLineParametersGrid grid = host.Find<FocusLineParametersGrid>();
                // Row names must match the XML's name attributes in document order, so adding an
                // XML entry adds a grid row at that position.
                Assert.Equal(rows, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToArray());
                // With no device selected, every parameter row must be hidden.
                Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.False(r.Visible));

                Assert.Single(Host.FindAll<FocusLineDeviceList.DeviceListGrid>(host.Panel));
                Assert.NotNull(host.ListenerLineGrid());
                Assert.Single(Host.FindAll<SimulationPanel>(host.Panel));
                Assert.Single(Host.FindAll<GraphPanel>(host.Panel));
            }
        }
    }
}
