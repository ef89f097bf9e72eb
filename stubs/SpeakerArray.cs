// Stand-in for the maker's speaker-array library (Calderix.SpeakerArray): the speakers a host
// hands to the focus library for stacks and sub-arrays.
using Calderix.Communication.Types;

namespace Calderix.SpeakerArray
{
    public class CombinedSpeaker
    {
        /// <summary>
        /// count is the number of cabinets the entry stands for; the focus library always passes 1.
        /// </summary>
        public CombinedSpeaker(int id, int count)
        {
            Id = id;
        }

        public int Id { get; }
    }

    /// <summary>
    /// A speaker of an array, with the delay and gain a sub-array writes into.
    /// </summary>
    public class CombinedArraySpeaker : CombinedSpeaker
    {
        public CombinedArraySpeaker(int id, int count) : base(id, count)
        {
            Delay = new SystemDelay(id);
            Gain = new DynamicGain(id);
        }

        public SystemDelay Delay { get; }
        public DynamicGain Gain { get; }
    }
}
