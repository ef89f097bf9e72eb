using System;
using System.Collections.Generic;
using Calderix.Communication;
using Calderix.Communication.Types;
using Calderix.Focus.Line;

namespace Calderix.Focus
{
    /// <summary>
    /// Wraps one line-array cabinet and routes the per-speaker gain, delay and high-pass results of
    /// a recalculation into the device's own data types.
    /// </summary>
    class FocusDevice : FocusBaseData
    {

        private ComDeviceStatus status;

        // the Gain of the fln device
        private Dictionary<int, Dictionary<int, FocusGainLine>> focusGainLine;
        /// <summary>
        /// Keyed by focus channel, then by the speaker's function index, the same way as
        /// focusGainLine.
        /// </summary>
        private Dictionary<int, Dictionary<int, FocusDelay>> focusDelay;
        /// <summary>
        /// Keyed by focus channel 1 or 2. It stays empty on models without a high-pass, and the
        /// getters read that as no high-pass.
        /// </summary>
        private Dictionary<int, Xover> focusHighPass;

        private bool stacked;
        private StackMate stackMate;

        /// <summary>
        /// Throws when the gain lines or delays on either channel do not match the model's speaker count, or
        /// when only one of the two high-pass entries is present.
        /// </summary>
        public FocusDevice(ComDeviceStatus status, List<DataType> focusData, LineDataSet lineDataSet)
        {
            this.status = status;
            this.lineDataSet = lineDataSet;

            this.parameters = new List<LineFocusParameters>();
            this.auxData = new List<DataType>();

            focusGainLine = new Dictionary<int, Dictionary<int, FocusGainLine>>();
            focusDelay = new Dictionary<int, Dictionary<int, FocusDelay>>();
            focusHighPass = new Dictionary<int, Xover>();

            // Both channel maps must exist before the loop, because entries are stored directly
            // under data.Channel. A channel other than 1 or 2 throws KeyNotFoundException.
            focusGainLine.Add(1, new Dictionary<int, FocusGainLine>());
            focusGainLine.Add(2, new Dictionary<int, FocusGainLine>());
            focusDelay.Add(1, new Dictionary<int, FocusDelay>());
            focusDelay.Add(2, new Dictionary<int, FocusDelay>());

            foreach (DataType data in focusData)
            {
                // Add LineFocus parameters needed for the Dialog
                if (data is LineFocusParameters)
                {
                    // add to array
                    this.parameters.Add((LineFocusParameters)data);
                }

                // add GainLine Parameter
                if (data is FocusGainLine)
                {
                    // Add throws on a duplicate function index within one channel.
                    focusGainLine[data.Channel].Add(data.FunctionIndex, (FocusGainLine)data);
                }

                // add Delay Parameter
                if (data is FocusDelay)
                {
                    focusDelay[data.Channel].Add(data.FunctionIndex, (FocusDelay)data);
                }

                // add Highpass(Xover) Parameter
                if (data is Xover)
                {
                    // The high-pass channel comes from the DSP address: LSB 3 fills channel 1 and
                    // LSB 4 fills channel 2. Any other Xover entry is ignored.
                    if (data.DspAddrLsb == 3)
                        focusHighPass.Add(1, (Xover)data);

                    if (data.DspAddrLsb == 4)
                        focusHighPass.Add(2, (Xover)data);
                }
                // add Aux Data PositionSensor/CardioidSwitch
                if (data is PositionSensor || data is CardioidSwitch)
                {
                    this.auxData.Add(data);
                }

                // add Stackmate array for devices
                if (data is StackMate)
                {
                    // Only the last StackMate in the list is kept.
                    this.stackMate = (StackMate)data;
                }
            }

            // add Dummy Paramters for simulation frequency
            this.parameters.Add(new LineFocusParameters(status.DeviceAddr, 1, LineFocusFunctions.CalculatedSimulationFrequency, lineDataSet.DefaultSimFreq, 0));

            // Some tests
            if (lineDataSet.SpeakerCount != focusGainLine[1].Count)
                throw new Exception("Wrong focusGainLine count");

            if (lineDataSet.SpeakerCount != focusGainLine[2].Count)
                throw new Exception("Wrong focusGainLine count");

            if (lineDataSet.SpeakerCount != focusDelay[1].Count)
                throw new Exception("Wrong focusDelay count");

            if (lineDataSet.SpeakerCount != focusDelay[2].Count)
                throw new Exception("Wrong focusDelay count");

            // Zero entries means the model has no high-pass. A single entry is rejected because
            // the getters index both channels once any entry exists.
            if (focusHighPass.Count != 2 && focusHighPass.Count != 0)
                throw new Exception("Wrong focusXover count");

            // Register to emulation data change event to refresh the display
            status.DataTypeEmulation.NewData += new EventHandler(DataTypeEmulation_NewData);
        }

