// Stand-in for the maker's data types (Calderix.Communication.Types) and for the DSP devices
// behind them: each data type holds the value the device stores, marks a write as Changed and
// raises NewData. A readback request is answered at once with the stored value, as a device read
// would. Only the members the focus library calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Calderix.Communication.Types
{
    public enum DataTypeNewDataEventTrigger
    {
        Changed,
        DspValueReadback,
        Calculation,
        Calculated,
        ReadComplete
    }

    public class DataTypeNewDataEventArgs : EventArgs
    {
        public DataTypeNewDataEventArgs(DataTypeNewDataEventTrigger trigger)
        {
            Trigger = trigger;
        }

        public DataTypeNewDataEventTrigger Trigger { get; }
    }

    /// <summary>
    /// One value of a device's DSP, addressed by channel and function index; the DSP address is
    /// the channel (MSB) and the function index (LSB).
    /// </summary>
    public class DataType
    {
        private bool readback;

        public DataType(int deviceAddr, int channel, int functionIndex)
        {
            DeviceAddr = deviceAddr;
            Channel = channel;
            FunctionIndex = functionIndex;
            DspAddrMsb = channel;
            DspAddrLsb = functionIndex;
        }

        public event EventHandler NewData;

        public int DeviceAddr { get; }
        public int Channel { get; }
        public int FunctionIndex { get; }
        public int DspAddrMsb { get; }
        public int DspAddrLsb { get; }
        public bool Changed { get; set; }

        /// <summary>
        /// Setting it asks the device for its value; the stand-in device answers at once with the
        /// stored value (NewData with DspValueReadback) and clears the request.
        /// </summary>
        public bool Readback
        {
            get { return readback; }
            set
            {
                readback = value;
                if (readback)
                {
                    readback = false;
                    EmitNewData(DataTypeNewDataEventTrigger.DspValueReadback);
                }
            }
        }

        public void EmitNewData(DataTypeNewDataEventTrigger trigger)
        {
            NewData?.Invoke(this, new DataTypeNewDataEventArgs(trigger));
        }

        protected void write()
        {
            Changed = true;
            EmitNewData(DataTypeNewDataEventTrigger.Changed);
        }

        /// <summary>
        /// Delivers the stored values of the given data types as a device read does: each one is
        /// read back, then each reports ReadComplete.
        /// </summary>
        public static void Read(IEnumerable<DataType> dataTypes)
        {
            foreach (DataType dataType in dataTypes)
                dataType.Readback = true;

            foreach (DataType dataType in dataTypes)
                dataType.EmitNewData(DataTypeNewDataEventTrigger.ReadComplete);
        }
    }

    /// <summary>
    /// A beam parameter: a value and flag bits. ValidFlags are the flag bits the parameter offers.
    /// </summary>
    public class LineFocusParameters : DataType
    {
        private double value;
        private int flags;

        public LineFocusParameters(LineFocusParameters other)
            : this(other.DeviceAddr, other.Channel, other.FunctionIndex, other.ValidFlags, other.Value, other.Flags)
        {
        }

        public LineFocusParameters(int deviceAddr, int channel, int functionIndex, double value, int flags)
            : this(deviceAddr, channel, functionIndex, 0, value, flags)
        {
        }

        public LineFocusParameters(int deviceAddr, int channel, int functionIndex, int validFlags, double value, int flags)
            : base(deviceAddr, channel, functionIndex)
        {
            ValidFlags = validFlags;
            this.value = value;
            this.flags = flags;

            // The drag range of the parameter, from the ranges the beam calculation works in.
            switch (functionIndex)
            {
                case 4: MinValue = -40; MaxValue = 40; break;     // scan angle
                case 5: MinValue = -90; MaxValue = 90; break;     // steer angle
                case 7: MinValue = -90; MaxValue = 0; break;      // gain
                case 9: MinValue = 0; MaxValue = 90; break;       // centre dot
                default: MinValue = 0; MaxValue = 100; break;
            }
        }

        public int ValidFlags { get; }
        public double MinValue { get; }
        public double MaxValue { get; }

        public double Value
        {
            get { return value; }
            set { this.value = value; write(); }
        }

        public int Flags
        {
            get { return flags; }
            set { flags = value; write(); }
        }

        public void Load(LineFocusParameters other, DataTypeNewDataEventTrigger trigger)
        {
            value = other.Value;
            flags = other.Flags;
            EmitNewData(trigger);
        }

        public bool SameFunction(LineFocusParameters other)
        {
            return Channel == other.Channel && FunctionIndex == other.FunctionIndex;
        }

        public bool SameDspAddrFunction(LineFocusParameters other)
        {
            return DspAddrMsb == other.DspAddrMsb && DspAddrLsb == other.DspAddrLsb && SameFunction(other);
        }

        public override string ToString()
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Gain of one speaker of a beam channel in dB.
    /// </summary>
    public class FocusGainLine : DataType
    {
        private double gain;

        public FocusGainLine(int deviceAddr, int channel, int speaker) : base(deviceAddr, channel, speaker)
        {
        }

        public double Gain
        {
            get { return gain; }
            set { gain = value; write(); }
        }
    }

    /// <summary>
    /// Delay of one speaker of a beam channel in seconds.
    /// </summary>
    public class FocusDelay : DataType
    {
        private double delay;

        public FocusDelay(int deviceAddr, int channel, int speaker) : base(deviceAddr, channel, speaker)
        {
        }

        public double Delay
        {
            get { return delay; }
            set { delay = value; write(); }
        }
    }

    /// <summary>
    /// A high-pass filter; the focus library tells the channel by the DSP address LSB (3 or 4).
    /// </summary>
    public class Xover : DataType
    {
        private int frequency;
        private bool on;

        public Xover(int deviceAddr, int channel, int functionIndex) : base(deviceAddr, channel, functionIndex)
        {
        }

        public int Frequency
        {
            get { return frequency; }
            set { frequency = value; write(); }
        }

        public bool On
        {
            get { return on; }
            set { on = value; write(); }
        }
    }

    /// <summary>
    /// The cabinet's tilt sensor; READ in the parameter grid reads it back.
    /// </summary>
    public class PositionSensor : DataType
    {
        public PositionSensor(int deviceAddr, double angle) : base(deviceAddr, 0, 0)
        {
            Angle = angle;
        }

        public double Angle { get; }

        public override string ToString()
        {
            return Angle.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }

    public class CardioidSwitch : DataType
    {
        private bool on;

        public CardioidSwitch(int deviceAddr) : base(deviceAddr, 0, 0)
        {
        }

        public bool On
        {
            get { return on; }
            set { on = value; write(); }
        }
    }

    /// <summary>
    /// The addresses of the devices below and above this one in a stack; 0 is none.
    /// </summary>
    public class StackMate : DataType
    {
        public StackMate(int deviceAddr) : base(deviceAddr, 0, 0)
        {
        }

        public int Lower { get; private set; }
        public int Upper { get; private set; }

        public void SetStackMates(int lower, int upper)
        {
            Lower = lower;
            Upper = upper;
            write();
        }
    }

    /// <summary>
    /// The delay of an array speaker in ms; a sub-array sets its share with SetStackDelay.
    /// </summary>
    public class SystemDelay : DataType
    {
        public SystemDelay(int deviceAddr) : base(deviceAddr, 0, 0)
        {
        }

        public double Delay { get; private set; }

        public void SetStackDelay(double delay)
        {
            Delay = delay;
            write();
        }
    }

    /// <summary>
    /// The gain of an array speaker in dB; a sub-array sets its share with SetStackGain.
    /// </summary>
    public class DynamicGain : DataType
    {
        public DynamicGain(int deviceAddr) : base(deviceAddr, 0, 0)
        {
        }

        public double Gain { get; private set; }

        public void SetStackGain(double gain)
        {
            Gain = gain;
            write();
        }
    }
}
