using System.Collections.Generic;
using Calderix.Communication.Types;

namespace Calderix.Focus
{
    /// <summary>
    /// Holds the parameter set of one device or of a combined stack, under the id passed in.
    /// </summary>
    public class FocusDeviceData
    {
        private List<DataType> parameters;
        private int deviceId;
        private string name;
        private string type;

        public FocusDeviceData(int deviceId, string name, string type, List<LineFocusParameters> parameters, bool addAll)
        {
            this.parameters = new List<DataType>();

            // Look for combiden speakers. We add the speakers design to all found system
            foreach (LineFocusParameters parameter in parameters)
            {
                // deviceId may be greater than 1000 to indicate combined speakers
                if (deviceId >= 1000 && !addAll)
                {
                    // decode
                    int addComb = deviceId - 1000;
                    // An id of 1000 or more names a stack by its base address plus 1000. Unless
                    // addAll is set, only the base device's parameters are kept. Example: id 1005
                    // keeps the parameters whose DeviceAddr is 5.
                    if (parameter.DeviceAddr == addComb)
                        this.parameters.Add(parameter);
                }
                else
                    this.parameters.Add(parameter);
            }

            // set addr for DLL interface
            this.deviceId = deviceId;
            // set device name
            this.name = name;
            // set device type
            this.type = type;
        }

        public List<DataType> Parameters
        {
            get { return this.parameters; }
        }

        public int Id
        {
            get { return this.deviceId; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public string DeviceType
        {
            get { return this.type; }
        }
    }
}
