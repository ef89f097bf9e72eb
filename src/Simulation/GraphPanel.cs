using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Calderix.Focus.Simulation
{
  /// <summary>
  /// Draws the graph of the first fed device's simulation: the SPL along the listener lines, or
  /// the frequency response at the point of the map under the mouse.
  /// </summary>
  class GraphPanel : Panel
  {
    private ConcurrentDictionary<int, Simulation> simulations = new ConcurrentDictionary<int, Simulation>();
    private FocusBaseData currentFocusData;
    private GraphMode graphMode = GraphMode.Spl;
    private Point freqLocation;

    public GraphPanel()
    {
      this.BackColor = SystemColors.Control;
      this.DoubleBuffered = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      Simulation simulation = getCurrentSimulation();
      if (simulation != null)
      {
        // Same left edge and width as the map's plot area, so distances line up with the map.
        Rectangle graphRectangle = new Rectangle(35, 10, this.Width - 95, this.Height - 20);
        simulation.RenderGraph(e.Graphics, graphRectangle, Simulation.DEFAULT_SIM_SPL_MIN, Simulation.DEFAULT_SIM_SPL_MAX,
          graphMode, freqLocation);
      }
    }

    private Simulation getCurrentSimulation()
    {
      Simulation simulation = null;
      // Read once, because Feed may clear it from another thread while the graph paints.
      FocusBaseData focusData = this.currentFocusData;
      if (focusData != null)
      {
        this.simulations.TryGetValue(focusData.GetDeviceAddr(), out simulation);
      }
      return simulation;
    }

    internal void AddSimulation(Simulation simulation)
    {
      this.simulations.TryAdd(simulation.GetDeviceAddr(), simulation);
    }

    /// <summary>
    /// Only the first entry is shown, and an empty list clears the graph.
    /// </summary>
    internal void Feed(List<FocusBaseData> list)
    {
      this.currentFocusData = list.Count > 0 ? list[0] : null;
      this.asyncRefresh();
    }

    internal void ChangeGraph(GraphMode graphMode, Point location)
    {
      this.graphMode = graphMode;
      this.freqLocation = location;
      this.Refresh();
    }

    /// <summary>
    /// Repaints when forced, or when the current simulation asks for a new graph.
    /// </summary>
    internal void RefreshGraphics(bool force)
    {
      Simulation simulation = getCurrentSimulation();
      if (force || (simulation != null && simulation.UpdateGraphRequest))
      {
        this.Refresh();
      }
    }

    internal void Remove(int deviceAddr)
    {
      this.simulations.TryRemove(deviceAddr, out _);
    }

    private delegate void AsyncRefreshDelegate();

    /// <summary>
    /// Feed may be called off the UI thread, so the refresh is marshalled with BeginInvoke.
    /// </summary>
    private void asyncRefresh()
    {
      try
      {
        if (this.InvokeRequired)
        {
          this.BeginInvoke(new AsyncRefreshDelegate(asyncRefresh));
        }
        else
        {
          this.Refresh();
        }
      }
      catch { }
    }
  }
}
