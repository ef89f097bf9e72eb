/*
 * Builds a test window holding a FocusLinePanel and keeps each device's data list and status by
 * address, so tests can change values and read results. Add feeds devices to the panel. Param,
 * Delays, Gains and Get read the data lists that were handed over. Find, Select, Click and Cell
 * drive the panel's controls the way a user would. Field and Call reach private members by
 * reflection. Pixels paints a control to a bitmap, which both lays the control out and lets
 * colours be counted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Calderix.Communication;
using Calderix.Communication.Types;
using Calderix.Focus;
using Calderix.Focus.DeviceList;
using Calderix.Focus.ParametersControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calderix.Focus.Tests
{
    /// <summary>
    /// A window with a FocusLinePanel, as the example host builds it, and the devices handed to it.
    /// </summary>
    public class Host : IDisposable
    {
        public readonly Form Form = new Form { Width = 1200, Height = 800 };
        public readonly FocusLinePanel Panel;
        /// <summary>
        /// Holds the same list objects passed to Panel.AddDevice, so changing an entry here changes
        /// what the panel holds. A test that builds its own device must store its list here before
        /// using Param or Get.
        /// </summary>
        public readonly Dictionary<int, List<DataType>> Data = new Dictionary<int, List<DataType>>();
        public readonly Dictionary<int, ComDeviceStatus> Status = new Dictionary<int, ComDeviceStatus>();

        public Host(params int[] addrs) : this(false, addrs)
        {
        }

        public Host(bool devMode, params int[] addrs)
        {
            // The panel is created before any device is added, because Add needs Panel.
            Panel = new FocusLinePanel(Form, devMode);
            foreach (int addr in addrs)
                Add(addr);
        }

        public void Add(int addr)
        {
            List<DataType> dataTypes;
            // Status and data are stored under the address before AddDevice. A repeated address
            // overwrites both dictionaries and is then handed to the panel again.
            Status[addr] = Example.Program.CreateDevice(addr, "Device " + addr, true, out dataTypes);
            Data[addr] = dataTypes;
            Panel.AddDevice(Status[addr], dataTypes);
        }

        public LineFocusParameters Param(int addr, int channel, int index)
        {
            // First throws if no parameter matches the channel and function index.
            return Data[addr].OfType<LineFocusParameters>().First(p => p.Channel == channel && p.FunctionIndex == index);
        }

        public double[] Delays(int addr, int channel)
        {
            // Sorted by FunctionIndex so that array position i is speaker i's value, whatever the
            // order of the data list.
            return Data[addr].OfType<FocusDelay>().Where(d => d.Channel == channel).OrderBy(d => d.FunctionIndex).Select(d => d.Delay).ToArray();
        }

        public double[] Gains(int addr, int channel)
        {
            return Data[addr].OfType<FocusGainLine>().Where(d => d.Channel == channel).OrderBy(d => d.FunctionIndex).Select(d => d.Gain).ToArray();
        }

        public T Get<T>(int addr) where T : DataType
        {
            return Data[addr].OfType<T>().First();
        }

        /// <summary>
        /// The first control of type T inside the panel.
        /// </summary>
        public T Find<T>() where T : Control
        {
            // Searches depth first: each control comes before its own children, then its later
            // siblings.
            return FindAll<T>(Panel).First();
        }

        public static IEnumerable<T> FindAll<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T)
                    yield return (T)c;
                foreach (T t in FindAll<T>(c))
                    yield return t;
            }
        }

        /// <summary>
        /// Selects the device list rows of the given devices, as a user does.
        /// </summary>
        public void Select(params int[] addrs)
        {
            DataGridView grid = Find<FocusLineDeviceList.DeviceListGrid>();
            // Clearing first means that addresses not listed end up unselected. With no addresses,
            // every row is deselected.
            grid.ClearSelection();
            foreach (DataGridViewRow row in grid.Rows)
                row.Selected = addrs.Contains(((FocusBaseData)row.Cells[0].Value).GetDeviceAddr());
        }

        /// <summary>
        /// Clicks the device list row of this device through the grid's own mouse handling.
        /// </summary>
        public void Click(int addr)
        {
            DataGridView grid = Find<FocusLineDeviceList.DeviceListGrid>();
            DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().Single(r => ((FocusBaseData)r.Cells[0].Value).GetDeviceAddr() == addr);
            Rectangle cell = grid.GetCellDisplayRectangle(0, row.Index, false);
            // The press lands in the middle of cell 0. Both handlers are protected, so they are
            // invoked by reflection with the same event arguments.
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, cell.X + cell.Width / 2, cell.Y + cell.Height / 2, 0);
            Call(grid, "OnMouseDown", e);
            Call(grid, "OnMouseUp", e);
        }

        public DataGridView ListenerLineGrid()
        {
            // This grid is recognised only by its three columns and the "Listener line" header on
            // column 1.
            return FindAll<DataGridView>(Panel).First(g => g.Columns.Count == 3 && g.Columns[1].HeaderText == "Listener line");
        }

        /// <summary>
        /// The value cell of the parameter grid row with this name.
        /// </summary>
        internal FocusLineParameterValueCell Cell(string name)
        {
            // Cell 0 holds the row's name and cell 1 the value cell. First throws if no row has
            // this name.
            return (FocusLineParameterValueCell)Find<FocusLineParametersGrid>().Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == name).Cells[1];
        }

        public static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            // The method is looked up by the runtime types of the arguments, so no argument may be
            // null. An argument whose type differs from the declared parameter may fail to match.
            return owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(owner, args);
        }

        /// <summary>
        /// Points drawn in the given colour, when the control paints itself.
        /// </summary>
        public static List<Point> Pixels(Control control, Color color)
        {
            List<Point> points = new List<Point>();
            using (Bitmap bitmap = new Bitmap(control.Width, control.Height))
            {
                // DrawToBitmap runs the control's painting, which is why tests call Pixels only to
                // force layout.
                control.DrawToBitmap(bitmap, new Rectangle(0, 0, control.Width, control.Height));
                for (int x = 0; x < bitmap.Width; x++)
                    for (int y = 0; y < bitmap.Height; y++)
                        if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb())
                            points.Add(new Point(x, y));
            }
            return points;
        }

        public void Dispose()
        {
            Form.Dispose();
        }
    }
}
