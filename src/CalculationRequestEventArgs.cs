using System;

namespace Calderix.Focus
{
    /// <summary>
    /// Passed with CalculationRequest and fixed once constructed.
    /// </summary>
    public class CalculationRequestEventArgs : EventArgs
    {
        private bool sendToDsp;

        public CalculationRequestEventArgs(bool sendToDsp)
        {
            this.sendToDsp = sendToDsp;
        }

        // if true a new data request needs to be send to the DSP to get the new calculation
        public bool SendToDsp
        {
            get { return sendToDsp; }
        }
    }
}
