using System;
using System.Collections.Generic;
using Calderix.Communication.Types;

namespace Calderix.Focus
{
    /// <summary>
    /// Common base for a single device and a stack. The defaults describe an offline, unstacked
    /// entry with address 0 that ignores calculation results.
    /// </summary>
    abstract class FocusBaseData
    {
        // holds all data that need to be displayed in a dialog. This includes
        // LineFocus parameters and Channels (Which are also LineFocus parametes)
        protected List<LineFocusParameters> parameters;
        protected List<DataType> auxData;

        // the calculation of the DataSet
        protected LineDataSet lineDataSet;

        // is some cases a FocusDevice has to be set to online even if it was not found.
        public virtual bool IsOnline()
        {
            return false;
        }

        // is this focus device also integrated in the simulation
        public virtual bool IsVirtual()
        {
            return false;
        }

        // return true for focus device arrays
        public virtual bool IsStacked()
        {
            return false;
        }

        // Focus Device Type
        public virtual string GetFocusType()
        {
            return "";
        }

        // Focus Device name that can changed by the user
        public virtual string GetDeviceName()
        {
            return "";
        }

        // DeviceAddr
        public virtual int GetDeviceAddr()
        {
            return 0;
        }

        // this returns the lowest address if speakers are combined
        public virtual int GetBaseDeviceAddr()
        {
            return GetDeviceAddr();
        }

        // device class needed for some emulation tasks
        public virtual int GetDeviceClass()
        {
            return 0;
        }

        public virtual bool ContainsCombinedSpeaker(int deviceAddr)
        {
            return false;
        }

        // Focus devices can be combined to stack arrays.
        // when they are split again this function gets called.
        public virtual void Delete(bool sendToDsp)
        {
            // NOP
        }

        // called during the recalculation process. Every value is passed to its dataType
        public virtual void SetFocusGainLine(int focusChannel, int focusIndex, double gain)
        {
            // NOP
        }

        // called during the recalculation process. Every value is passed to its dataType
        public virtual void SetFocusDelay(int focusChannel, int focusIndex, double delay)
        {
            // NOP
        }

        // called during the recalculation process. Every value is passed to its dataType
        public virtual void SetFocusHighPass(int focusChannel, int frequency, bool on)
        {
            // NOP
        }

        // called during the recalculation process. Every value is passed to its dataType
        public virtual int GetFocusHighPass(int focusChannel)
        {
            // Return 1 (not zero!). A value of zero would show an error on the
            // DSP
            return 1;
        }



        // A calculation in the DialogLineFocus has finished (triggered by NewData).
        public event EventHandler CalculationChanged;

        public void EmitCalculationChanged()
        {
            if (CalculationChanged != null)
                CalculationChanged(this, new EventArgs());
        }


        // The design or emulation values have changed. Refresh display.
        public event EventHandler StatusChanged;

        protected void emitStatusChanged()
        {
            if (StatusChanged != null)
                StatusChanged(this, new EventArgs());
        }


        // called when the file is saved to (temporarily) send values to the dsp. Send all data, because
        // we don't know if a DialogLineFocus is open or not
        public delegate void CalculationRequestDelegate(CalculationRequestEventArgs e);
        public event CalculationRequestDelegate CalculationRequest;

        /// <summary>
        /// sendToDsp reaches the handlers unchanged through CalculationRequestEventArgs.
        /// </summary>
        public void EmitCalculationRequest(bool sendToDsp)
        {
            if (CalculationRequest != null)
                CalculationRequest(new CalculationRequestEventArgs(sendToDsp));
        }


        // Return a Reference of all data that is needed to created the DialogLineFocus. This includes
        // the calulcation results (AllFocusGainLines, etc.)
        public List<LineFocusParameters> Parameters
        {
            get { return this.parameters; }
        }

        // Get an additional array of all auxilary data for the DialogLineFocus
        // contains DataType PositionSensor or CardioidSwitch
        public List<DataType> AuxData
        {
            get { return this.auxData; }
        }


        // Get a copy of the focus buffer
        public List<LineFocusParameters> GetCopyPasteBuffer()
        {
            // Always returns a list, which is empty when there are no parameters. Its entries are
            // new LineFocusParameters objects rather than the stored ones.
            List<LineFocusParameters> buffer = new List<LineFocusParameters>();

            if (parameters != null)
            {
                // filter out interessting data
                foreach (LineFocusParameters lfp in parameters)
                {
                    // Only function indexes 4 to 9 go into the buffer; all other parameters are
                    // left out of copy and paste.
                    if (lfp.FunctionIndex == 0x04 ||
                        lfp.FunctionIndex == 0x05 ||
                        lfp.FunctionIndex == 0x06 ||
                        lfp.FunctionIndex == 0x07 ||
                        lfp.FunctionIndex == 0x08 ||
                        lfp.FunctionIndex == 0x09)
                    {
                        buffer.Add(new LineFocusParameters(lfp));
                    }
                }
            }
            return buffer;
        }

        // Paste the buffer back to parameters array
        public void PasteParameters(List<LineFocusParameters> buffer)
        {
            // A null buffer is ignored, but parameters must not be null here, unlike in
            // GetCopyPasteBuffer.
            if (buffer == null)
                return;

            foreach (LineFocusParameters bufferLFP in buffer)
            {
                foreach (LineFocusParameters paramLFP in parameters)
                {
                    // Matched by SameFunction rather than by DSP address, so a buffer taken from
                    // another device still applies. Every match is loaded with the Changed
                    // trigger.
                    if (bufferLFP.SameFunction(paramLFP))
                        paramLFP.Load(bufferLFP, DataTypeNewDataEventTrigger.Changed);
                }
            }
        }


        // Get the class, that can provide the Gain, Xy and Delay Data for a dialog
        public LineDataSet LineDataSet
        {
            get { return this.lineDataSet; }
        }
    }
}
