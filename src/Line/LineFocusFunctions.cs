namespace Calderix.Focus.Line
{
    /// <summary>
    /// Function indexes of the line focus parameters that the simulation follows. The beam
    /// parameters use 4 to 9.
    /// </summary>
    static class LineFocusFunctions
    {
        public const int CalculatedDimensionsX = 1;
        public const int CalculatedDimensionsY = 2;
        /// <summary>
        /// On channel 1 its flag 0x04 marks an upside-down cabinet.
        /// </summary>
        public const int CalculatedFunctionFlags = 3;
        public const int CalculatedPreAngle = 10;
        public const int CalculatedSimulationFrequency = 11;
        public const int OutputPortA = 12;
        public const int OutputPortB = 13;
    }
}
