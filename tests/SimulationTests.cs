/*
 * Tests the SPL simulation: background rendering of a device's map, the SPL value at a point,
 * mirrored gains for an upside-down cabinet, colour and scale ticks, mouse handling on the
 * simulation panel, and the graph along listener lines or as a frequency response. The Simulation
 * object for an address is taken from the panel's private dictionary, and tests call Render
 * repeatedly until the background work reports completion.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Calderix.Focus.Simulation;
using Xunit;
using Sim = Calderix.Focus.Simulation.Simulation;

namespace Calderix.Focus.Tests
{
    public class SimulationTests
    {
        /// <summary>
        /// Maps metres to pixels for both rendering and calcSpl, so 2.4 m is 19.2 px.
        /// </summary>
        private const float Scale = 8;   // pixels per metre

        /// <summary>
        /// Renders the device's map until the background render is done.
        /// </summary>
        private static Sim RenderMap(Host host, int addr, Bitmap bitmap)
        {
            // The simulations dictionary is keyed by device address and is read by reflection. The
            // indexer throws if the panel holds no simulation for the address.
            Sim sim = ((ConcurrentDictionary<int, Sim>)Host.Field(host.Find<SimulationPanel>(), "simulations"))[addr];
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                Rectangle rectangle = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                // The first call must return false, meaning the background render is not yet done.
                // Polling then stops on true or after 300 tries of 100 ms, about 30 s.
                Assert.False(sim.Render(g, rectangle, Scale, 80, 100));
                for (int i = 0; i < 300 && !sim.Render(g, rectangle, Scale, 80, 100); i++)
                    Thread.Sleep(100);
                // One more call must return true, so a render still running after the wait fails
                // the test here.
                Assert.True(sim.Render(g, rectangle, Scale, 80, 100));
            }
            return sim;
        }

        [Fact]
        public void MapOfTheSelectedDeviceRendersInTheBackgroundAndLabelsGiveItsSpl()
        {
            using (Host host = new Host(1))
            using (Bitmap bitmap = new Bitmap(400, 200))
            {
                Sim sim = RenderMap(host, 1, bitmap);

                // In front of the array (z 2 .. 2.84 m) it is loud, far away it is quieter.
                Assert.True(bitmap.GetPixel(20, 200 - (int)(2.4 * Scale)).R > 200);
                // 1800 is passed with coordinates at 3 m and 40 m across, both 2.4 m up. The far
                // point must be over 10 dB below the near one, which must exceed 90.
                double near = sim.calcSpl(1800, 3 * Scale, 2.4 * Scale, 1, Scale);
                double far = sim.calcSpl(1800, 40 * Scale, 2.4 * Scale, 1, Scale);
                Assert.True(near > 90 && far < near - 10, near + " " + far);
            }
        }

        [Fact]
        public void UpsideDownCabinetTakesEachSpeakersGainFromItsMirror()
        {
            using (Host host = new Host(1, 2))
            using (Bitmap bitmap = new Bitmap(400, 200))
            {
                // Device 1 hangs upside down, device 2 upright. A window centred at 0 with -30 dB
                // leaves speaker 8 practically silent; at the array's centre height the mirrored
                // fields agree.
                host.Param(1, 1, 3).Flags = 0x04;
                // Both devices get the same settings at channel 1, indexes 5, 8 and 7, so the only
                // difference between them is index 3's flag on device 1.
                foreach (int addr in new[] { 1, 2 })
                {
                    host.Param(addr, 1, 5).Flags = 2;
                    host.Param(addr, 1, 8).Value = 0;
                    host.Param(addr, 1, 7).Value = -30;
                }

                // Both maps are rendered into the same bitmap in turn. Only the calcSpl values are
                // compared, to 2 decimals.
                double upsideDown = RenderMap(host, 1, bitmap).calcSpl(1800, 20 * Scale, 2.42 * Scale, 1, Scale);
                double upright = RenderMap(host, 2, bitmap).calcSpl(1800, 20 * Scale, 2.42 * Scale, 1, Scale);
                Assert.Equal(upright, upsideDown, 2);
            }
        }

        [Fact]
        public void SplScaleAndColoursFollowTheRange()
        {
            // A level above the top of the 80 to 100 range must give pure red, and the bottom
            // value must give black.
            Assert.Equal(Color.FromArgb(255, 0, 0), Sim.GetColor(80, 100, 101));
            Assert.Equal(Color.FromArgb(0, 0, 0), Sim.GetColor(80, 100, 80));

            ScaleSet[] ticks = Sim.GetSplScaleSet(83.5f, 100, 165);
            // From 83.5 to 100 dB over 165 px, ticks run every 2 dB from 84 to 100. The lowest
            // tick is 84 because no tick falls below the range's start.
            Assert.Equal(new[] { "84", "86", "88", "90", "92", "94", "96", "98", "100" }, ticks.Select(t => t.Label).ToArray());
            Assert.Equal(new[] { "0", "2", "4" }, Sim.GetDistanceScaleSet(40, 100).Take(3).Select(t => t.Label).ToArray());
        }

        [Fact]
        public void MouseAddsAndClearsLabelsZoomsTheDistanceAndMovesTheScale()
        {
            using (Host host = new Host(1))
            {
                host.Select(1);
                SimulationPanel panel = host.Find<SimulationPanel>();
                Host.Pixels(panel, Color.Black);   // lays out the plot

                // A right click at (100,100) must add exactly one label point. The panel's only
                // Button must clear them.
                Host.Call(panel, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 100, 100, 0));
                Assert.Single((ConcurrentStack<PointF>)Host.Field(panel, "labelPoints"));
                Button clear = Host.FindAll<Button>(panel).Single();
                Host.Call(clear, "OnClick", EventArgs.Empty);
                Assert.Empty((ConcurrentStack<PointF>)Host.Field(panel, "labelPoints"));

                Host.Call(panel, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 100, 100, -120));
                // One wheel notch back (-120) outside the scale must set maxDistance to 60.
                Assert.Equal(60f, (float)Host.Field(panel, "maxDistance"), 3);

                // Presses at x = width - 40 fall on the SPL scale, unlike the earlier presses at x
                // = 100.
                int scaleX = panel.Width - 40;
                Host.Call(panel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, scaleX, 100, 0));
                Host.Call(panel, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, scaleX, 80, 0));
                Host.Call(panel, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, scaleX, 80, 0));
                // Dragging 20 px moves the range by 2 dB, as the comment below states. Its
                // direction is not fixed, so only the distance from 80 is checked, and the span
                // must stay 20 dB.
                float min = (float)Host.Field(panel, "simSplMin");
                Assert.Equal(2f, Math.Abs(min - 80), 3);   // 20 px of a 200 px, 20 dB scale
                Assert.Equal(min + 20, (float)Host.Field(panel, "simSplMax"), 3);

                Host.Call(panel, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, scaleX, 100, -120));
                // A wheel notch back over the scale must widen the range by 1 dB at each end, from
                // 20 dB to 22 dB.
                Assert.Equal(min - 1, (float)Host.Field(panel, "simSplMin"), 3);
                Assert.Equal(min + 21, (float)Host.Field(panel, "simSplMax"), 3);
            }
        }

        [Fact]
        public void GraphDrawsSplAlongTheListenerLinesOrTheFrequencyResponseAtAPoint()
        {
            using (Host host = new Host(1))
            using (Bitmap bitmap = new Bitmap(400, 200))
            {
                host.Select(1);
                RenderMap(host, 1, bitmap);
                GraphPanel graph = host.Find<GraphPanel>();

                // With no listener line the SPL is drawn along 1.8 m over the whole width.
                Assert.True(Host.Pixels(graph, Color.Yellow).Max(p => p.X) > 35 + 20 * Scale);

                host.Panel.AddListenerLine(true, "Front", 2, 1, 10, 2);
                var line = Host.Pixels(graph, Color.Yellow);
                // A line from x 2 to 10 m must keep every yellow pixel within 35 + 16 - 3 and 35 +
                // 80 + 3, that is 48 to 118, and must reach past 112.
                Assert.All(line, p => Assert.InRange(p.X, 35 + 2 * Scale - 3, 35 + 10 * Scale + 3));
                Assert.True(line.Max(p => p.X) > 35 + 10 * Scale - 3);

                // Switching to the frequency graph at a point must replace the yellow curve with a
                // red one.
                graph.ChangeGraph(GraphMode.Freq, new Point(40, 20));
                Assert.Empty(Host.Pixels(graph, Color.Yellow));
                Assert.NotEmpty(Host.Pixels(graph, Color.Red));
            }
        }
    }
}
