/*
 * Tests for the panel's sub-array handling of combined array speakers. Each test builds speakers
 * with consecutive ids, asks the panel to create a sub-array, and reads the result back through
 * its device maps. The keys the tests expect are the first speaker id plus 2000 for sub-arrays and
 * plus 1000 for focus stacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Calderix.Communication.Types;
using Calderix.SpeakerArray;
using Xunit;

namespace Calderix.Focus.Tests
{
    public class SubArrayTests
    {
        /// <summary>
        /// Builds speakers with ids first to first+count-1 and upcasts them, so the list can also
        /// take plain speakers.
        /// </summary>
        private static List<CombinedSpeaker> ArraySpeakers(int first, int count)
        {
            return Enumerable.Range(first, count).Select(id => (CombinedSpeaker)new CombinedArraySpeaker(id, 1)).ToList();
        }

        /// <summary>
        /// First throws if no line-focus parameter has this function index.
        /// </summary>
        private static LineFocusParameters Param(FocusDeviceData data, int index)
        {
            return data.Parameters.OfType<LineFocusParameters>().First(p => p.FunctionIndex == index);
        }

        [Fact]
        public void SubArrayOfArraySpeakersWritesTheirStackDelaysAndGains()
        {
            using (Host host = new Host())
            {
                // Set to false so the sub-array takes only the values written below; the
                // estimation test leaves it unset and expects values derived from the speakers.
                host.Panel.TryRestoreSubarrayData = false;
                List<CombinedSpeaker> speakers = ArraySpeakers(11, 4);
                host.Panel.CreateSubArray(speakers, 0.6f);

                FocusDeviceData subArray = host.Panel.GetSubArrays()[2011];
                Assert.Equal("SubArray", subArray.DeviceType);
                Param(subArray, 4).Value = 10;
                Param(subArray, 7).Value = -6;

                double[] delays = speakers.Select(s => ((CombinedArraySpeaker)s).Delay.Delay).ToArray();
                // Each neighbour's delay must differ by 0.6·sin 10° / 340 · 1000 ≈ 0.306, set by
                // the 10 written to function 4.
                for (int i = 1; i < 4; i++)
                    Assert.Equal(0.6 * Math.Sin(10 * Math.PI / 180) / 340 * 1000, delays[i] - delays[i - 1], 6);
                Assert.All(speakers, s => Assert.Equal(-6, ((CombinedArraySpeaker)s).Gain.Gain, 9));
            }
        }

        [Fact]
        public void SubArrayOfOtherSpeakersIsRefused()
        {
            using (Host host = new Host())
            {
                List<CombinedSpeaker> speakers = ArraySpeakers(11, 2);
                // One plain speaker among array speakers makes the panel create no sub-array at
                // all.
                speakers.Add(new CombinedSpeaker(13, 1));
                host.Panel.CreateSubArray(speakers, 0.6f);

                Assert.Empty(host.Panel.GetSubArrays());
            }
        }

        [Fact]
        public void BeamOfTheSpeakersCurrentDelaysIsEstimatedBack()
        {
            using (Host host = new Host())
            {
                List<CombinedSpeaker> speakers = ArraySpeakers(21, 8);
                for (int i = 0; i < 8; i++)
                    ((CombinedArraySpeaker)speakers[i]).Delay.SetStackDelay(i * 0.6 * Math.Sin(10 * Math.PI / 180) / 340 * 1000 + 0.01);
                host.Panel.CreateSubArray(speakers, 0.6f);

                LineFocusParameters scan = Param(host.Panel.GetSubArrays()[2021], 4);
                // The estimated value may arrive later, so this polls for up to 30 seconds.
                for (int i = 0; i < 300 && scan.Value != 10; i++)
                    Thread.Sleep(100);
                Assert.Equal(10, scan.Value);
                Assert.Equal(0, Param(host.Panel.GetSubArrays()[2021], 9).Value);
            }
        }

        [Fact]
        public void ExportGivesDevicesStacksAndSubArrays()
        {
            using (Host host = new Host(1, 2))
            {
                host.Panel.TryRestoreSubarrayData = false;
                host.Panel.CreateFocusStack(new List<CombinedSpeaker> { new CombinedSpeaker(1, 1), new CombinedSpeaker(2, 1) }, CreateFocusStackTrigger.User);
                host.Panel.CreateSubArray(ArraySpeakers(11, 2), 0.6f);

                Dictionary<int, FocusDeviceData> devices = host.Panel.GetFocusDeviceList(false);
                Assert.Equal(new[] { 1001, 2011 }, devices.Keys.OrderBy(k => k));
                Assert.All(devices[1001].Parameters, p => Assert.Equal(1, p.DeviceAddr));
                // Only the list built with true includes parameters addressed to device 2.
                Assert.Contains(host.Panel.GetFocusDeviceList(true)[1001].Parameters, p => p.DeviceAddr == 2);
                Assert.Equal(new[] { 2011 }, host.Panel.GetSubArrays().Keys);
                Assert.Equal(9, host.Panel.GetSubArrays()[2011].Parameters.Count);
            }
        }
    }
}
