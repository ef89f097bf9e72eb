/*
 * Each test builds its own Host around one device, changes a beam parameter either by typing into
 * a parameter-grid cell and committing it or by setting the parameter directly, and then checks
 * the per-speaker delays and gains and the high-pass filters that the calculation writes back. The
 * using block disposes the Host once the checks end, whether or not they pass.
 */
using System;
using System.Linq;
using Calderix.Communication.Types;
using Calderix.Focus.ParametersControl;
using Xunit;

namespace Calderix.Focus.Tests
{
    public class BeamTests
    {
        private const double Spacing = 0.105;

        /// <summary>
        /// Checks that every neighbouring pair of delays differs by the same step, to 9 decimal
        /// places; an array with fewer than two entries passes without a check.
        /// </summary>
        private static void AssertSteps(double step, double[] delays)
        {
            for (int i = 1; i < delays.Length; i++)
                Assert.Equal(step, delays[i] - delays[i - 1], 9);
        }

        [Fact]
        public void ValueTypedInTheGridIsCalculatedAndWrittenToTheDevice()
        {
            using (Host host = new Host(1))
            {
                host.Select(1);
                FocusLineParameterValueCell scan = host.Cell("Scan angle [°]");
                scan.Value = "10";
                // The typed text has no effect until CommitEdit; only after it does function 4 of
                // channel 1 hold 10.
                scan.CommitEdit();

                Assert.Equal(10, host.Param(1, 1, 4).Value);
                double[] delays = host.Delays(1, 1);
                // Worked step: sin 10° is about 0.17365, so 0.105 × 0.17365 / 340 is about 5.36e-5
                // per speaker.
                AssertSteps(Spacing * Math.Sin(10 * Math.PI / 180) / 340, delays);
                // The first speaker keeps the 0.00001 base delay; the other speakers add one step
                // each above it.
                Assert.Equal(0.00001, delays[0], 9);

                host.Cell("Window").Value = "1";
                host.Cell("Window").CommitEdit();
                double[] gains = host.Gains(1, 1);
                // With the window on, all eight gains drop below 0 and fall off symmetrically from
                // the middle towards both ends.
                Assert.All(gains, g => Assert.True(g < 0));
                Assert.True(gains[0] < gains[3]);
                Assert.Equal(gains[0], gains[7], 9);

                host.Cell("Array curve [%]").Value = "120,4";
                host.Cell("Array curve [%]").CommitEdit();
                host.Cell("High-pass").Value = "1";
                host.Cell("High-pass").CommitEdit();
                // The channel 1 high-pass is the Xover whose DSP address LSB is 3, and it takes
                // 120 from the typed array-curve value.
                Xover highPass = host.Data[1].OfType<Xover>().First(x => x.DspAddrLsb == 3);
                Assert.Equal(120, highPass.Frequency);
                Assert.True(highPass.On);
            }
        }

        [Fact]
        public void SplitBeamDrivesChannelTwoAndMutesItWhenOff()
        {
            using (Host host = new Host(1))
            {
                // The high-pass flag on channel 2's function 6 is set first, so that switching on
                // the split beam also turns on the second high-pass.
                host.Param(1, 2, 6).Flags = 1;
                host.Param(1, 2, 4).Flags = 1;   // split beam on
                host.Param(1, 2, 4).Value = 20;

                AssertSteps(Spacing * Math.Sin(20 * Math.PI / 180) / 340, host.Delays(1, 2));
                // While the split beam is on, both channels carry -3 on every speaker.
                Assert.All(host.Gains(1, 1), g => Assert.Equal(-3, g, 9));
                Assert.All(host.Gains(1, 2), g => Assert.Equal(-3, g, 9));
                Xover highPass2 = host.Data[1].OfType<Xover>().First(x => x.DspAddrLsb == 4);
                Assert.True(highPass2.On);
                Assert.Equal(80, highPass2.Frequency);

                host.Param(1, 2, 4).Flags = 0;

                // With the split beam off, channel 2 is muted at -140 and channel 1 returns to 0.
                Assert.All(host.Gains(1, 2), g => Assert.Equal(-140, g));
                Assert.All(host.Gains(1, 1), g => Assert.Equal(0, g, 9));
            }
        }

        [Fact]
        public void SteerBendsOnlyWithBowCurveAndCentreDotShiftsEveryDelay()
        {
            using (Host host = new Host(1))
            {
                host.Param(1, 1, 5).Value = 30;
                // Steering without the bow-curve flag leaves every delay at the 0.00001 base.
                Assert.All(host.Delays(1, 1), d => Assert.Equal(0.00001, d, 9));

                host.Param(1, 1, 5).Flags = 1;
                double[] bent = host.Delays(1, 1);
                Assert.Equal(bent[0], bent[7], 9);
                Assert.True(bent[3] < bent[0]);

                // The centre-dot value is in ms, so 2 adds 0.002 s to each bent delay.
                host.Param(1, 1, 9).Value = 2;   // ms
                double[] shifted = host.Delays(1, 1);
                for (int i = 0; i < 8; i++)
                    Assert.Equal(bent[i] + 0.002, shifted[i], 9);
            }
        }

        [Fact]
        public void ReadBackValuesAreCalculatedButNotSent()
        {
            using (Host host = new Host(1))
            {
                LineFocusParameters scan = host.Param(1, 1, 4);
                LineFocusParameters read = new LineFocusParameters(scan);
                read.Value = 10;
                scan.Load(read, DataTypeNewDataEventTrigger.DspValueReadback);
                // A load marked DspValueReadback leaves the delays at their initial 0, so nothing
                // is written; the same load marked Changed then gives unequal delays.
                Assert.All(host.Delays(1, 1), d => Assert.Equal(0, d));

                scan.Load(read, DataTypeNewDataEventTrigger.Changed);
                Assert.NotEqual(host.Delays(1, 1)[0], host.Delays(1, 1)[7]);
            }
        }
    }
}
