/*
 * Event data carrying a list of device objects; the constructor stores the list reference it is
 * given, so sender and handlers share the same list object.
 */
using System;
using System.Collections.Generic;

namespace Calderix.Focus.DeviceList
{
    class FocusLineDeviceListEventArgs : EventArgs
    {
        private List<FocusBaseData> elements;
        public FocusLineDeviceListEventArgs(List<FocusBaseData> elements)
        {
            this.elements = elements;
        }

        public List<FocusBaseData> Elements
        {
            get
            {
                return this.elements;
            }
        }
    }
}
