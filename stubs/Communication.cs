// Stand-in for the maker's communication library (Calderix.Communication): the system log and
// the status of a device on the bus. Only the members the focus library calls are here.
using System;
using Calderix.Communication.Types;

namespace Calderix.Communication
{
    /// <summary>
    /// Stand-in for the system log: every line goes to standard output.
    /// </summary>
    public class SystemLog
    {
        public static SystemLog Instance { get; } = new SystemLog();

        public void WriteLine(string line)
        {
            Console.WriteLine(line);
        }
    }

    /// <summary>
    /// Stand-in for a device's bus status. A change of Online raises DataTypeEmulation's NewData,
    /// the event the focus library repaints its device list on.
    /// </summary>
    public class ComDeviceStatus
    {
        private bool online;

        public ComDeviceStatus(int deviceAddr, int deviceClass, string deviceName, string deviceAlias, bool online)
        {
            DeviceAddr = deviceAddr;
            DeviceClass = deviceClass;
            DeviceName = deviceName;
            DeviceAlias = deviceAlias;
            this.online = online;
            DataTypeEmulation = new DataType(deviceAddr, 0, 0);
        }

        public int DeviceAddr { get; }
        public int DeviceClass { get; }
        public string DeviceName { get; }
        public string DeviceAlias { get; }
        public DataType DataTypeEmulation { get; }

        public bool Online
        {
            get { return online; }
            set
            {
                online = value;
                DataTypeEmulation.EmitNewData(DataTypeNewDataEventTrigger.Changed);
            }
        }
    }
}
