using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Calderix.Communication;
using Calderix.Communication.Types;
using Calderix.Focus;

namespace Example
{
    /// <summary>
    /// A short host for FocusLinePanel: a window with the panel, three devices and one listener
    /// line. Start with --devmode to read the models from the application-data folder.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The model shipped in src/Resources (fln0100.xml): a line array of 8 speakers.
        /// </summary>
        public const int ModelClass = 0x0100;
        public const int SpeakerCount = 8;

        [STAThread]
        public static void Main(string[] args)
        {
            Form form = new Form();
            form.Text = "Focus line example";
            form.Size = new Size(1200, 800);

            FocusLinePanel panel = new FocusLinePanel(form, Array.IndexOf(args, "--devmode") >= 0);

            string[] aliases = { "Left", "Centre", "Right" };
            for (int addr = 1; addr <= 3; addr++)
            {
                List<DataType> dataTypes;
                ComDeviceStatus status = CreateDevice(addr, aliases[addr - 1], addr != 3, out dataTypes);
                panel.AddDevice(status, dataTypes);
            }

            panel.AddListenerLine(true, "Audience", 2, 1.2f, 40, 3);

            Application.Run(form);
        }

        /// <summary>
        /// Builds a device of the shipped model as a host hands it in: its status and its data
        /// types, with a parameter for every row of the parameter grid but the simulation
        /// frequency, which FocusDevice adds itself.
        /// </summary>
        public static ComDeviceStatus CreateDevice(int addr, string alias, bool online, out List<DataType> dataTypes)
        {
            dataTypes = new List<DataType>
            {
                // channel, function index, valid flags, value, flags
                new LineFocusParameters(addr, 1, 1, 0, 0, 0),      // x position
                new LineFocusParameters(addr, 1, 2, 0, 2, 0),      // z position
                new LineFocusParameters(addr, 1, 10, 0, 0, 0),     // pre-angle
                new LineFocusParameters(addr, 1, 3, 0x04, 0, 0),   // function flags: upside down
                new PositionSensor(addr, 0),
                new CardioidSwitch(addr),
                new StackMate(addr),
                new Xover(addr, 1, 3),
                new Xover(addr, 2, 4),
            };

            for (int channel = 1; channel <= 2; channel++)
            {
                dataTypes.Add(new LineFocusParameters(addr, channel, 4, channel == 2 ? 1 : 0, 0, 0)); // scan, split beam
                dataTypes.Add(new LineFocusParameters(addr, channel, 5, 0x03, 0, 0));   // steer, bow curve, window
                dataTypes.Add(new LineFocusParameters(addr, channel, 6, 0x01, 80, 0));  // array curve, high-pass
                dataTypes.Add(new LineFocusParameters(addr, channel, 7, 0, 0, 0));      // gain
                dataTypes.Add(new LineFocusParameters(addr, channel, 8, 0, 50, 0));     // centre
                dataTypes.Add(new LineFocusParameters(addr, channel, 9, 0, 0, 0));      // centre dot

                for (int speaker = 1; speaker <= SpeakerCount; speaker++)
                {
                    dataTypes.Add(new FocusGainLine(addr, channel, speaker));
                    dataTypes.Add(new FocusDelay(addr, channel, speaker));
                }
            }

            return new ComDeviceStatus(addr, ModelClass, "Line 8", alias, online);
        }
    }
}
