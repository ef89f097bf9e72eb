/*
 * Tests stacking devices into one array through FocusLinePanel. It checks the stacked entry that
 * replaces its members, the StackMate links written to each member, delays and window gains
 * computed across all speakers, release, row clicks after a release, restoring a stack without
 * recomputing, and raising RestoreStack from StackMate readback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Calderix.Communication.Types;
using Calderix.Focus.DeviceList;
using Calderix.SpeakerArray;
using Xunit;

namespace Calderix.Focus.Tests
{
    public class StackTests
    {
        private static List<CombinedSpeaker> Speakers(params int[] ids)
        {
            // Each address becomes a CombinedSpeaker with a second argument of 1.
            return ids.Select(id => new CombinedSpeaker(id, 1)).ToList();
        }

        private static bool RowVisible(Host host, int addr)
        {
            // Single throws unless exactly one device list row has this address, so a hidden row
            // still counts.
            return host.Find<FocusLineDeviceList.DeviceListGrid>().Rows.Cast<DataGridViewRow>().Single(r => ((FocusBaseData)r.Cells[0].Value).GetDeviceAddr() == addr).Visible;
        }

        [Fact]
        public void StackJoinsDevicesIntoOneArrayAndReleaseSplitsIt()
        {
            using (Host host = new Host(1, 2, 3))
            {
                host.Panel.CreateFocusStack(Speakers(1, 2), CreateFocusStackTrigger.User);

                // Stacking 1 and 2 must replace both with key 1001. Their rows stay in the grid
                // but are hidden, and device 3 is untouched.
                Assert.Equal(new[] { 3, 1001 }, host.Panel.GetFocusDeviceList(false).Keys.OrderBy(k => k));
                Assert.Equal("2x Line 8", host.Panel.GetFocusDeviceList(false)[1001].DeviceType);
                Assert.False(RowVisible(host, 1));
                Assert.False(RowVisible(host, 2));
                // The links are read as (Lower, Upper): device 1 must hold (0, 2) and device 2
                // must hold (1, 0).
                Assert.Equal(Tuple.Create(0, 2), Tuple.Create(host.Get<StackMate>(1).Lower, host.Get<StackMate>(1).Upper));
                Assert.Equal(Tuple.Create(1, 0), Tuple.Create(host.Get<StackMate>(2).Lower, host.Get<StackMate>(2).Upper));

                // The stack's 16 speakers run on from the first device into the second.
                host.Select(1001);
                host.Cell("Scan angle [°]").Value = "10";
                host.Cell("Scan angle [°]").CommitEdit();
                double[] delays = host.Delays(1, 1).Concat(host.Delays(2, 1)).ToArray();
                // Every neighbouring delay difference across the 16 speakers must equal this one
                // step to 9 decimals, including the jump from device 1's last speaker to device
                // 2's first.
                double step = 0.105 * Math.Sin(10 * Math.PI / 180) / 340;
                for (int i = 1; i < 16; i++)
                    Assert.Equal(step, delays[i] - delays[i - 1], 9);

                // The window spans all 16 speakers: the second device's last gain mirrors the first's.
                host.Cell("Window").Value = "1";
                host.Cell("Window").CommitEdit();
                // Device 2's speaker 0 gain must exceed device 1's speaker 0 gain, showing that
                // the window does not restart at the second device.
                Assert.Equal(host.Gains(1, 1)[0], host.Gains(2, 1)[7], 9);
                Assert.True(host.Gains(2, 1)[0] > host.Gains(1, 1)[0]);
                // The scan angle set on the stack must also be written to device 2's own
                // parameter.
                Assert.Equal(10, host.Param(2, 1, 4).Value);

                // Releasing device 2 must split the stack, bring back keys 1 and 2 and device 2's
                // row, and clear its lower link.
                host.Panel.ReleaseStackOrArray(Speakers(2));

                Assert.Equal(new[] { 1, 2, 3 }, host.Panel.GetFocusDeviceList(false).Keys.OrderBy(k => k));
                Assert.True(RowVisible(host, 2));
                Assert.Equal(0, host.Get<StackMate>(2).Lower);
                Assert.Equal(step, host.Delays(2, 1)[1] - host.Delays(2, 1)[0], 9);
                // After release, device 2 must keep the same delay step on its own, with its first
                // delay at 0.00001.
                Assert.Equal(0.00001, host.Delays(2, 1)[0], 9);
            }
        }

        [Fact]
        public void RowsCanBeClickedAfterTheSelectedStackIsReleased()
        {
            using (Host host = new Host())
            {
                host.Form.Show();
                host.Add(1);
                host.Add(2);
                // Device 2 is clicked before stacking, and the stack row is clicked before its
                // release, so the selection passes through rows that are then hidden or removed.
                host.Click(2);
                host.Panel.CreateFocusStack(Speakers(1, 2), CreateFocusStackTrigger.User);
                host.Click(1001);
                host.Panel.ReleaseStackOrArray(Speakers(2));
                host.Add(3);

                host.Click(2);
                host.Click(1);

                DataGridView grid = host.Find<FocusLineDeviceList.DeviceListGrid>();
                // Exactly one row must end up selected, the last one clicked, and edits must then
                // reach device 1.
                Assert.Equal(1, ((FocusBaseData)grid.SelectedRows.Cast<DataGridViewRow>().Single().Cells[0].Value).GetDeviceAddr());
                host.Cell("Scan angle [°]").Value = "10";
                host.Cell("Scan angle [°]").CommitEdit();
                Assert.Equal(10, host.Param(1, 1, 4).Value);
            }
        }

        [Fact]
        public void RestoredStackIsOnlyCalculatedLocally()
        {
            using (Host host = new Host(1, 2))
            {
                // A value of 10 is loaded on device 1 as a readback, so the stack has a nonzero
                // scan angle to compute from.
                host.Param(1, 1, 4).Load(new LineFocusParameters(1, 1, 4, 10, 0), DataTypeNewDataEventTrigger.DspValueReadback);
                host.Panel.CreateFocusStack(Speakers(1, 2), CreateFocusStackTrigger.Restore);

                Assert.Contains(1001, host.Panel.GetFocusDeviceList(false).Keys);
                // A Restore trigger must still list the stack under 1001 but leave every device 2
                // delay at 0.
                Assert.All(host.Delays(2, 1), d => Assert.Equal(0, d));
            }
        }

        [Fact]
        public void StackMatesReadBackFromTheDevicesRaiseRestoreStack()
        {
            using (Host host = new Host(1, 2, 3))
            {
                List<List<int>> restored = new List<List<int>>();
                // Each RestoreStack event is recorded as the list of speaker ids in the stack.
                host.Panel.RestoreStack += e => restored.Add(e.Stack.Select(s => s.Id).ToList());

                // A link that the upper device does not return is no stack.
                host.Get<StackMate>(2).SetStackMates(0, 3);
                DataType.Read(new[] { host.Get<StackMate>(2), host.Get<StackMate>(3) });
                Assert.Empty(restored);

                host.Get<StackMate>(1).SetStackMates(0, 2);
                host.Get<StackMate>(2).SetStackMates(1, 0);
                // Once device 1's link and device 2's link point at each other, the read must
                // raise at least one event, and each event must list 1 then 2.
                DataType.Read(new[] { host.Get<StackMate>(1), host.Get<StackMate>(2) });

                Assert.NotEmpty(restored);
                Assert.All(restored, ids => Assert.Equal(new[] { 1, 2 }, ids));
            }
        }
    }
}