        // Refresh the display when the emulation data changes
        void DataTypeEmulation_NewData(object sender, EventArgs e)
        {
            emitStatusChanged();
        }

        // called during the recalculation process. Every value is passed to its dataType
        public override void SetFocusGainLine(int focusChannel, int focusIndex, double gain)
        {
            // Channel and index must already exist; an unknown key throws instead of adding an
            // entry.
            focusGainLine[focusChannel][focusIndex].Gain = gain;
        }
    
        // called during the recalculation process. Every value is passed to its dataType
        public override void SetFocusDelay(int focusChannel, int focusIndex, double delay)
        {
            focusDelay[focusChannel][focusIndex].Delay = delay;
        }

        // called during the recalculation process. Every value is passed to its dataType
        public override void SetFocusHighPass(int focusChannel, int frequency, bool on)
        {
            // Ignored on models without a high-pass.
            if (focusHighPass.ContainsKey(focusChannel))
            {
                focusHighPass[focusChannel].Frequency = frequency;
                focusHighPass[focusChannel].On = on;
            }
        }

        // called during the recalculation process. Every value is passed to its dataType
        public override int GetFocusHighPass(int focusChannel)
        {
            // if there is no highpass return the lowest frequency
            if (focusHighPass.Count == 0)
                return 1;

            // return 1 (not zero) if the highpass is off
            if (focusHighPass[focusChannel].On)
                return focusHighPass[focusChannel].Frequency;

            // Returns 1 rather than 0 while the filter is off, because the base class notes that
            // zero shows an error on the DSP.
            return 1;
        }

        // called during the copy process of two stacked line devices
        // this value is also needed when the highpass is off
        public int GetFocusHighpassFrequencyForCopy(int focusChannel)
        {
            if (focusHighPass.Count == 0)
                return 1;

            // Unlike GetFocusHighPass, this returns the stored frequency even while the filter is
            // off, so a stack copies the setting unchanged.
            return focusHighPass[focusChannel].Frequency;
        }

        // called during the copy process of two stacked line devices
        public bool GetFocusHighpassOnForCopy(int focusChannel)
        {
            if (focusHighPass.Count == 0)
                return false;

            return focusHighPass[focusChannel].On;
        }

        public override bool IsOnline()
        {
            return this.status.Online;
        }

        public override bool IsStacked()
        {
            return this.stacked;
        }

        /// <summary>
        /// lower and upper are the neighbouring device addresses, and 0 means there is no neighbour
        /// on that side.
        /// </summary>
        public void SetStacked(int lower, int upper)
        {
            this.stacked = true;

            if (stackMate != null)
                stackMate.SetStackMates(lower, upper);
        }

        /// <summary>
        /// Clears both neighbours to 0 and requests a recalculation, so the device is computed as a
        /// single cabinet again.
        /// </summary>
        public void SetUnStacked(bool sendToDsp)
        {
            this.stacked = false;

            if (stackMate != null)
                stackMate.SetStackMates(0, 0);

            // recalulate after stacking
            this.EmitCalculationRequest(sendToDsp);
        }

        public override string GetFocusType()
        {
            return this.status.DeviceName;
        }

        public override string GetDeviceName()
        {
            return this.status.DeviceAlias;
        }

        public override int GetDeviceAddr()
        {
            return this.status.DeviceAddr;
        }

        public override int GetDeviceClass()
        {
            return this.status.DeviceClass;
        }

        public override string ToString()
        {
            return String.Format("ID {0} - {1}", this.GetDeviceAddr(), this.GetDeviceName());
        }
    }
}
