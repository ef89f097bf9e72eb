/*
 * Computes a sound pressure level field for a loudspeaker line array and paints it as a colour map
 * with overlays. It also draws SPL graphs, either along listener lines or over frequency at one
 * point. The constructor copies geometry from the device's LineDataSet and subscribes to parameter
 * and calculation events, which update fields and set dirty flags. Render, called on each paint,
 * turns those flags and any new scale or SPL range into a request that re-arms a one-shot timer.
 * The timer starts a background thread that rebuilds the source points through initCalcSpl and
 * fills simulationBuffer, and a later Render swaps that bitmap in. calcSpl serves the map, the
 * graphs and the labels, and reads the source-point arrays guarded by simPointsLock.
 */
using Calderix.Communication.Types;
using Calderix.Focus.Line;
using Calderix.Focus.ListenerLines;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Calderix.Focus.Simulation
{
    /// <summary>
    /// State here is shared between the UI thread (Render, RenderGraph, labels), the timer callback
    /// and the background render thread.
    /// </summary>
    internal class Simulation
    {
        /// <summary>
        /// Default lower and upper SPL of the colour map; Render overwrites simSplMin and simSplMax
        /// with the caller's range on every call.
        /// </summary>
        public const int DEFAULT_SIM_SPL_MIN = 80;           // Simulation minimum spl
        public const int DEFAULT_SIM_SPL_MAX = 100;          // Simulation maximum spl

        /// <summary>
        /// Edge length in screen pixels of one computed map cell: a 400 x 300 area is computed as a
        /// 101 x 76 grid and drawn four times enlarged.
        /// </summary>
        private const int FINAL_SIM_RESOLUTION = 4;          // bigger is faster

        /// <summary>
        /// Used by the map, the graphs and the labels until a CalculatedSimulationFrequency
        /// parameter supplies a value.
        /// </summary>
        public const int DEFAULT_SIM_FREQ = 1800;            // Hz

        /// <summary>
        /// Quiet period before a background render starts; each new request within it pushes the
        /// start back.
        /// </summary>
        private const int THREAD_START_DELAY = 200;         // ms
        
        /// <summary>
        /// Bounds for the number of point sources modelled per speaker in initCalcSpl.
        /// </summary>
        private const int MIN_POINTS_PER_SPEAKER = 1;
        private const int MAX_POINTS_PER_SPEAKER = 15;

        /// <summary>
        /// Created disabled; resetThreadTimer arms it for a single shot that calls startThread.
        /// </summary>
        private System.Threading.Timer startThreadTimer;

        private float simSplMin = DEFAULT_SIM_SPL_MIN;
        private float simSplMax = DEFAULT_SIM_SPL_MAX;

        private Font font;

        private SolidBrush backColorBrush = new SolidBrush(Color.Black);
        private SolidBrush lineColorBrush = new SolidBrush(Color.White);
        private Pen listenerLinePen = new Pen(Color.White);
        private Pen customListenerLinePen = new Pen(Color.White, 2);
        private Pen customSelectedListenerLinePen = new Pen(Color.White, 4);
        private Pen splLinePen = new Pen(Color.Yellow, 2);
        private Pen selectedSplLinePen = new Pen(Color.Yellow, 4);
        private Pen freqLinePen = new Pen(Color.Red, 2);
        private Pen scaleLinePen = new Pen(Color.FromArgb(128, 128, 128, 128));
        private SolidBrush textBrush = new SolidBrush(Color.Black);
        private SolidBrush labelBrush = new SolidBrush(Color.FromArgb(240, 255, 255, 255));

        /// <summary>
        /// Set only when the line data set has positive width, height and speaker count; without it
        /// Render paints nothing but still returns readyFlag.
        /// </summary>
        private bool init;
        /// <summary>
        /// Tells the caller a repaint is due; Render clears it, while the event handlers,
        /// SetUpdateRequest and the finished background render set it.
        /// </summary>
        private bool updateRequest = true;
        /// <summary>
        /// Tells the caller the graph must be redrawn; RenderGraph clears it.
        /// </summary>
        private bool updateGraphRequest = true;
        /// <summary>
        /// Forces a new background simulation at the next Render; set by parameter and calculation
        /// changes and by a new SPL range.
        /// </summary>
        private bool changed = true;
        /// <summary>
        /// Screen pixels per metre of line data set coordinates, taken from the last Render call;
        /// zero until then, which makes the graph methods return empty bitmaps.
        /// </summary>
        private float scale;

        /// <summary>
        /// X and Y are the cabinet origin from the device parameters; Width and Height come from
        /// the line data set.
        /// </summary>
        private RectangleF dimensions;
        private float preAngle;

        /// <summary>
        /// Serializes timer callbacks so two render threads are not started at once.
        /// </summary>
        private object simulationThreadLock = new object();
        // Held while the background render rebuilds the source points and while the UI thread
        // reads them for the graph and the labels.
        private object simPointsLock = new object();
        private int speakerCount;

        /// <summary>
        /// The bitmap Render shows; replaced when the area is resized or when a finished simulation
        /// is swapped in.
        /// </summary>
        private Bitmap graphicsBuffer;
        /// <summary>
        /// Written by the background render and handed over to graphicsBuffer by Render once
        /// readyFlag is set.
        /// </summary>
        private Bitmap simulationBuffer;

        private Thread simulationThread;

        LineDataSet lineDataSet;
        /// <summary>
        /// Set by the background render when simulationBuffer is complete; cleared whenever a new
        /// simulation is requested.
        /// </summary>
        private bool readyFlag = false;
        /// <summary>
        /// Source point coordinates, gains and delays, filled by initSimPoints from index 1 up to
        /// numSimPos; calcSpl loops over the same range.
        /// </summary>
        private double[] simPosY;
        private double[] simPosX;
        private double[] simPosGain;
        private double[] simPosDelay;
        /// <summary>
        /// Point sources per active speaker, 1 to 15 after initCalcSpl; calcSpl divides by its
        /// square.
        /// </summary>
        private int numPointsPerSpeaker = 0;
        private int numSimPos = 0;

        private bool upSideDown = false;
        private int simFreq = DEFAULT_SIM_FREQ;

        private FocusBaseData device;

        /// <summary>
        /// Label positions in metres, shared with the caller that adds them; read here only through
        /// a snapshot.
        /// </summary>
        private ConcurrentStack<PointF> labelPoints;
        private List<ListenerLine> listenerLines;

        /// <summary>
        /// Area captured by the latest Render request and passed to the render thread when the
        /// timer fires.
        /// </summary>
        private Rectangle renderNewSimulationRectangle;

        /// <summary>
        /// Spl simulation
        /// </summary>
        /// <param name="device"></param>
        public Simulation(FocusBaseData device, List<ListenerLines.ListenerLine> listenerLines, ConcurrentStack<PointF> labelPoints)
        {
            // Everything that depends on the line data set is set up only when the device has one;
            // otherwise init stays false and Render draws nothing. Parameters are connected in
            // either case.
            this.device = device;
            font = new Font("Microsoft Sans Serif", 11.0f, FontStyle.Regular, GraphicsUnit.Pixel, 0);

            this.listenerLines = listenerLines;

            this.labelPoints = labelPoints;
            
            if (device.LineDataSet != null)
            {
                lineDataSet = device.LineDataSet;

                dimensions.Width = device.LineDataSet.Width;
                dimensions.Height = device.LineDataSet.Height;

                speakerCount = device.LineDataSet.SpeakerCount;

                // Fixed capacity of the source-point arrays; with at most 15 points per speaker,
                // starting at index 1, they hold the points of up to 133 active speakers.
                int maxNumSimPos = 2000;

                simPosY = new double[maxNumSimPos];
                simPosX = new double[maxNumSimPos];
                simPosGain = new double[maxNumSimPos];
                simPosDelay = new double[maxNumSimPos];

                // A recalculation on the device only marks the simulation as changed; the next
                // Render schedules the new render.
                device.CalculationChanged += device_CalculationChanged;

                if (dimensions.Height > 0 && dimensions.Width > 0 && speakerCount > 0)
                {
                    init = true;
                }
            }

            // Reads the current parameter values so position, angle, orientation and frequency are
            // set before the first render.
            connectData();

            // Due time and period of -1 keep the timer from firing until resetThreadTimer arms it.
            startThreadTimer = new System.Threading.Timer(startThread, null, -1, -1);
        }

        public int SpeakerCount
        {
            get { return speakerCount; }
        }

        public bool UpdateRequest
        {
            get { return updateRequest; }
        }

        public bool UpdateGraphRequest
        {
            get { return updateGraphRequest; }
        }

        internal void SetUpdateRequest()
        {
            updateRequest = true;
        }

        /// <summary>
        /// Calculating the screenshot with the new simulation (until it's ready),
        /// than showing that new simulation immediatly
        /// </summary>
        private void resetThreadTimer()
        {
            // Restarting the countdown on every call means a burst of requests starts one render
            // 200 ms after the last of them.
            startThreadTimer.Change(THREAD_START_DELAY, Timeout.Infinite);
        }

        private void startThread(object state)
        {
            // Runs on a timer thread. An unfinished render thread is aborted before a new one
            // starts with the latest requested area.
            lock (simulationThreadLock)
            {
                if (simulationThread != null)
                    simulationThread.Abort();

                simulationThread = new Thread(new ParameterizedThreadStart(renderSimulation));
                simulationThread.IsBackground = true;
                simulationThread.Start(renderNewSimulationRectangle);
            }
        }

        /// <summary>
        /// draws the visible listener lines, or a straight line at 1.8m if there are none
        /// </summary>
        /// <param name="overlay"></param>
        /// <param name="simulationRectangle"></param>
        private void drawListenerLines(Graphics overlay, Rectangle simulationRectangle)
        {
            // Screen y grows downward, so heights are flipped: with a 300 px high area and a scale
            // of 50, the default 1.8 m line sits at y = 300 - 90 = 210.
            if (listenerLines.Count == 0)
            {
                overlay.DrawLine(listenerLinePen, 0, simulationRectangle.Height - (1.8f * scale),
                                                  simulationRectangle.Width, simulationRectangle.Height - (1.8f * scale));

                return;
            }
                
            // The loop works on a copy of the list; only visible lines are drawn, and selected
            // ones use the wider pen.
            var newListenerLines = listenerLines.ToArray();
            overlay.SmoothingMode = SmoothingMode.AntiAlias;
            for (int i = newListenerLines.Length - 1; i >= 0; i--)
            {
                ListenerLine l = newListenerLines[i];

                Pen p = customListenerLinePen;
                if (l.Selected)
                    p = customSelectedListenerLinePen;

                if (l.Visible)
                    overlay.DrawLine(p, l.X1 * scale, simulationRectangle.Height - l.Z1 * scale,
                                              l.X2 * scale, simulationRectangle.Height - l.Z2 * scale);
            }
            overlay.SmoothingMode = SmoothingMode.Default;
        }

        /// <summary>
        /// Shows all labels that were marked with labelTool
        /// </summary>
        /// <param name="g"></param>
        /// <param name="simulationRectangle"></param>
        private void drawLabels(Graphics g, Rectangle simulationRectangle)
        {
            if (labelPoints.Count == 0)
                return;

            // The stack snapshot lists the newest label first, so walking it from the end draws
            // the oldest first and leaves the newest on top.
            var points = labelPoints.ToArray();
            for (int i = points.Length - 1; i >= 0; i--)
            {
                PointF point = points[i];
                double spl;
                // Label positions are in metres; multiplying by scale and handing scale back to
                // calcSpl with pixel size 1 converts them back. The lock keeps the background
                // render from rebuilding the source points during the calculation.
                lock (simPointsLock)
                    spl = calcSpl(simFreq, point.X * scale, point.Y * scale, 1, scale);

                // One decimal place, e.g. 93.4.
                string value = string.Format("{0:0.0}", spl);
                PointF drawPoint = new PointF(point.X * scale, simulationRectangle.Height - (point.Y * scale));

                drawLabel(g, drawPoint, value);
            }
        }

        /// <summary>
        /// Draws a speech-bubble label whose arrow tip is at location: a box centred horizontally
        /// above a 6 px arrow. With location (100, 200) and text measuring 30 x 13 px, the box
        /// spans x 84 to 116 and y 180 to 194, and the text starts at (85, 182).
        /// </summary>
        private void drawLabel(Graphics g, PointF location, string value)
        {
            SizeF size = g.MeasureString(value, font);

            PointF[] points = new PointF[7];

            float d = 6; // height of the indicator arrow
            float w = 1; // border width of label

            points[0].X = location.X;
            points[0].Y = location.Y;

            points[1].X = location.X + d;
            points[1].Y = location.Y - d;

            points[2].X = location.X + size.Width / 2 + w;
            points[2].Y = location.Y - d;

            points[3].X = location.X + size.Width / 2 + w;
            points[3].Y = location.Y - w - size.Height - d;

            points[4].X = location.X - w - size.Width / 2;
            points[4].Y = location.Y - w - size.Height - d;

            points[5].X = location.X - w - size.Width / 2;
            points[5].Y = location.Y - d;

            points[6].X = location.X - d;
            points[6].Y = location.Y - d;

            g.FillPolygon(labelBrush, points);

            g.DrawString(value, font, textBrush, location.X - size.Width / 2, location.Y - size.Height - d + 2 - w);
        }

        public float Scale
        {
            get { return scale; }
        }

        #region data 
        private void connectData()
        {
            // Only the cabinet position, the pre-angle, the simulation frequency and the channel 1
            // function flags are followed; each followed parameter is applied once now and again
            // whenever it reports new data.
            foreach ( Calderix.Communication.Types.LineFocusParameters parameter in device.Parameters )
            {
                bool connect = false;

                switch (parameter.FunctionIndex)
                {
                    case LineFocusFunctions.CalculatedDimensionsX:    // dim x
                        connect = true;
                        break;

                    case LineFocusFunctions.CalculatedDimensionsY:    // dim y
                        connect = true;
                        break;

                    case LineFocusFunctions.CalculatedPreAngle: // preangle
                        connect = true;
                        break;

                    case LineFocusFunctions.CalculatedFunctionFlags:
                        if (parameter.Channel == 1)   // group flags contains upsidedown
                            connect = true;
                        break;

                    case LineFocusFunctions.CalculatedSimulationFrequency:
                        connect = true;
                        break;

                    case LineFocusFunctions.OutputPortA: break;
                    case LineFocusFunctions.OutputPortB: break;
                }


                if (connect)
                {
                    updateFromParameter(parameter);

                    parameter.NewData += parameter_NewData;
                }
            }
        }

        private void device_CalculationChanged(object sender, EventArgs e)
        {
            // Unlike a parameter update this does not set updateGraphRequest; the graph is flagged
            // once the background render has rebuilt the source points.
            updateRequest = true;
            changed = true;
        }

        private void parameter_NewData(object sender, EventArgs e)
        {
            // Senders that are not LineFocusParameters are ignored.
            LineFocusParameters parameter = sender as LineFocusParameters;
            if (parameter != null)
                updateFromParameter(parameter);
        }

        private void updateFromParameter(LineFocusParameters parameter)
        {
            bool update = false;
            switch (parameter.FunctionIndex)
            {
                case LineFocusFunctions.CalculatedDimensionsX:    // dim x
                    dimensions.X = (float)parameter.Value;
                    update = true;
                    break;

                case LineFocusFunctions.CalculatedDimensionsY:    // dim y
                    dimensions.Y = (float)parameter.Value;
                    update = true;
                    break;

                case LineFocusFunctions.CalculatedPreAngle: // preangle
                    preAngle = (float)parameter.Value;
                    update = true;
                    break;

                case LineFocusFunctions.CalculatedFunctionFlags:
                    // The flags only trigger a re-render when the orientation really flips; the
                    // other cases re-render on every report, even when the value is unchanged.
                    bool newUpsidedown = (parameter.Flags & 0x04) == 0x04;    // UPSIDEDOWN flag ?
                    if (newUpsidedown != upSideDown)
                    {
                        upSideDown = newUpsidedown;
                        update = true;
                    }
                    break;

                case LineFocusFunctions.CalculatedSimulationFrequency:    // simulation frequency
                    simFreq = (int)parameter.Value;
                    update = true;
                    break;

                case LineFocusFunctions.OutputPortA: break;
                case LineFocusFunctions.OutputPortB: break;
            }

            // All three flags are set so that both the map and the graph are redone.
            if (update)
            {
                updateRequest = true;
                updateGraphRequest = true;
                changed = true;
            }
        }
        #endregion

        internal void RenderGraph(Graphics g, Rectangle graphRectangle, float minSpl, float maxSpl, GraphMode graphMode, Point freqLocation)
        {
            // For an empty area nothing is drawn and updateGraphRequest stays set.
            if (graphRectangle.Width < 1 || graphRectangle.Height < 1)
                return;
            
            updateGraphRequest = false;
            Bitmap bitmap = null;

            // Both graphs call calcSpl, so they are built under the lock to see one consistent set
            // of source points.
            lock (simPointsLock)
            {
                switch (graphMode)
                {
                    case GraphMode.Freq:
                        bitmap = getFreqGraph(graphRectangle, minSpl, maxSpl, freqLocation);
                        break;
                    case GraphMode.Spl:
                        bitmap = getSplGraph(graphRectangle, minSpl, maxSpl);
                        break;
                }
            }

            if (bitmap != null)
            {
                g.DrawImage(bitmap, graphRectangle.X, graphRectangle.Y);
                bitmap.Dispose();
            }
        }

        private Bitmap getSplGraph(Rectangle graphRectangle, float minSpl, float maxSpl)
        {
            // SPL maps to y as H - (spl - minSpl) / delta * H; with an 80 to 100 range and a 200
            // px high graph, 95 dB lands at y = 50. While scale is still zero, the bitmap is
            // returned transparent and empty.
            float delta = maxSpl - minSpl;
            Bitmap bitmap = new Bitmap(graphRectangle.Width, graphRectangle.Height);
            using Graphics g = Graphics.FromImage(bitmap);
            
            if (scale == 0)
                return bitmap;

            g.Clear(Color.Black);
            drawSplLines(g, graphRectangle, minSpl, maxSpl);

            // maxDistance is the graph width in metres, so each vertical grid line marks a whole
            // distance step; its position is moved one pixel left.
            foreach (var set in GetDistanceScaleSet(graphRectangle.Width / scale, graphRectangle.Width))
            {
                float x = set.Pos - 1;
                g.DrawLine(scaleLinePen, x, 0, x, graphRectangle.Height);
            }

            // no listener lines? draw straight line at 1.8m
            if (listenerLines.Count == 0)
            {
                // Without listener lines the curve follows the default 1.8 m height, with one
                // point per pixel column from x = 0.
                int numDrawPoints = graphRectangle.Width;
                PointF[] points = new PointF[numDrawPoints];

                for (int x = 0; x < numDrawPoints; x++)
                {
                    float spl = (float)calcSpl(simFreq, x, 1.8f * scale, 1, scale);
                    float y = graphRectangle.Height - (spl - minSpl) / delta * graphRectangle.Height;
                    points[x] = new PointF(x, y);
                }

                g.SmoothingMode = SmoothingMode.AntiAlias;
                try 
                {
                    g.DrawCurve(splLinePen, points);
                }
                catch {}
                g.SmoothingMode = SmoothingMode.Default;
            }
            // goes along the listenerLines
            else
            {
                var newListenerLines = listenerLines.ToArray();

                g.SmoothingMode = SmoothingMode.AntiAlias;
                for (int i = newListenerLines.Length - 1; i >= 0; i--)
                {
                    ListenerLine l = newListenerLines[i];
                    if (!l.Visible)
                        continue;

                    float x1 = l.X1 * scale;
                    float z1 = l.Z1 * scale;

                    // One point per pixel along the line's horizontal extent, e.g. X1 = 2 and X2 =
                    // 12 at scale 20 give 200 points.
                    int numDrawPoints = (int)Math.Round((l.X2 - l.X1) * scale);
                    PointF[] points = new PointF[numDrawPoints];

                    // Slope of the line; since x and z use the same scale, each pixel step in x
                    // moves the height by m pixels.
                    float m = (l.Z1 - l.Z2) / (l.X1 - l.X2) ;
                    for (int i2 = 0; i2 < numDrawPoints; i2++)
                    {
                        float spl = (float)calcSpl(simFreq, x1 + i2, z1 + (i2 * m), 1, scale);
                        float y = graphRectangle.Height - (spl - minSpl) / delta * graphRectangle.Height;
                        points[i2] = new PointF(x1 + i2, y);
                    }
                    Pen p = splLinePen;
                    if (l.Selected)
                        p = selectedSplLinePen;
                    try 
                    {
                        g.DrawCurve(p, points);
                    }
                    catch {}
                }
                g.SmoothingMode = SmoothingMode.Default;
            }

            return bitmap;
        }

        private Bitmap getFreqGraph(Rectangle graphRectangle, float minSpl, float maxSpl, Point freqLocation)
        {
            // Frequency runs logarithmically from 80 Hz at the left edge towards 10 kHz at the
            // right; SPL uses the same vertical mapping as the SPL graph.
            float delta = maxSpl - minSpl;
            Bitmap bitmap = new Bitmap(graphRectangle.Width, graphRectangle.Height);
            using Graphics g = Graphics.FromImage(bitmap);
                
            if (scale == 0)
                return bitmap;

            g.Clear(Color.Black);
            drawSplLines(g, graphRectangle, minSpl, maxSpl);

                //logarithmische frequenzskalierung:
                //Die Pixelposition des Frequenzwertes f im Frequenzanzeigebereich des Graphen (graphminx ...
                //graphmaxx) berechnet sich wie folgt : Pix(f) = graphwidth*(log(f)-log(graphminx))/
                //(log(graphmaxx)-log(graphminx)).
                //Die inverse Funktion lautet : f=graphminx*10^(pixx/graphwidth*(log(graphmaxx)-log(graphminx))).
            double graphMinX = 80;
            double graphMaxX = 10000;
            int xPix;
            int offY = graphRectangle.Y + graphRectangle.Height;

            // Grid lines are placed at 1 to 9 times each decade from 10 Hz up. Those below 80 Hz
            // give a negative position and are skipped, and those above 10 kHz fall outside the
            // bitmap. At 500 px width, 1 kHz lands at column 261.
            for (int i = 1; i < 10; i++)
            {
                xPix = Utpxlog(10 * i, graphRectangle.Width, graphMinX, graphMaxX);
                if (xPix > 0)
                    g.DrawLine(scaleLinePen, xPix, 0, xPix, offY);

                xPix = Utpxlog(100 * i, graphRectangle.Width, graphMinX, graphMaxX);
                if (xPix > 0)
                    g.DrawLine(scaleLinePen, xPix, 0, xPix, offY);

                xPix = Utpxlog(1000 * i, graphRectangle.Width, graphMinX, graphMaxX);
                if (xPix > 0)
                    g.DrawLine(scaleLinePen, xPix, 0, xPix, offY);

                xPix = Utpxlog(10000 * i, graphRectangle.Width, graphMinX, graphMaxX);
                if (xPix > 0)
                    g.DrawLine(scaleLinePen, xPix, 0, xPix, offY);
            }
                
            int numDrawPoints = graphRectangle.Width;
            PointF[] points = new PointF[numDrawPoints];

            // Column i shows 80 * 10^(i * graphLogStep) Hz; at 500 px, column 250 is about 894 Hz
            // and the last column stays just below 10 kHz, at about 9904 Hz.
            double graphLogStep = (Math.Log10(graphMaxX) - Math.Log10(graphMinX)) / graphRectangle.Width;
            int freq = 0;
            for (int i = 0; i < numDrawPoints; i++)
            {
                 freq = (int)(graphMinX * Math.Pow(10, i * graphLogStep));
                 // freqLocation is passed straight to calcSpl with pixel size 1, so it must be in
                 // the simulation's pixel frame, with y counted up from the bottom edge.
                 float spl = (float)calcSpl(freq, freqLocation.X, freqLocation.Y, 1, scale);
                 float y = graphRectangle.Height - (spl - minSpl) / delta * graphRectangle.Height;
                 points[i] = new PointF(i, y);
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            try
            {
                g.DrawCurve(freqLinePen, points);
            }
            catch { }

            return bitmap;
        }

        /// <summary>
        /// Inverse of the column-to-frequency mapping, truncated to whole pixels. Invalid input
        /// returns 0, which the callers' xPix &gt; 0 test skips.
        /// </summary>
        public static int Utpxlog(double value, int maxpix, double min, double max)
        {
            if (maxpix == 0 || min <= 0 || max <= 0 || value <= 0)
                return 0;

            double ret = Math.Log10(value) - Math.Log10(min);
            double div = Math.Log10(max) - Math.Log10(min);
            ret = maxpix * ret / div;
            return (int)ret;
        }

        /// <summary>
        /// Horizontal grid lines at the SPL steps from GetSplScaleSet, across the full graph width.
        /// </summary>
        private void drawSplLines(Graphics g, Rectangle graphRectangle, float minSpl, float maxSpl)
        {
            foreach (var set in GetSplScaleSet(minSpl, maxSpl, graphRectangle.Height))
            {
                g.DrawLine(scaleLinePen, 0, set.Pos, graphRectangle.Width, set.Pos);
            }
        }

        /// <summary>
        /// Called on each paint. Returns whether the latest simulation has finished; while one is
        /// pending, the previous map stays on screen, stretched to the current area, under freshly
        /// drawn overlays.
        /// </summary>
        internal bool Render(Graphics g, Rectangle simulationRectangle, float scale, float simSplMin, float simSplMax)
        {
            if (simulationRectangle.Width < 1 || simulationRectangle.Height < 1)
                return false;

            updateRequest = false;

            bool newRequest = false;

            bool draw = true;

            // The colours are baked in by the render thread, so a new SPL range needs a full new
            // simulation.
            if (this.simSplMin != simSplMin || this.simSplMax != simSplMax)
            {
                this.simSplMin = simSplMin;
                this.simSplMax = simSplMax;
                changed = true;
            }
            
            if (changed)
            {
                changed = false;
                newRequest = true;
            }

            // A new scale changes every pixel's position in metres, so both the map and the graph
            // are redone.
            if (this.scale != scale)
            {
                this.scale = scale;
                newRequest = true;
                updateGraphRequest = true;
            }

            if (init)
            {
                // need to rerender if resized
                if (graphicsBuffer != null && (simulationRectangle.Width != graphicsBuffer.Width || simulationRectangle.Height != graphicsBuffer.Height))
                {
                    // A resized area discards the shown bitmap, which also forces a new simulation
                    // below.
                    graphicsBuffer.Dispose();
                    graphicsBuffer = null;
                }

                // create a new bitmap
                if (graphicsBuffer == null)
                {
                    // The fresh buffer is black, and labels are skipped on this paint because no
                    // simulation result exists for this size yet.
                    newRequest = true;

                    graphicsBuffer = new Bitmap(simulationRectangle.Width, simulationRectangle.Height);

                    using Graphics bufferGraphics = Graphics.FromImage(graphicsBuffer);
                    bufferGraphics.Clear(Color.Black);
                    draw = false;
                }

                // a new simulation is needed
                if (newRequest)
                {
                    // The area is stored for the render thread and readyFlag is cleared, so a
                    // finished older result is not swapped in.
                    renderNewSimulationRectangle = simulationRectangle;
                    readyFlag = false;
                    resetThreadTimer();
                }
                // the simulation is ready and in the buffer
                else if (simulationBuffer != null && readyFlag)
                {
                    // Ownership of the finished bitmap moves to graphicsBuffer, and the old one is
                    // released. Nulling simulationBuffer stops it being swapped in twice.
                    graphicsBuffer.Dispose();
                    graphicsBuffer = simulationBuffer;
                    simulationBuffer = null;
                }

                // draws image of graphicsBuffer
                g.DrawImage(graphicsBuffer, simulationRectangle);

                // creates an overlay bitmap with the measures, lines, labels
                using Bitmap overlay = new Bitmap(simulationRectangle.Width, simulationRectangle.Height);
                using Graphics g2 = Graphics.FromImage(overlay);
                // The overlay is redrawn on every paint, so the cabinet, listener lines and labels
                // follow edits without waiting for the background render.
                drawCabinet(g2, simulationRectangle);
                drawListenerLines(g2, simulationRectangle);
                if (draw)
                    drawLabels(g2, simulationRectangle);
                g.DrawImage(overlay, simulationRectangle.X, simulationRectangle.Y);
            }

            return readyFlag;
        }

        /// <summary>
        /// Rendering new simulation to "simulationBuffer"
        /// </summary>
        /// <param name="param"></param>
        private void renderSimulation(object param)
        {
            // Runs on the background thread. It reads simFreq, the SPL range and scale from the
            // fields at this moment, not as they were when the render was requested.
            readyFlag = false;

            int simPixSize = FINAL_SIM_RESOLUTION;

            Rectangle simulationRectangle = (Rectangle)param;
            simulationBuffer = new Bitmap(simulationRectangle.Width, simulationRectangle.Height);
            using Graphics g = Graphics.FromImage(simulationBuffer);

            // Magenta remains only where the enlarged map does not cover the area; with a 400 x
            // 300 area, the 102 x 77 map scaled by 4 covers 408 x 308.
            g.Clear(Color.Magenta);

            // The source points are rebuilt under the lock because labels and graphs read them on
            // the UI thread.
            lock (simPointsLock)
                initCalcSpl(simFreq, upSideDown);

            // The graph depends on the same source points, so it is flagged for redraw.
            updateGraphRequest = true;

            // Each map cell is drawn as a 4 x 4 pixel block.
            g.ScaleTransform(simPixSize, simPixSize);
            using var speakerFieldBitmap = getSimulationBitmap(simFreq, simSplMin, simSplMax, simulationRectangle.Width, simulationRectangle.Height, simPixSize, scale);
            if (speakerFieldBitmap != null)
                g.DrawImage(speakerFieldBitmap, 0, 0);
            g.ResetTransform();

            // Set last so that Render only swaps in a complete bitmap; updateRequest prompts the
            // caller to paint and pick it up.
            readyFlag = true;
            updateRequest = true;
        }

        /// <summary>
        /// Calculates spl-map for specific size and returns a color-bitmap
        /// </summary>
        /// <param name="freq"></param>
        /// <param name="splMin"></param>
        /// <param name="splMax"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="pixelSize"></param>
        /// <param name="simulationScale">scaling factor to find the right distance</param>
        /// <returns></returns>
        private Bitmap getSimulationBitmap(int freq, double splMin, double splMax, int width, int height, int pixelSize, float simulationScale)
        {
            if (width < 1 || height < 1)
                return null;

            // One cell per pixelSize screen pixels, plus one; a 400 x 300 area at size 4 gives 101
            // x 76 cells.
            var simWidth = width / pixelSize + 1;
            var simHeight = height / pixelSize + 1;

            var splMap = new double[simWidth + 1, simHeight + 1];

            // Each task writes only its own cell. Row y is evaluated at a height of simHeight - y
            // cells, so row 0 is the top of the picture.
            Parallel.For(0, simWidth, x =>
            {

                Parallel.For(0, simHeight, y =>
                {
                    splMap[x, y] = calcSpl(freq, x, simHeight - y, pixelSize, simulationScale);
                });
            });

            // The bitmap and the map are one cell larger than the computed grid; the extra last
            // row and column keep 0.0, which GetColor turns black when splMin is above 0.
            var simulationBuffer = new Bitmap(simWidth + 1, simHeight + 1);
            for (var x = 0; x <= simWidth; x++)
                for (var y = 0; y <= simHeight; y++)
                    simulationBuffer.SetPixel(x, y, GetColor(splMin, splMax, splMap[x, y]));

            return simulationBuffer;
        }

        /// <summary>
        /// Calculates the color for a spl value
        /// </summary>
        /// <param name="spl"></param>
        /// <returns></returns>
        /// <remarks>Attention: There is a threshold where both colors go to 255 resulting in white</remarks>
        public static Color GetColor(double splMin, double splMax, double spl)
        {
            // Maps SPL to a blue, green, yellow and red scale in bands at 15, 25, 50 and 75
            // percent of the range. With 80 to 100, 97 dB gives (255, 153, 0), 92 dB gives (102,
            // 178, 0), 84 dB gives (0, 0, 218) and 81 dB gives (0, 0, 85); above 100 is pure red,
            // and 80 or below is black.
            Color clr;

            var fht = splMin + 0.75 * (splMax - splMin);
            var sht = splMin + 0.5 * (splMax - splMin);
            var tht = splMin + 0.25 * (splMax - splMin);
            var fqht = splMin + 0.15 * (splMax - splMin);

            var fFac = 255 / (splMax - fht);
            var sFac = 255 / (splMax - sht);
            var tFac = 255 / (sht - fqht);
            var fqFac = 255 / (fqht - splMin);

            if (spl > splMax)
                clr = Color.FromArgb(Byte.MaxValue, 0, 0);
            else if (spl > fht)
                clr = Color.FromArgb(Byte.MaxValue, (int)(Byte.MaxValue - fFac * (spl - fht)), 0);
            else if (spl > sht)
                clr = Color.FromArgb((int)(fFac * (spl - sht)), (int)(sFac * (spl - tht)), 0);
            else if (spl > tht)
                clr = Color.FromArgb(0, (int)(sFac * (spl - tht)), (int)(Byte.MaxValue - tFac * (spl - fqht)));
            else if (spl > fqht)
                clr = Color.FromArgb(0, 0, (int)(Byte.MaxValue - tFac * (spl - fqht)));
            else if (spl > splMin)
                clr = Color.FromArgb(0, 0, (int)(Byte.MaxValue - fqFac * (fqht - spl)));
            else
                clr = Color.FromArgb(0, 0, 0);

            return clr;
        }

        /// <summary>
        /// The transforms chain so that a point in cabinet coordinates is rotated by preAngle,
        /// moved to (dimensions.X, dimensions.Y), scaled to pixels and flipped upward. With X = 2,
        /// Y = 1, scale 50 and a 300 px high area, the cabinet origin lands at (100, 250).
        /// </summary>
        private void drawCabinet(Graphics g, Rectangle simulationRectangle)
        {
           
            g.ScaleTransform(1, -1);
            g.TranslateTransform(0, -simulationRectangle.Height);
           
            g.ScaleTransform(scale, scale);
            g.TranslateTransform(dimensions.X, dimensions.Y);
            g.RotateTransform(preAngle);
            
            g.SmoothingMode = SmoothingMode.AntiAlias;
         

            // A rectangle reaching Width to the left of the origin and Height up from it, filled
            // white.
            PointF[] points = new PointF[4];

            points[0].X = 0;
            points[0].Y = 0;

            points[1].X = -dimensions.Width;
            points[1].Y = 0;

            points[2].X = -dimensions.Width;
            points[2].Y = dimensions.Height;

            points[3].X = 0;
            points[3].Y = dimensions.Height;

            g.FillPolygon(lineColorBrush, points);

            g.SmoothingMode = SmoothingMode.Default;

            // reset graphics transform
            g.ResetTransform();
        }

        /// <summary>
        /// Calculates positions for SPL-map and gain distribution
        /// </summary>
        /// <param name="freq"></param>
        /// <param name="upsidedown"></param>
        private void initCalcSpl(double freq, bool upsidedown)
        {
            // With no speakers, the previous source points are left untouched.
            if (lineDataSet.SpeakerCount == 0)
            {
                return;
            }

            // Points per speaker follow the first speaker's size divided by 340 / freq / 8, so
            // higher frequencies get more points: size 0.2 at 1800 Hz gives 0.2 / 0.0236 = 8.47,
            // truncated to 8, then clamped to 1 to 15.
            int actSpeakers = 0;

            // Calculate the sim positions:
            // points != 0 means used for simulation
            // 1 - 15 points / box
            numPointsPerSpeaker = (int)(lineDataSet.Array[1].Size / (340.0 / freq / 8));
            if (numPointsPerSpeaker < MIN_POINTS_PER_SPEAKER)
                numPointsPerSpeaker = MIN_POINTS_PER_SPEAKER;
            if (numPointsPerSpeaker > MAX_POINTS_PER_SPEAKER)
                numPointsPerSpeaker = MAX_POINTS_PER_SPEAKER;

            // A first estimate; initSimPoints overwrites it with the count of speakers that
            // actually get points.
            numSimPos = numPointsPerSpeaker * lineDataSet.SpeakerCount;
            // Both channels share actSpeakers, so the channel 2 points are appended after those of
            // channel 1 in the same arrays.
            initSimPoints(1, ref actSpeakers, freq, upsidedown);
            initSimPoints(2, ref actSpeakers, freq, upsidedown);
        }

        /// <summary>
        /// Calculate sim position
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="actspk"></param>
        /// <param name="freq"></param>
        /// <param name="upsidedown"></param>
        private void initSimPoints(int channel, ref int actspk, double freq, bool upsidedown)
        {
            // Weight from the channel's high-pass frequency: fgrp is (freq / fc) squared, and
            // damping 0.71 gives alpha2 of about 0.0162. Far above fc the weight is near 1 (1800
            // Hz with fc 180 gives about 1.0001); at fc it falls to about 0.254.
            double fc = device.GetFocusHighPass(channel);
            double fgrp = freq * freq / fc / fc;
            double damping = 0.71;
            double alpha2 = 2.0 - 1.0 / damping / damping;
            double alpha = fgrp / (fgrp - alpha2 + 1 / fgrp);
            alpha *= alpha;   

            int spk = lineDataSet.SpeakerCount + 1;     // index = speakercount - i1 + 1
            // Positions are laid out along the direction preAngle + 90 degrees from the cabinet
            // origin; at preAngle 0 this gives s = 1 and c = 0, stacking the points straight up
            // above (dimensions.X, dimensions.Y).
            double t = (90f + preAngle) * (Math.PI / 180.0); // rotation of line 90 degree returns the normal
            double s = Math.Sin(t);
            double c = Math.Cos(t);
            double gain = 0;
            float dis = 0;

            for (int i1 = 1; i1 <= lineDataSet.SpeakerCount; i1++)
            {
                // When upside down, gain and delay are read from the speaker in reverse order
                // while positions still come from i1, and every position is shifted by dis.
                if (upsidedown)
                {
                    spk = lineDataSet.SpeakerCount + 1 - i1;
                    dis = lineDataSet.Array[1].Pos - (lineDataSet.Height - lineDataSet.Array[lineDataSet.SpeakerCount].Pos);
                }
                else
                {
                    spk = i1;
                    dis = 0;
                }

                if (numPointsPerSpeaker > 0)
                {
                    // Speakers are only added when freq lies inside the data set's frequency
                    // range; otherwise this channel adds no points.
                    if (freq >= lineDataSet.MinFreq && freq <= lineDataSet.MaxFreq)
                    {
                        // Speakers with practically no gain on this channel get no slots and add
                        // nothing to the field. The gain is read from spk, as below.
                        if (lineDataSet.Array[spk].Gain[channel] > 0.00001)  // Level of that speaker
                        {
                            actspk += 1;

                            for (int i2 = 1; i2 <= numPointsPerSpeaker; i2++)
                            {
                                // Points sit evenly around the speaker position, spaced Size / (n
                                // + 1): with n = 4 and Size 0.2 the offsets are -0.06, -0.02, 0.02
                                // and 0.06. The positions are also stored back into the data set.
                                lineDataSet.Array[i1].SimPositions[i2] =
                                    lineDataSet.Array[i1].Pos - dis +
                                    ((i2 - 0.5) - numPointsPerSpeaker / 2.0) *
                                    (lineDataSet.Array[i1].Size / (numPointsPerSpeaker + 1));

                                // Slots are numbered from 1 and packed by active speaker: with n =
                                // 4, the third point of the second active speaker goes to slot 7.
                                int sim = ((actspk - 1) * numPointsPerSpeaker) + i2;
                                simPosY[sim] = s * lineDataSet.Array[i1].SimPositions[i2] + dimensions.Y;
                                simPosX[sim] = c * lineDataSet.Array[i1].SimPositions[i2] + dimensions.X;

                                // parabolic k-factor
                                gain = 1 - Math.Pow((i2 - 0.5 - (numPointsPerSpeaker / 2.0)) / numPointsPerSpeaker, 2);
                                // Points near the speaker's middle weigh more: with n = 4 the
                                // parabola gives 0.859 for the outer and 0.984 for the inner
                                // points, scaled by the speaker gain and alpha.
                                simPosGain[sim] = lineDataSet.Array[spk].Gain[channel] * (gain * alpha);
                                simPosDelay[sim] = lineDataSet.Array[spk].Delay[channel];
                            }
                        }
                    }
                    // Update number of points for actual speakers
                    numSimPos = actspk * numPointsPerSpeaker;
                }
            }
        }

        /// <summary>
        /// Coherent sum over all source points, averaged over five frequencies; it returns -140
        /// when there are no speakers. xPixel and yPixel become metres as coordinate * pixelSize /
        /// scaleFactor, with y measured up from the bottom. A lone point of gain 1 with n = 1 gives
        /// the first speaker's Spl at 1 m and about 6 dB less at 2 m.
        /// </summary>
        public double calcSpl(double freq, double xPixel, double yPixel, int pixelSize, double scaleFactor)
        {
            if (lineDataSet.SpeakerCount == 0)
            {
                return -140;
            }

            double spl = 0;

            // Hypothenuse, distance between listener and device
            double x = xPixel * pixelSize / scaleFactor - dimensions.X;
            double h;

            // use pos of the (halfway) rear of the line for the height of the listener
            h = yPixel * pixelSize / scaleFactor - simPosY[(int)(numSimPos / 2.0)];

            double d = Math.Sqrt(x * x + h * h);

            double re = 0.0, im = 0.0, dd = 0.0, gr = 0.0, pha = 0.0;

            double fs = freq;
            // The level is averaged over five frequencies at 0.8, 0.9, 1.0, 1.1 and 1.2 times
            // freq. This smooths out narrow interference notches. The division by 5 below makes it
            // a mean.
            for (int i1 = -2; i1 <= 2; i1++)
            {
                // Angular frequency of this band: i1 = -2 gives 0.8 times freq.
                double tp = 2 * Math.PI * (1 + i1 * 0.1) * fs;
                double rea = 0.0, ima = 0.0;
                for (int i2 = 1; i2 <= numSimPos; i2++)
                {
                    h = yPixel * pixelSize / scaleFactor - simPosY[i2];
                    double d1 = xPixel * pixelSize / scaleFactor - simPosX[i2];
                    dd = Math.Sqrt(d1 * d1 + h * h);
                    // The distance is floored so that a position on a source point gives a large
                    // finite level instead of a division by zero.
                    if (dd < 0.000001)
                        dd = 0.000001;
                    // Phase comes from the distance times 0.00294 plus the speaker's delay; the
                    // amplitude is the square root of the gain divided by the distance.
                    pha = tp * (0.00294 * dd + simPosDelay[i2]);
                    gr = Math.Sqrt(simPosGain[i2]) / dd;
                    re = gr * Math.Cos(pha);
                    im = gr * Math.Sin(pha);
                    rea += re;
                    ima += im;
                }
                // Adds the power of this band, the squared magnitude of the summed contributions.
                spl += 1 * rea * rea + ima * ima;
            }

            // A zero sum is floored so that Log10 stays finite; with n = 1 it yields -160 dB plus
            // the first speaker's Spl.
            if (spl <= 0)
                spl = 0.0000000000000001;
            // Dividing by n squared offsets the growth of the coherent sum when more points per
            // speaker are used.
            spl = spl / 5 / (numPointsPerSpeaker * numPointsPerSpeaker);
            spl = Math.Log10(spl);
            spl = 10 * spl;
            // The result is relative to the first speaker's Spl.
            spl = lineDataSet.Array[1].Spl + spl;
            return spl;
        }

        public int GetDeviceAddr()
        {
            // Passes the device address through unchanged.
            return device.GetDeviceAddr();
        }

        private static int getStepInSpl(float delta)
        {
            // Grid step in dB from the rounded range: below 15 the step is 1, below 20 it is 2,
            // below 30 it is 5, otherwise 10; a 20 dB range gets 5.
            int divider;

            int iDelta = (int)Math.Round(delta);
            if (iDelta < 15)
                divider = 1;
            else if (iDelta < 20)
                divider = 2;
            else if (iDelta < 30)
                divider = 5;
            else
                divider = 10;
            return divider;
        }

        public static ScaleSet[] GetSplScaleSet(float splMin, float splMax, int size)
        {
            var list = new List<ScaleSet>();

            float y1 = splMin;
            float dy = splMax - splMin;

            // find step size for decibels that can be easily read
            int divider = getStepInSpl(dy);
            float dp = (size / (dy / divider));

            // dp is pixels per step, and off moves the first line down to a multiple of the step.
            // With 82.5 to 102.5 and size 200: step 5, dp 50, off -2.5. The first candidate, at y
            // 225, lies below the area and is skipped; then come 85 at 175, 90 at 125, 95 at 75
            // and 100 at 25.
            float off = ((int)splMin / divider - splMin / divider) * divider;
           
            y1 += off;
            float yPos = size - (off * (size / dy));
            while (yPos >= 0)
            {
                if (yPos <= size)
                {
                    string text = ((int)Math.Round(y1)).ToString();
                    list.Add(new ScaleSet(yPos, text));
                }

                y1 += divider;
                yPos -= dp;
            }

            return list.ToArray();
        }

        public static ScaleSet[] GetDistanceScaleSet(float maxDistance, float size)
        {
            // Labels start at 0 m on pixel 0 and repeat every step until past size. Width 500 at
            // scale 20 gives maxDistance 25, step 2 and dp 40: labels 0 to 24 at pixels 0 to 480.
            var list = new List<ScaleSet>();
            int step;

            if (maxDistance < 25)
                step = 1;
            else if (maxDistance < 50)
                step = 2;
            else if (maxDistance < 100)
                step = 5;
            else if (maxDistance < 200)
                step = 10;
            else if (maxDistance < 500)
                step = 50;
            else
                step = 100;

            float dp = (size / maxDistance) * step;

            float y1 = 0;
            float yPos = 0;
            while (yPos <= size)
            {
                string text = ((int)Math.Round(y1)).ToString();
                list.Add(new ScaleSet(yPos, text));

                y1 += step;
                yPos += dp;
            }

            return list.ToArray();
        }
    }
}
