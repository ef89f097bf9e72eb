/*
 * Holds a speaker's index, position, size and SPL, plus three dictionaries pre-filled with zeros
 * under 1-based keys: delay slots, gain slots and simulation positions.
 */
using System.Collections.Generic;

namespace Calderix.Focus
{
    class Speaker
    {
        /// <summary>
        /// Each constant sets both a dictionary's initial capacity and its highest key. Reading key
        /// 0 or any key above the constant throws KeyNotFoundException.
        /// </summary>
        public const int NUM_DELAY = 2;
        public const int NUM_GAIN = 2;
        public const int NUM_SIM_POSITIONS = 16;

        public Dictionary<int, double> Delay = new Dictionary<int, double>(NUM_DELAY);
        public Dictionary<int, double> Gain = new Dictionary<int, double>(NUM_GAIN);
        public Dictionary<int, double> SimPositions = new Dictionary<int, double>(NUM_SIM_POSITIONS);
        private int index;
        private float pos;
        private float size;
        private float spl;
        
        public Speaker(int index, float pos, float size, float spl)
        {
            this.index = index;
            this.pos = pos;
            this.size = size;
            this.spl = spl;

            // The loops start at 1, so every dictionary uses keys 1..N, all initialised to 0.
            for (int i = 1; i <= NUM_DELAY; i++)
            {
                Delay.Add(i, 0);
            }

            for (int i = 1; i <= NUM_GAIN; i++)
            {
                Gain.Add(i, 0);
            }

            for (int i = 1; i <= NUM_SIM_POSITIONS; i++)
            {
                SimPositions.Add(i, 0);
            }
        }

        public int Index { get { return index; } }
        public float Pos { get { return pos; } }
        public float Size { get { return size; } }
        public float Spl { get { return spl; } }
    }
}
