// Stand-in for the maker's GUI library (Calderix.GUI): the status colours of the device list.
using System.Drawing;

namespace Calderix.GUI
{
    public static class CalderixNetColor
    {
        public static readonly Color Blue = Color.LightSkyBlue;
        public static readonly Color Green = Color.LightGreen;
        public static readonly Color Red = Color.LightCoral;
    }
}
