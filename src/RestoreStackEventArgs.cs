/*
 * Wraps a list of device ids as CombinedSpeaker entries in input order. Each entry is built with a
 * second argument of 1, and the list is exposed through Stack.
 */
using System;
using System.Collections.Generic;
using Calderix.SpeakerArray;

namespace Calderix.Focus
{
    public class RestoreStackEventArgs : EventArgs
    {
        private List<CombinedSpeaker> stack = new List<CombinedSpeaker>();

        public RestoreStackEventArgs(List<int> stackedDevices)
        {
            foreach (int id in stackedDevices)
                stack.Add(new CombinedSpeaker(id, 1));
        }

        public List<CombinedSpeaker> Stack
        {
            get { return stack; }
        }
    }
}
