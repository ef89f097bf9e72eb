namespace Calderix.Focus.Simulation
{
    /// <summary>
    /// One tick of a scale: its position in pixels and its label.
    /// </summary>
    class ScaleSet
    {
        public ScaleSet(float pos, string label)
        {
            Pos = pos;
            Label = label;
        }

        public float Pos { get; }
        public string Label { get; }
    }
}
