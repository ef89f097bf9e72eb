/*
 * A WinForms panel that draws the sound-pressure simulation for the current device. It draws a
 * distance-scaled plot area with axis ticks, a color legend with an SPL scale, and an info line.
 * Simulations are stored per device address; Feed picks the current device from the first list
 * entry and triggers a repaint on the UI thread, and OnPaint asks that device's Simulation to
 * render. The mouse wheel zooms the plot or edits the SPL range, dragging the legend scale shifts
 * that range, right-click adds label points passed to every Simulation created by AddSimulation,
 * and pointer movement raises GraphChanged. RefreshGraphics repaints only when a resize, a
 * listener-line change or a simulation update request is pending.
 */
using Calderix.Focus.ListenerLines;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Calderix.Focus.Simulation
{
  class SimulationPanel : Panel
  {
    #region Private Fields
    private Button clearLabelsButton;
    private FocusBaseData currentFocusData;
    private Font infoFont;
    private SolidBrush textBlockBrush = new SolidBrush(Color.White);
    private SolidBrush textBrush = new SolidBrush(SystemColors.ControlText);
    private SolidBrush waitTextBrush = new SolidBrush(Color.Black);
    private Pen scalePen = new Pen(SystemColors.ControlText);
    private bool resized;
    private bool listenerLinesChanged;
    /// <summary>
    /// Keyed by GetDeviceAddr; because AddSimulation uses TryAdd, a second device with an already
    /// stored address does not replace the first.
    /// </summary>
    private ConcurrentDictionary<int, Simulation> simulations = new ConcurrentDictionary<int, Simulation>();
    private Rectangle simulationRectangle;
    private GraphMode graphMode;
    /// <summary>
    /// Label positions in meters, not pixels; this same stack instance is handed to each
    /// Simulation, so clearing it here affects all of them.
    /// </summary>
    private ConcurrentStack<PointF> labelPoints = new ConcurrentStack<PointF>();
    private List<ListenerLine> listenerLines;
    private const int DEFAULT_MAX_DISTANCE = 50;
    /// <summary>
    /// Meters spanned by the plot width; the zoom methods keep it between 1 and 1000.
    /// </summary>
    private float maxDistance = DEFAULT_MAX_DISTANCE;
    /// <summary>
    /// simSplMin/simSplMax are the committed range used for the color legend and rendering; the
    /// Edit copies are the live values drawn on the scale while dragging and are committed on mouse
    /// up.
    /// </summary>
    private float simSplMin = 80;
    private float simSplMax = 100;
    private float simSplMinEdit = 80;
    private float simSplMaxEdit = 100;
    private bool splScaleLocked;
    private float splScaleRef;
    private float maxSplChange;
    private float minSplChange;
    /// <summary>
    /// X is reset in OnSizeChanged; Y of 30 lines both areas up with the top of the plot.
    /// </summary>
    private Rectangle colorMapArea = new Rectangle(0, 30, 15, 200);
    private Rectangle scaleArea = new Rectangle(0, 30, 29, 200);
    #endregion

    #region Constructor
    public SimulationPanel(List<ListenerLine> listenerLines)
    {
      this.listenerLines = listenerLines;
      this.BackColor = SystemColors.Control;
      this.DoubleBuffered = true;
      this.infoFont = new Font(this.Font, FontStyle.Bold);
      this.clearLabelsButton = new Button();
      this.clearLabelsButton.Visible = false;
      this.clearLabelsButton.Parent = this;
      this.clearLabelsButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
      this.clearLabelsButton.Width = 55;
      // Uses the panel size at construction time; the bottom-right Anchor then keeps the button in
      // place as the panel resizes.
      this.clearLabelsButton.Top = this.Height - clearLabelsButton.Height - 28;
      this.clearLabelsButton.Left = this.Width - clearLabelsButton.Width - 2;
      this.clearLabelsButton.Text = "Clear";
      this.clearLabelsButton.Click += new EventHandler(clearLabelsButton_Click);
    }

    /// <summary>
    /// Hides the button, empties the shared label stack, and flags the current device's simulation
    /// for an update so the labels disappear on the next repaint.
    /// </summary>
    private void clearLabelsButton_Click(object sender, EventArgs e)
    {
      this.clearLabelsButton.Visible = false;
      labelPoints.Clear();
      if (this.currentFocusData == null) { return; }
      Simulation s = null;
      if (simulations.TryGetValue(currentFocusData.GetDeviceAddr(), out s))
      {
        if (s != null) { s.SetUpdateRequest(); }
        this.RefreshGraphics();
      }
    }

    #endregion

    public event GraphModeEvent GraphChanged;

    #region Protected Methods

    protected override void OnPaint(PaintEventArgs e)
    {
      // The plot leaves 35 px left and 30 px top, with 95 px of width and 60 px of height reserved
      // for scales and the legend; a 600x400 panel gives a 505x340 plot.
      simulationRectangle = new Rectangle();
      simulationRectangle.X = 35;
      simulationRectangle.Y = 30;
      simulationRectangle.Height = this.Height - 60;
      simulationRectangle.Width = this.Width - 95;

      // Below 101 px in either dimension only the background is painted.
      if (simulationRectangle.Height <= 100 || simulationRectangle.Width <= 100)
      {
        base.OnPaint(e);
        return;
      }

      Rectangle frameRectangle = new Rectangle(simulationRectangle.X - 1, simulationRectangle.Y - 1, simulationRectangle.Width + 1,
        simulationRectangle.Height + 1);

      base.OnPaint(e);
      drawInfo(e);
      drawScale(e, frameRectangle, simulationRectangle);
      drawSplLegend(e.Graphics);
      drawSplLegendScale(e.Graphics);
      drawSimulation(e, simulationRectangle);
    }

    float getScale()
    {
      // Pixels per meter: with a 505 px wide plot and the default 50 m this gives 10.1.
      return simulationRectangle.Width / maxDistance;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      if (simulationRectangle.Contains(e.Location))
      {
        // Coordinates are made relative to the plot with Y measured upward from its bottom edge.
        emitGraphChanged(GraphMode.Freq, new Point(e.Location.X - simulationRectangle.X, this.simulationRectangle.Height -
          (e.Location.Y - this.simulationRectangle.Y)));
      }
      else { emitGraphChanged(GraphMode.Spl, new Point()); }

      // lock change
      if (splScaleLocked)
      {
        // Moving up lowers e.Y, so deltaChange is positive and both bounds shift down by the same
        // amount, keeping the range width. For example, with 80..100 dB over 200 px (0.1 dB per
        // px), a 50 px upward drag gives 75..95.
        float deltaChange = splScaleRef - e.Y;
        float deltaValue = (simSplMaxEdit - simSplMinEdit) / scaleArea.Height * deltaChange;
        simSplMaxEdit = maxSplChange - deltaValue;
        simSplMinEdit = minSplChange - deltaValue;
        this.Refresh();
      }
    }

    /// <summary>
    /// Leaving the panel switches back to the SPL graph.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e)
    {
      emitGraphChanged(GraphMode.Spl, new Point());
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      if (scaleArea.Contains(e.Location))
      {
        // Starts a drag by remembering the start Y and the committed range that OnMouseMove
        // offsets from.
        this.splScaleRef = e.Y;
        this.splScaleLocked = true;
        this.maxSplChange = simSplMax;
        this.minSplChange = simSplMin;
      }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      if (splScaleLocked)
      {
        // Ends the drag by committing the edited range, so the color legend and rendering pick it
        // up.
        simSplMax = simSplMaxEdit;
        simSplMin = simSplMinEdit;
        splScaleLocked = false;
        this.Refresh();
      }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
      // Get focus
      if (e.Button == MouseButtons.Left) { this.Focus(); return; }

      // add label
      if (e.Button == MouseButtons.Right && simulationRectangle.Contains(e.Location) && this.currentFocusData != null)
      {
        Simulation s = null;
        if (simulations.TryGetValue(currentFocusData.GetDeviceAddr(), out s))
        {
          if (s != null)
          {
            // Pixel position converted to meters using that simulation's own Scale, with Y
            // measured from the plot bottom.
            PointF lp = new PointF(
              (e.Location.X - simulationRectangle.X) / s.Scale,
              (simulationRectangle.Height - (e.Location.Y - simulationRectangle.Y)) / s.Scale);
            this.labelPoints.Push(lp);
            s.SetUpdateRequest();
            clearLabelsButton.Visible = true;
            this.Focus();
          }
          this.RefreshGraphics();
        }
      }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
      // This covers the plot and the area left of it, below its top edge; the scale area starts 10
      // px right of the plot and does not overlap it.
      if (e.X < this.simulationRectangle.X + this.simulationRectangle.Width &&
        e.Y > this.simulationRectangle.Y)
      {
        // Wheel down (negative delta) zooms out by showing more meters; wheel up zooms in.
        if (e.Delta < 0) { incMaxDistance(); }
        else { decMaxDistance(); }
      }
      if (scaleArea.Contains(e.Location) && e.Button == MouseButtons.None)
      {
        // Wheel down widens the range by 2 dB; wheel up narrows it only while it is wider than 2
        // dB, so it never collapses. Both edited and committed values change at once.
        if (e.Delta < 0) 
        {
          simSplMaxEdit += 1;
          simSplMinEdit -= 1;
        }
        else if (simSplMaxEdit - simSplMinEdit > 2)
        {
          simSplMaxEdit -= 1;
          simSplMinEdit += 1;
        }
        simSplMax = simSplMaxEdit;
        simSplMin = simSplMinEdit;
        this.Refresh();
      }
    }

    void incMaxDistance()
    {
      float l = this.maxDistance;
      // Each step is 20 %: 50 m becomes 60 m, then 72 m, capped at 1000.
      l = l * 1.2f;
      if (l > 1000) { l = 1000; }
      this.maxDistance = l;
      this.Refresh();
    }

    void decMaxDistance()
    {
      float l = this.maxDistance;
      // Dividing by 1.2 reverses one increase step, with a floor of 1 m.
      l = l / 1.2f;
      if (l < 1) { l = 1; }
      this.maxDistance = l;
      this.Refresh();
    }


    void emitGraphChanged(GraphMode graphMode, Point location)
    {
      if (GraphChanged != null)
      {
        // SPL mode is reported only on a change of mode, while Freq is reported on every move so
        // listeners receive each new location.
        if (this.graphMode != graphMode || graphMode == GraphMode.Freq)
        {
          this.graphMode = graphMode;
          GraphChanged(new GraphModeEventArgs(graphMode, location));
        }
      }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
      base.OnSizeChanged(e);
      this.colorMapArea.X = this.Width - 20;
      this.scaleArea.X = this.Width - 50;
      // The flag is consumed and cleared by RefreshGraphics.
      this.resized = true;
    }

    #endregion

    #region Draw

    private void drawSplLegend(Graphics g)
    {
      using Pen pen = new Pen(Color.Black);
      // Draws one line per pixel row from the maximum at the top to the minimum at the bottom; 20
      // dB over 200 rows is 0.1 dB per row, and the loop draws Height + 1 rows.
      float splStep = (simSplMax - simSplMin) / colorMapArea.Height;
      float spl = simSplMax;

      for (int n = 0; n <= colorMapArea.Height; n++)
      {
        pen.Color = Simulation.GetColor(simSplMin, simSplMax, spl);
        g.DrawLine(pen, colorMapArea.X, colorMapArea.Y + n,
          colorMapArea.X + colorMapArea.Width, colorMapArea.Y + n);
        spl -= splStep;
      }
    }

    private void drawSplLegendScale(Graphics g)
    {
      int tickMarkLength = 5;
      // Ticks use the edited range, so the scale follows a drag live while the colors keep the
      // committed range until release.
      foreach (ScaleSet set in Simulation.GetSplScaleSet(simSplMinEdit, simSplMaxEdit, scaleArea.Height))
      {
        float pos = scaleArea.Y + set.Pos;
        g.DrawLine(scalePen, scaleArea.X + scaleArea.Width - tickMarkLength, pos,
          scaleArea.X + scaleArea.Width, pos);
        g.DrawString(set.Label, this.Font, textBrush, scaleArea.X, pos - TextRenderer.MeasureText(set.Label, this.Font).Height / 2f);
      }
    }

    private void drawInfo(PaintEventArgs e)
    {
      // Read once, because Feed may clear it from another thread while this paints.
      FocusBaseData focusData = this.currentFocusData;
      if (focusData != null)
      {
        e.Graphics.DrawString(focusData.ToString(), infoFont, textBrush, 40, 10);
      }
    }

    private void drawScale(PaintEventArgs e, Rectangle frameRectangle, Rectangle simulationRectangle)
    {
      if (getScale() <= 0)
      {
        return;
      }
      e.Graphics.DrawRectangle(scalePen, frameRectangle);

      // Y-axis scale
      ScaleSet[] yScaleArray = Simulation.GetDistanceScaleSet(maxDistance / simulationRectangle.Width *
        simulationRectangle.Height, simulationRectangle.Height);
      // X-axis scale
      ScaleSet[] xScaleArray = Simulation.GetDistanceScaleSet(maxDistance, simulationRectangle.Width);


      // Draw scale and labels

      foreach (ScaleSet set in yScaleArray)
      {
        // Tick positions are measured up from the frame bottom, and ticks above the frame top are
        // skipped.
        float pos = frameRectangle.Y + frameRectangle.Height - set.Pos;
        if (pos >= frameRectangle.Y)
        {
          e.Graphics.DrawLine(scalePen, frameRectangle.X - 5,
            pos, frameRectangle.X, pos);
          e.Graphics.DrawString(set.Label, this.Font, textBrush, 5,
            pos - TextRenderer.MeasureText(set.Label, this.Font).Height / 2f);
        }
      }
      e.Graphics.DrawString("Z [m]", this.Font, textBrush, 5, 10);

      int y = frameRectangle.Y + frameRectangle.Height;
      foreach (ScaleSet set in xScaleArray)
      {
        float pos = frameRectangle.X + set.Pos;
        e.Graphics.DrawLine(scalePen, pos, y, pos, y + 5);
        Size size = TextRenderer.MeasureText(set.Label, this.Font);
        e.Graphics.DrawString(set.Label, this.Font, textBrush, pos - size.Width / 2f + 2,
          y + 5 + 5);
      }
      e.Graphics.DrawString("X [m]", this.Font, textBrush, frameRectangle.X + frameRectangle.Width + 15,
          y + 5 + 5);
    }

    private void drawSimulation(PaintEventArgs e, Rectangle simulationRectangle)
    {
      float scale = getScale();
      if (scale <= 0)
      {
        return;
      }
      // Read once, for the same reason as in drawInfo.
      FocusBaseData focusData = this.currentFocusData;
      if (focusData != null)
      {
        Simulation simulation = null;
        if (simulations.TryGetValue(focusData.GetDeviceAddr(), out simulation))
        {
          // When Render returns false, the wait message is drawn over the plot.
          if (!simulation.Render(e.Graphics, simulationRectangle, scale, simSplMin, simSplMax))
          {
            drawWait(e, simulationRectangle);
          }
        }
      }
    }

    private void drawWait(PaintEventArgs e, Rectangle simulationRectangle)
    {
      string isRenderingText = "Please wait...";
      Size textSize = TextRenderer.MeasureText(isRenderingText, this.Font);

      // The message is centered in the plot and backed by a white box with 3 px padding.
      int xpos = simulationRectangle.Left + (simulationRectangle.Width - textSize.Width) / 2;
      int ypos = simulationRectangle.Top + (simulationRectangle.Height - textSize.Height) / 2;
      e.Graphics.FillRectangle(textBlockBrush, xpos - 3, ypos - 3, textSize.Width + 6, textSize.Height + 6);
      e.Graphics.DrawString(isRenderingText, this.Font, waitTextBrush, xpos, ypos);
    }

    #endregion

    #region Public Methods

    private delegate void AsyncRefreshDelegate();
    #endregion

    public Simulation AddSimulation(FocusBaseData device)
    {
      // The newly created instance is returned whether or not TryAdd stored it.
      Simulation simulation = new Simulation(device, this.listenerLines, this.labelPoints);
      this.simulations.TryAdd(device.GetDeviceAddr(), simulation);
      return simulation;
    }

    public void Feed(List<FocusBaseData> list)
    {
      // Only the first entry becomes current; an empty list clears the current device. The list
      // itself must not be null.
      if (list.Count > 0)
      {
        this.currentFocusData = list[0];
      }
      else
      {
        this.currentFocusData = null;
      }

      this.asyncRefresh();
    }

    #region Private Methods

    private void asyncRefresh()
    {
      try
      {
        // A call from another thread re-posts this method to the UI thread with BeginInvoke, where
        // it then calls Refresh.
        if (this.InvokeRequired)
        {
          AsyncRefreshDelegate asyncDelegate = new AsyncRefreshDelegate(asyncRefresh);
          this.BeginInvoke(asyncDelegate);
        }
        else
        {
          this.Refresh();
        }
      }
      catch { }
    }

    internal void ListenerLinesChanged()
    {
      // Only sets a flag; the repaint waits for the next RefreshGraphics call.
      this.listenerLinesChanged = true;
    }

    internal ListenerLine[] GetListenerLineArray()
    {
      // Returns a snapshot copy, so later changes to the list do not affect the returned array.
      return this.listenerLines.ToArray();
    }

    internal void RefreshGraphics()
    {
      bool repaint = false;
      // The resize and listener-line flags are cleared as they are read, while UpdateRequest is
      // only read here.
      if (this.resized)
      {
        repaint = true;
        this.resized = false;
      }
      if (this.listenerLinesChanged)
      {
        repaint = true;
        this.listenerLinesChanged = false;
      }
      if (this.currentFocusData != null)
      {
        Simulation simulation = null;
        if (this.simulations.TryGetValue(this.currentFocusData.GetDeviceAddr(), out simulation))
        {
          if (simulation.UpdateRequest) { repaint = true; }
        }
      }
      if (repaint) { this.Refresh(); }
    }

    internal void Remove(int deviceAddr)
    {
      // A missing address is ignored.
      this.simulations.TryRemove(deviceAddr, out _);
    }
    #endregion
  }
}
