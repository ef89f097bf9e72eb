/*
 * Joins an ordered list of FocusDevices into one stacked array that the dialog and recalculation
 * treat as a single device. The constructor links each device to its neighbours, merges their
 * LineDataSets and parameter lists, and loads the first device's settings into every matching
 * parameter and high-pass. It also gathers the aux data. Afterwards the per-speaker setters map a
 * stack-wide speaker index back to the device that owns it. Delete unstacks every device, and each
 * one then requests its own recalculation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Calderix.Communication.Types;
using Calderix.Focus.Line;

namespace Calderix.Focus
{
    class FocusDeviceStack : FocusBaseData
    {
        /// <summary>
        /// Order matters: index 0 is the base device whose name, type, address and settings the
        /// stack uses.
        /// </summary>
        private List<FocusDevice> stackedDevices = new List<FocusDevice>();

        public FocusDeviceStack(List<FocusDevice> stackedDevices)
        {
            // The list must not be empty; the merged LineDataSet and many members index element 0
            // and would throw.
            this.stackedDevices = stackedDevices;
            this.parameters = new List<LineFocusParameters>();

            List<LineDataSet> lineDataStack = new List<LineDataSet>();
            int lowerStackMate = 0;
            int upperStackMate = 0;
            
            // combine all devices and activate stack mode

            for(int i=0; i<stackedDevices.Count; i++)
            {
                FocusDevice device = stackedDevices[i];
                // For devices with addresses 5, 6, 7 the pairs passed are (0,6), (5,7), (6,0); 0
                // means no neighbour on that side.
                if (i + 1 < stackedDevices.Count)
                    upperStackMate = stackedDevices[i + 1].GetDeviceAddr();
                else
                    upperStackMate = 0;

                device.SetStacked(lowerStackMate, upperStackMate);

                lineDataStack.Add(device.LineDataSet);
                // Adds the devices' own parameter objects, not copies, so changes made through the
                // stack reach each device.
                this.parameters.AddRange(device.Parameters);

                lowerStackMate = device.GetDeviceAddr();
            }

            // Stack LineDataSets together
            this.lineDataSet = new LineDataSet(lineDataStack);

            // copy all parameters from first device to stack.
            // this doesn't copy some other parameters that is different (ID)
            foreach (LineFocusParameters stackData in this.parameters)
            {
                // The first device's own entries are in the stack list too; they match themselves
                // and just reload their values.
                foreach (LineFocusParameters deviceData in stackedDevices[0].Parameters)
                {
                    if (stackData.SameDspAddrFunction(deviceData))
                    {
                        stackData.Load(deviceData, DataTypeNewDataEventTrigger.Calculated);
                        stackData.Changed = true;
                    }
                }
            }

            // copy GainLines that are handled directly by the focusdevice
            foreach (FocusDevice device in stackedDevices)
            {
                // The ForCopy getters return the frequency even when the high-pass is off, where
                // GetFocusHighPass would give 1. Devices without high-pass entries ignore the
                // call.
                device.SetFocusHighPass(1, stackedDevices[0].GetFocusHighpassFrequencyForCopy(1), stackedDevices[0].GetFocusHighpassOnForCopy(1));
                device.SetFocusHighPass(2, stackedDevices[0].GetFocusHighpassFrequencyForCopy(2), stackedDevices[0].GetFocusHighpassOnForCopy(2));
            }

            // clone position sensor and cardioid switch from all devices
            if (stackedDevices[0].AuxData != null)
            {
                this.auxData = new List<DataType>();

                // The position sensor comes only from the first device, but cardioid switches come
                // from every device, so the dialog shows one sensor and one switch per device.
                foreach (DataType dat in stackedDevices[0].AuxData)
                    if (dat is PositionSensor)
                        this.auxData.Add(dat);

                foreach (FocusDevice device in stackedDevices)
                    foreach (DataType dat in device.AuxData)
                        if (dat is CardioidSwitch)
                            this.auxData.Add(dat);
            }


            // The new calculation must done with the stacking speaker count and height
            // The devices' own Simulation Frequency entries stay in the list, loaded with the first
            // device's value above, so an export of the base device keeps one; the stack adds its own
            double minFreq = this.lineDataSet.DefaultSimFreq;
            // If several entries match, the last one wins; with none, the merged set's default
            // simulation frequency is used.
            foreach (LineFocusParameters dat in stackedDevices[0].Parameters)
                if (dat.DspAddrLsb == 11)
                    minFreq = dat.Value;

            // add a new pseudo sim freq parameter 
            this.parameters.Add(new LineFocusParameters(this.GetDeviceAddr(), 1, LineFocusFunctions.CalculatedSimulationFrequency, minFreq, 0));
        }


        // break the array apart
        public override void Delete(bool sendToDsp)
        {
            // Each SetUnStacked clears that device's stack mates and emits its own calculation
            // request, so N devices give N requests.
            foreach (FocusDevice device in this.stackedDevices)
                device.SetUnStacked(sendToDsp);
        }

        public override bool IsOnline()
        {
            // True only when every stacked device is online.
            bool online = true;
            foreach (FocusDevice device in this.stackedDevices)
                if (!device.IsOnline())
                    online = false;

            return online;
        }

        public override string GetFocusType()
        {
            // e.g. three devices give "3x " followed by the first device's type.
            return String.Format("{0}x {1}", stackedDevices.Count, this.stackedDevices[0].GetFocusType());
        }
                
        public override string GetDeviceName()
        {
            return this.stackedDevices[0].GetDeviceName();
        }

        public override int GetDeviceAddr()
        {
            // Base address 5 gives 1005; FocusDeviceData subtracts 1000 from such ids to keep only
            // the base device's parameters.
            return this.stackedDevices[0].GetDeviceAddr() + 1000;
        }

        public override int GetBaseDeviceAddr()
        {
            return this.stackedDevices[0].GetDeviceAddr();
        }

        public override bool ContainsCombinedSpeaker(int deviceAddr)
        {
            bool found = false;

            foreach (FocusDevice device in this.stackedDevices)
                if (device.GetDeviceAddr() == deviceAddr)
                    found = true;

            return found;
        }

        public override void SetFocusGainLine(int focusChannel, int focusIndex, double gain)
        {
            int singleCount = this.stackedDevices[0].LineDataSet.SpeakerCount;

            // Indices are 1-based and split by the first device's speaker count. With 8 speakers
            // per device, index 11 gives device (10/8)=1 and local index (10%8)+1=3, the third
            // speaker of the second device.
            int focusDevice = (focusIndex - 1) / singleCount;
            focusIndex = ((focusIndex - 1) % singleCount) + 1;

            this.stackedDevices[focusDevice].SetFocusGainLine(focusChannel, focusIndex, gain);
        }

        public override void SetFocusDelay(int focusChannel, int focusIndex, double delay)
        {
            int singleCount = this.stackedDevices[0].LineDataSet.SpeakerCount;

            int focusDevice = (focusIndex - 1) / singleCount;
            focusIndex = ((focusIndex - 1) % singleCount) + 1;

            this.stackedDevices[focusDevice].SetFocusDelay(focusChannel, focusIndex, delay);
        }

        public override int GetFocusHighPass(int focusChannel)
        {
            // Reading the first device is enough because the constructor and SetFocusHighPass keep
            // every device's high-pass equal.
            return this.stackedDevices[0].GetFocusHighPass(focusChannel);
        }

        public override void SetFocusHighPass(int focusChannel, int frequency, bool on)
        {
            foreach (FocusDevice device in this.stackedDevices)
                device.SetFocusHighPass(focusChannel, frequency, on);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("Combined ");
            sb.Append(this.stackedDevices[0].GetFocusType());
            sb.Append(" with IDs ");

            for (int i = 0; i < this.stackedDevices.Count; i++)
            {
                sb.Append(this.stackedDevices[i].GetDeviceAddr().ToString());
                // Puts " and " before the last id and ", " between earlier ones, e.g. ids 5, 6, 7
                // give "5, 6 and 7"; a single device gets no separator.
                if (i + 2 == this.stackedDevices.Count)
                    sb.Append(" and ");
                else if (i + 2 < this.stackedDevices.Count)
                    sb.Append(", ");
            }

            return sb.ToString();
        }
    }
}
