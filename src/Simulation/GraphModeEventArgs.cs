/*
 * Read-only event data pairing a GraphMode with a point; FocusLinePanel passes both unchanged to
 * GraphPanel.ChangeGraph.
 */
using System;
using System.Drawing;

namespace Calderix.Focus.Simulation
{
    class GraphModeEventArgs : EventArgs
    {
        private GraphMode graphMode;
        private Point location;

        public GraphModeEventArgs(GraphMode graphMode, Point location)
        {
            this.graphMode = graphMode;
            this.location = location;
        }

        /// <summary>
        /// Without a location, the point defaults to (0, 0).
        /// </summary>
        public GraphModeEventArgs(GraphMode graphMode)
        {
            this.graphMode = graphMode;
            this.location = new Point();
        }

        public GraphMode GraphMode
        {
            get
            {
                return graphMode;
            }
        }

        public Point Location
        {
            get
            {
                return location;
            }
        }

    }
}
