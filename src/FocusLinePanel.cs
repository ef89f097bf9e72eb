/*
 * A WinForms panel that builds a nested split layout holding a device list, a listener-line list,
 * parameter controls, a simulation view and a graph view, and keeps them in step. Devices enter
 * through AddDevice, CreateSubArray or CreateFocusStack. Each one is registered in the device
 * list, the simulation panel (whose return value is handed to the graph panel) and the calculation
 * set, and removals undo those same registrations by address. Selection in the device list feeds
 * the selected elements to the parameter, simulation and graph views, and a timer refreshes them.
 * StackMate records are kept by device address, and after a read completes, chains linked through
 * their Lower and Upper addresses are walked to restore stacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using Calderix.Communication;
using Calderix.Communication.Types;
using Calderix.Focus.DeviceList;
using Calderix.Focus.ListenerLines;
using Calderix.Focus.ParametersControl;
using Calderix.Focus.Calculation;
using Calderix.Focus.Simulation;
using Calderix.SpeakerArray;

namespace Calderix.Focus
{
    public class FocusLinePanel : Panel
    {
        public delegate void RestoreStackDelegate(RestoreStackEventArgs e);
        /// <summary>
        /// Raised by emitRestoreStackEvent when a StackMate chain is complete and restoreStackMode
        /// is External. It carries the device addresses in chain order, from the bottom device
        /// upward.
        /// </summary>
        public event RestoreStackDelegate RestoreStack;

        private FocusLineParametersControl parametersControl;
        private FocusLineDeviceList deviceList;
        private FocusLineListenerLineList listenerLineList;
        private SimulationPanel simulationPanel;
        private GraphPanel graphPanel;
        private Timer focusUpdateTimer;

        private SplitContainer splitDeviceList = new SplitContainer();
        private SplitContainer splitDeviceControls = new SplitContainer();
        private SplitContainer splitListenerLines = new SplitContainer();
        private SplitContainer splitDisplay = new SplitContainer();
        private Calculations focusCalculation = new Calculations();
        private List<FocusBaseData> devices = new List<FocusBaseData>();
        /// <summary>
        /// Keyed by StackMate.DeviceAddr. It is filled in AddDevice, emptied per address in
        /// RemoveDevice, and read by stackMate_NewData and restoreStack to follow Lower and Upper
        /// links.
        /// </summary>
        private ConcurrentDictionary<int, StackMate> stackMateDb = new ConcurrentDictionary<int, StackMate>();
        /// <summary>
        /// The same list instance is handed to both the listener-line list and the simulation
        /// panel, so edits made in the list are seen by the simulation.
        /// </summary>
        private List<ListenerLine> listenerLines = new List<ListenerLine>();

        /// <summary>
        /// Passed to each new FocusSubArray; when true, the subarray builds its SubArrayParameters.
        /// </summary>
        public bool TryRestoreSubarrayData = true;
        /// <summary>
        /// External raises RestoreStack and lets the handler decide what to do. InternalAllways
        /// builds the stack here without sending to the DSP. Any other value restores nothing.
        /// </summary>
        private RestoreStackMode restoreStackMode = RestoreStackMode.External;

        /// <summary>
        /// The order matters. initSplitLayout must run first because every later init parents its
        /// control into one of the split panels, and the SelectionChanged handler is attached only
        /// after all three views it calls exist.
        /// </summary>
        public FocusLinePanel(Control parent, bool devMode)
        {
            if (devMode)
            {
                FlnXmlResources.InitDevMode();
            }

            Dock = DockStyle.Fill;
            Parent = parent;
            initSplitLayout();
            initDeviceList();                   
            initListenerLineList();   
            initParametersControls();
            initSimulation();
            initGraph();
            
            deviceList.SelectionChanged += deviceList_SelectionChanged;

            // This is the Windows Forms timer, so Tick runs on the UI thread; at 500 ms the views
            // are refreshed twice a second.
            focusUpdateTimer = new Timer();
            focusUpdateTimer.Tick += focusUpdateTimer_Tick;
            focusUpdateTimer.Interval = 500;
            focusUpdateTimer.Start();
        }

        /// <summary>
        /// The left side of splitDeviceList holds the device list above the listener lines. The
        /// right side holds splitDeviceControls, with the parameter controls on its fixed right
        /// panel and splitDisplay (simulation above graph) on its left.
        /// </summary>
        private void initSplitLayout()
        {
            splitDeviceList.FixedPanel = FixedPanel.Panel1;            
            splitDeviceList.BorderStyle = BorderStyle.Fixed3D;
            splitDeviceList.Dock = DockStyle.Fill;
            splitDeviceList.Parent = this;
            splitDeviceList.SplitterDistance = 300;
            
            splitDeviceControls.FixedPanel = FixedPanel.Panel2;            
            splitDeviceControls.BorderStyle = BorderStyle.Fixed3D;
            splitDeviceControls.Dock = DockStyle.Fill;
            splitDeviceControls.Parent = splitDeviceList.Panel2;
            // This aims to leave about 320 px for the fixed right panel and is clamped at 0 for
            // narrow containers, e.g. a width of 200 gives -120, which becomes 0.
            int splitDistance = splitDeviceControls.Width - 320;
            if (splitDistance < 0)
            {
                splitDistance = 0;
            }
            splitDeviceControls.SplitterDistance = splitDistance;

            splitListenerLines.FixedPanel = FixedPanel.Panel2;
            splitListenerLines.Orientation = Orientation.Horizontal;
            splitListenerLines.BorderStyle = BorderStyle.Fixed3D;
            splitListenerLines.Dock = DockStyle.Fill;
            splitListenerLines.Parent = splitDeviceList.Panel1;
            // This leaves about 150 px for the fixed listener-line panel, clamped at 0 in the same
            // way.
            int splitDistanceUpDown = splitDeviceControls.Height - 150;
            if (splitDistanceUpDown < 0)
            {
                splitDistanceUpDown = 0;
            }
            splitListenerLines.SplitterDistance = splitDistanceUpDown;


            splitDisplay.FixedPanel = FixedPanel.None;
            splitDisplay.BorderStyle = BorderStyle.Fixed3D;
            splitDisplay.Dock = DockStyle.Fill;
            splitDisplay.Parent = splitDeviceControls.Panel1;
            splitDisplay.Orientation = Orientation.Horizontal;
            splitDisplay.SplitterDistance = splitDisplay.Height / 2;            
        }

        private void initDeviceList()
        {
            deviceList = new FocusLineDeviceList(splitListenerLines.Panel1);            
        }

        private void initListenerLineList()
        {
            listenerLineList = new FocusLineListenerLineList(splitListenerLines.Panel2, listenerLines);
            listenerLineList.Changed += ListenerLineList_Changed;
        }

        /// <summary>
        /// The same element set goes to all three views, so they always show the same selection.
        /// </summary>
        private void deviceList_SelectionChanged(object sender, FocusLineDeviceListEventArgs e)
        {
            parametersControl.Feed(e.Elements);            
            simulationPanel.Feed(e.Elements);
            graphPanel.Feed(e.Elements);          
        }

        private void initParametersControls()
        {
            parametersControl = new FocusLineParametersControl(splitDeviceControls.Panel2);
            
        }

        private void initSimulation()
        {
            simulationPanel = new SimulationPanel(listenerLines);
            simulationPanel.Dock = DockStyle.Fill;
            simulationPanel.Parent = splitDisplay.Panel1;
            simulationPanel.GraphChanged += simulationPanelGraphChanged;
        }

        /// <summary>
        /// The mode and location are forwarded unchanged; the graph panel decides what to draw.
        /// </summary>
        private void simulationPanelGraphChanged(GraphModeEventArgs e)
        {
            graphPanel.ChangeGraph(e.GraphMode, e.Location);
        }

        private void initGraph()
        {
            graphPanel = new GraphPanel();
            graphPanel.Dock = DockStyle.Fill;
            graphPanel.Parent = splitDisplay.Panel2;            
        }

        /// <summary>
        /// Timer refreshes pass false to the graph panel, while listener-line changes pass true.
        /// </summary>
        private void focusUpdateTimer_Tick(object sender, EventArgs e)
        {            
            parametersControl.Update();
            simulationPanel.RefreshGraphics();
            graphPanel.RefreshGraphics(false);
        }

        /// <summary>
        /// Any stack or subarray that contains the address is released first, with sendToDsp false,
        /// so its grouped entry disappears before the device itself is removed from every registry.
        /// </summary>
        public void RemoveDevice(int deviceAddr)
        {            
            foreach (FocusBaseData device in deviceList.GetFocusDeviceList())
            {
                if (device.ContainsCombinedSpeaker(deviceAddr))
                {
                    releaseStack(device, false);                    
                }
            }

            deviceList.Remove(deviceAddr);
            simulationPanel.Remove(deviceAddr);
            graphPanel.Remove(deviceAddr);
            focusCalculation.Remove(deviceAddr);

            // The removed value is discarded; a missing address is ignored.
            stackMateDb.TryRemove(deviceAddr, out _);

            deviceList.UpdateVisibleStatus();

            SystemLog.Instance.WriteLine(string.Format("Focus Device {0} removed", deviceAddr));
        }

        /// <summary>
        /// Each device is tested against the speakers in turn. On the first match it is released
        /// with sendToDsp true and set to null, so the inner loop breaks and the device is never
        /// released twice. For example, a stack holding speakers 3 and 4, given the list [3, 4], is
        /// released on 3 and never tested against 4.
        /// </summary>
        public void ReleaseStackOrArray(List<CombinedSpeaker> list)
        {
            // The device list is copied into the queue, so releases that remove entries from the
            // device list do not change the sequence being walked.
            Queue<FocusBaseData> toDelete = new Queue<FocusBaseData>(deviceList.GetFocusDeviceList());

            while (toDelete.Count > 0)
            {
                FocusBaseData device = toDelete.Dequeue();

                foreach (CombinedSpeaker combinedSpeaker in list)
                {
                    if (device == null)
                    {
                        break;
                    }
                    else
                    {                    
                        if (device.ContainsCombinedSpeaker(combinedSpeaker.Id))
                        {
                            releaseStack(device, true);
                            device = null;
                        }
                    }
                }
            }

            deviceList.UpdateVisibleStatus();            
        }

        /// <summary>
        /// The entry is removed from the same four places it was added to in AddDevice,
        /// CreateSubArray or createStack, and then the data object is told to delete itself.
        /// </summary>
        private void releaseStack(FocusBaseData focusBaseData, bool sendToDsp)
        {
            deviceList.Remove(focusBaseData.GetDeviceAddr());
            simulationPanel.Remove(focusBaseData.GetDeviceAddr());
            graphPanel.Remove(focusBaseData.GetDeviceAddr());
            focusCalculation.Remove(focusBaseData.GetDeviceAddr());
            focusBaseData.Delete(sendToDsp);
        }

        /// <summary>
        /// Every entry must be a CombinedArraySpeaker. The first entry of any other type logs a
        /// message and returns before anything is registered. An empty list skips the loop and
        /// still creates a subarray with no delays and address 0.
        /// </summary>
        public void CreateSubArray(List<CombinedSpeaker> list, float distance)
        {
            Dictionary<int, SystemDelay> delays = new Dictionary<int, SystemDelay>();
            Dictionary<int, DynamicGain> gains = new Dictionary<int, DynamicGain>();

            int i = 1;
            int firstDeviceAddr = 0;
            foreach (CombinedSpeaker combinedSpeaker in list)
            {
                if (combinedSpeaker is CombinedArraySpeaker)
                {
                    CombinedArraySpeaker speaker = combinedSpeaker as CombinedArraySpeaker;
                    if (firstDeviceAddr == 0)
                    {
                        // The address is the first array speaker's Id plus the offset, e.g. Id 12
                        // becomes address 2012.
                        firstDeviceAddr = combinedSpeaker.Id + FocusSubArray.SUBARRAY_ID_OFFSET;
                    }
                    // Keys run 1, 2, 3… in list order, which are the focusIndex values
                    // FocusSubArray later uses to look up delays and gains.
                    delays.Add(i, speaker.Delay);
                    gains.Add(i, speaker.Gain);
                    i++;
                }
                else
                {
                    SystemLog.Instance.WriteLine("CreateSubArray failed");
                    return;
                }
            }

            FocusSubArray subArray = new FocusSubArray(delays, gains, distance, firstDeviceAddr, TryRestoreSubarrayData);
            deviceList.Add(subArray);
            graphPanel.AddSimulation(simulationPanel.AddSimulation(subArray));
            focusCalculation.AddCalculation(subArray);            
        }

        /// <summary>
        /// Speakers whose Id has no matching FocusDevice are skipped silently. At least two matches
        /// are needed to build a stack; otherwise a message box is shown.
        /// </summary>
        public void CreateFocusStack(List<CombinedSpeaker> list, CreateFocusStackTrigger trigger)
        {
            List<FocusDevice> stackedDevices = new List<FocusDevice>();
            foreach (CombinedSpeaker combinedSpeaker in list)
            {
                FocusDevice foundDevice = deviceList.GetFocusDeviceFromDeviceAddr(combinedSpeaker.Id);
                if (foundDevice != null)
                {
                    stackedDevices.Add(foundDevice);
                }
            }

            if(stackedDevices.Count > 1)
            {
                createStack(stackedDevices, trigger);                                
            }
            else
            {
                MessageBox.Show("No devices to stack.");
            }

            deviceList.UpdateVisibleStatus();            
        }

        private void createStack(List<FocusDevice> stackedDevices, CreateFocusStackTrigger trigger)
        {
            // The count is checked again because restoreStack calls this method directly, without
            // passing through CreateFocusStack.
            if(stackedDevices.Count > 1)
            {
                FocusDeviceStack deviceStack = new FocusDeviceStack(stackedDevices);
                deviceList.Add(deviceStack);
                graphPanel.AddSimulation(simulationPanel.AddSimulation(deviceStack));
                focusCalculation.AddCalculation(deviceStack);
                bool sendToDsp = true;
                // When restoring or loading a layout, the calculation is requested but not sent to
                // the DSP.
                if (trigger == CreateFocusStackTrigger.Restore || trigger == CreateFocusStackTrigger.LoadLayout)
                {
                    sendToDsp = false;
                }
                deviceStack.EmitCalculationRequest(sendToDsp);
            }

            deviceList.UpdateVisibleStatus();            
        }

        public void AddDevice(ComDeviceStatus status, List<DataType> focusData)
        {
            LineDataSet lineDataSet = new LineDataSet(status.DeviceClass);            
            FocusDevice device = new FocusDevice(status, focusData, lineDataSet);            

            deviceList.Add(device);            
            graphPanel.AddSimulation(simulationPanel.AddSimulation(device));
            focusCalculation.AddCalculation(device);                       

            StackMate foundStackMate = null;
            // If focusData contains several StackMate entries, the last one wins.
            foreach (DataType dataType in focusData)
            {
                if (dataType is StackMate)
                {
                    foundStackMate = (StackMate)dataType;
                }
            }

            if (foundStackMate != null)
            {
                // TryAdd leaves an existing entry for the same address in place, but the handler
                // below is attached to the new StackMate either way.
                stackMateDb.TryAdd(foundStackMate.DeviceAddr, foundStackMate);
                foundStackMate.NewData += stackMate_NewData;
            }            

            SystemLog.Instance.WriteLine(string.Format("Focus Device {0} added", device.GetDeviceAddr()));
        }

        /// <summary>
        /// The cast throws InvalidCastException if e is not DataTypeNewDataEventArgs. Each
        /// completed read rescans every stored StackMate, not only the sender. A chain head is an
        /// entry with Lower 0 and a nonzero Upper whose device exists and is not already stacked.
        /// </summary>
        private void stackMate_NewData(object sender, EventArgs e)
        {
            if (((DataTypeNewDataEventArgs)e).Trigger == DataTypeNewDataEventTrigger.ReadComplete)
            {
                foreach (StackMate stackMate in stackMateDb.Values)
                {
                    if (stackMate.Lower == 0 && stackMate.Upper != 0)
                    {
                        FocusDevice device = deviceList.GetFocusDeviceFromDeviceAddr(stackMate.DeviceAddr);
                        if (device != null && !device.IsStacked())
                        {
                            List<FocusDevice> stackedDevices = new List<FocusDevice>();
                            stackedDevices.Add(device);
                            restoreStack(stackedDevices, stackMate);
                        }
                    }                    
                }
            }           
        }

        private void emitRestoreStackEvent(List<FocusDevice> stackedDevices)
        {
            // A single device is not reported, so handlers only ever see two or more addresses.
            if (stackedDevices.Count > 1)
            {
                List<int> devices = new List<int>();
                foreach (FocusDevice item in stackedDevices)
                {
                    devices.Add(item.GetDeviceAddr());
                }

                RestoreStack?.Invoke(new RestoreStackEventArgs(devices));
            }
        }

        /// <summary>
        /// The walk follows Upper to the next entry and continues only if that entry's Lower points
        /// back to the current address. For example, 10 (Lower 0, Upper 11), then 11 (Lower 10,
        /// Upper 12), then 12 (Lower 11, Upper 0) collects [10, 11, 12] and stops at 12. A missing
        /// entry or a broken back-link ends the walk without building anything.
        /// </summary>
        private void restoreStack(List<FocusDevice> stackedDevices, StackMate stackMate)
        {
            // Find out if the current device has the next stackmate for stacking. 
            StackMate deviceStackMate = null;
            stackMateDb.TryGetValue(stackMate.Upper, out deviceStackMate);

            if(deviceStackMate != null && stackMate.DeviceAddr == deviceStackMate.Lower)
            {
                FocusDevice restoreDevice = deviceList.GetFocusDeviceFromDeviceAddr(deviceStackMate.DeviceAddr);
                if (restoreDevice != null && !restoreDevice.IsStacked())
                {
                    // Device is found and can be added to the stack.
                    stackedDevices.Add(restoreDevice);

                    // The stack is only acted on when an entry with Upper 0 is reached, so an
                    // incomplete chain collects devices but produces no stack or event.
                    if (deviceStackMate.Upper == 0)
                    {
                        // End of stack: Let's do the actual stacking.
                        if(restoreStackMode == RestoreStackMode.External)
                        {
                            // Emit an event for the external program, so that it can determine its own strategy for the current stack.
                            emitRestoreStackEvent(stackedDevices);
                        }
                        else if (restoreStackMode == RestoreStackMode.InternalAllways)
                        {
                            // The library restores the stack without sending the calculation to the DSP.
                            createStack(stackedDevices, CreateFocusStackTrigger.Restore);
                        }
                    }
                    else
                    {
                        // Not the last device on the stack, so continue down the stack.
                        restoreStack(stackedDevices, deviceStackMate);
                    }
                }
            }            
        }

        /// <summary>
        /// show dialog for adding line
        /// </summary>
        public void AddListenerLine()
        {
            listenerLineList.ShowAddDialog();
        }

        /// <summary>
        /// The lines are read from the simulation panel rather than from the local listenerLines
        /// list.
        /// </summary>
        public ListenerLine[] GetListenerLines()
        {
            return simulationPanel.GetListenerLineArray();
        }

        /// <summary>
        /// Lines rejected by ListenerLine.IsValid are dropped without any message.
        /// </summary>
        public void AddListenerLine(bool visible, string name, float x1, float z1, float x2, float z2)
        {            
            if (ListenerLine.IsValid(x1, z1, x2, z2, name))
            {
                ListenerLine line = new ListenerLine(visible, name, x1, z1, x2, z2);                
                listenerLineList.Add(line, false);
            }
        }

        public void ResetListenerLines()
        {
            listenerLineList.ResetListenerLines();
        }

        /// <summary>
        /// The simulation is told the lines changed before it redraws, and the graph refresh passes
        /// true.
        /// </summary>
        private void ListenerLineList_Changed(object sender, EventArgs e)
        {
            simulationPanel.ListenerLinesChanged();
            simulationPanel.RefreshGraphics();
            graphPanel.RefreshGraphics(true);
        }

        /// <summary>
        /// Stacked devices are left out, so only top-level entries appear. Dictionary.Add throws if
        /// two entries report the same address.
        /// </summary>
        public Dictionary<int, FocusDeviceData> GetFocusDeviceList(bool addAllDataTypes)
        {
            Dictionary<int, FocusDeviceData> dict = new Dictionary<int, FocusDeviceData>();
            foreach (FocusBaseData focusBaseData in deviceList.GetFocusDeviceList())
            {
                if (!focusBaseData.IsStacked())
                {
                    dict.Add(focusBaseData.GetDeviceAddr(), new FocusDeviceData(focusBaseData.GetDeviceAddr(), focusBaseData.GetDeviceName(), focusBaseData.GetFocusType(), focusBaseData.Parameters, addAllDataTypes));
                }
            }

            return dict;
        }

        /// <summary>
        /// Only entries whose IsVirtual returns true (FocusSubArray here) are included, always with
        /// addAllDataTypes set to true.
        /// </summary>
        public Dictionary<int, FocusDeviceData> GetSubArrays()
        {
            Dictionary<int, FocusDeviceData> dict = new Dictionary<int, FocusDeviceData>();
            foreach (FocusBaseData focusBaseData in deviceList.GetFocusDeviceList())
            {
                if (focusBaseData.IsVirtual())
                {                    
                    dict.Add(focusBaseData.GetDeviceAddr(), new FocusDeviceData(focusBaseData.GetDeviceAddr(), focusBaseData.GetDeviceName(), focusBaseData.GetFocusType(), focusBaseData.Parameters, true));
                }
            }

            return dict;
        }
    }
}
