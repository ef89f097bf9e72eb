/*
 * A virtual focus device built from combined array speakers. It holds their SystemDelay and
 * DynamicGain objects keyed 1..n and a default parameter list for channel 1. Delay and gain
 * results written through SetFocusDelay and SetFocusGainLine go straight into those objects. It
 * always reports itself as online and virtual, under the address chosen by its creator.
 */
using System;
using System.Collections.Generic;
using Calderix.Communication.Types;
using Calderix.Focus.Calculation;
using Calderix.Focus.Line;

namespace Calderix.Focus
{
    class FocusSubArray : FocusBaseData
    {
        /// <summary>
        /// FocusLinePanel.CreateSubArray adds this offset to the first speaker's Id to form the
        /// address.
        /// </summary>
        public const int SUBARRAY_ID_OFFSET = 2000;
        private Dictionary<int, SystemDelay> delays;
        private Dictionary<int, DynamicGain> gains;
        private double distance;
        private int deviceAddr;        
        private SubArrayParameters subArrayParameters;

        public FocusSubArray(Dictionary<int, SystemDelay> delays, Dictionary<int, DynamicGain> gains, float distance, int deviceAddr, bool tryRestoreSubarrayData)
        {
            this.delays = delays;
            this.gains = gains;
            this.distance = distance;
            this.deviceAddr = deviceAddr;                        
            parameters = new List<LineFocusParameters>();
            // The line data is sized from the speaker count and the spacing between speakers.
            lineDataSet = new LineDataSet(delays.Count, distance);

            // Defaults for channel 1; numeric function ids are kept as they stand.
            parameters.Add(new LineFocusParameters(deviceAddr, 1, LineFocusFunctions.CalculatedDimensionsX, 0.1, 0));
            parameters.Add(new LineFocusParameters(deviceAddr, 1, LineFocusFunctions.CalculatedDimensionsY, 2, 0));
            parameters.Add(new LineFocusParameters(deviceAddr, 1, LineFocusFunctions.CalculatedPreAngle, 0, 0));
            parameters.Add(new LineFocusParameters(deviceAddr, 1, 4, 0, 1));
            parameters.Add(new LineFocusParameters(deviceAddr, 1, 5, 3, 0, 0));
            parameters.Add(new LineFocusParameters(deviceAddr, 1, 7, 0, 0));
            parameters.Add(new LineFocusParameters(deviceAddr, 1, 8, 50, 1));
            parameters.Add(new LineFocusParameters(deviceAddr, 1, 9, 0, 0));

            // SubArrayParameters receives the list while it holds only the eight defaults; the
            // simulation-frequency entry is appended afterwards.
            if (tryRestoreSubarrayData)
            {
                subArrayParameters = new SubArrayParameters(delays, gains, parameters, distance);
            }

            parameters.Add(new LineFocusParameters(deviceAddr, 1, LineFocusFunctions.CalculatedSimulationFrequency, lineDataSet.DefaultSimFreq, 0));
        }        

        public override bool IsOnline()
        {
            return true;
        }

        public override bool IsVirtual()
        {
            return true;
        }

        public override string GetDeviceName()
        {
            return "SubArray";
        }

        public override string GetFocusType()
        {
            return "SubArray";
        }

        public override int GetDeviceAddr()
        {
            return deviceAddr;
        }

        public override int GetBaseDeviceAddr()
        {
            return deviceAddr;
        }

        /// <summary>
        /// Matches against the DeviceAddr of every stored delay. There is no early exit, so the
        /// whole set is always scanned.
        /// </summary>
        public override bool ContainsCombinedSpeaker(int deviceAddr)
        {
            bool contains = false;
            foreach(SystemDelay delay in delays.Values)
            {
                if(delay.DeviceAddr == deviceAddr)
                {
                    contains = true;
                }
            }

            return contains;
        }

        /// <summary>
        /// Only channel 1 is handled. focusIndex must be one of the keys 1..n, or the dictionary
        /// throws KeyNotFoundException. The value is scaled by 1000, e.g. 0.0025 is stored as 2.5.
        /// </summary>
        public override void SetFocusDelay(int focusChannel, int focusIndex, double delay)
        {                                    
                if (focusChannel == 1)
                {
                    delays[focusIndex].SetStackDelay(delay * 1000);
                }            
            
            // no output here.
        }

        /// <summary>
        /// The gain is stored unscaled, and only for channel 1.
        /// </summary>
        public override void SetFocusGainLine(int focusChannel, int focusIndex, double gain)
        {
            if (focusChannel == 1)
            {
                gains[focusIndex].SetStackGain(gain);
            }

            // no output here.            
        }

        /// <summary>
        /// Produces text such as "SubArray 2012, 4 speakers, distance: 0.35m (center to center)".
        /// </summary>
        public override string ToString()
        {
            return string.Format("SubArray {0}, {1} speakers, distance: {2:0.00}m (center to center)", GetDeviceAddr(), delays.Count, distance);
        }
    }
}
