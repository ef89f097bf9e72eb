/*
 * Builds and drives a two-column parameter grid. The constructor creates the grid and its columns,
 * then adds one row per block or param described in an embedded XML resource. It also adds a
 * copy/paste/sync context menu and hides all rows until data arrives. Feed moves a list of data
 * sets onto the grid's thread, resets every value cell, connects each one to every data set and
 * subscribes to the parameters' NewData events; those events only set a flag that Update later
 * turns into a fold refresh and a repaint. Mouse wheel, drag, paste and end-of-edit events change
 * the selected value cell through that cell's own methods, and block rows marked to fold gather
 * the param rows that follow them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Calderix.Communication.Types;
using System.Reflection;

namespace Calderix.Focus.ParametersControl
{
    internal class FocusLineParametersControl
    {
        private FocusLineParametersGrid grid;
        /// <summary>
        /// mouseDown, locked and mouseMoveActive form the drag state: mouse-down sets the first,
        /// the first move over a value cell sets the second, crossing the movement threshold sets
        /// the third, and mouse-up clears all three.
        /// </summary>
        private bool mouseDown;
        private bool mouseMoveActive;
        /// <summary>
        /// Upper bound for the drag-derived angle; the lower bound is 0, both applied in
        /// grid_MouseMove.
        /// </summary>
        private const float maxAngle = 265;
        /// <summary>
        /// Read only in initGrid: when true, the mouse-down and mouse-move handlers are attached,
        /// otherwise dragging changes no value.
        /// </summary>
        private bool MOUSE_MOVE_CHANGE_VALUE = true;
        private const float mouseMoveFact = 2f; // 2 pixel for 1

        /// <summary>
        /// Block value cells whose rows fold the params that follow them; each one re-evaluates its
        /// children's visibility after every feed and every flagged Update.
        /// </summary>
        private List<FocusLineParameterValueCell> blockFoldCells = new List<FocusLineParameterValueCell>();
        /// <summary>
        /// Pointer coordinates are divided by zoom times mouseMoveFact; zoom stays 1 within this
        /// class, so a 10-pixel move counts as 5 units.
        /// </summary>
        private float zoom = 1;

        // columns
        DataGridViewTextBoxColumn cnParameter = new DataGridViewTextBoxColumn();
        /// <summary>
        /// cnValue.Index is how the wheel, end-of-edit and feed code find the value cell of a row.
        /// </summary>
        FocusLineParameterValueColumn cnValue = new FocusLineParameterValueColumn();

        // helper variables for mousemove
        private float currentAngle;
        /// <summary>
        /// Scaled pointer position saved at mouse-down, then moved to where the drag became active
        /// so the value does not jump.
        /// </summary>
        private int delta_x;
        private int delta_y;
        private bool locked;
        /// <summary>
        /// Value of the dragged cell at lock time, as returned by RotateInit; each move adds the
        /// scaled offset to it.
        /// </summary>
        private float angle;
        /// <summary>
        /// Set by parameter_NewData and cleared by Update, which is where the repaint for new data
        /// happens.
        /// </summary>
        private bool updateGrid;
        /// <summary>
        /// The data sets subscribed to last time, kept so the next feed can unsubscribe them.
        /// </summary>
        private List<FocusBaseData> currentFocusBaseData;

        public FocusLineParametersControl(Control parent)
        {
            grid = new FocusLineParametersGrid();
            // Columns are added before initParameters adds rows of two cells, and
            // rowsVisable(false) runs after all rows exist so the grid starts empty-looking until
            // Feed supplies data.
            initGrid();
            initColumns();
            initParameters();
            initContextMenu();
            rowsVisable(false);

            grid.Parent = parent;

        }

        /// <summary>
        /// Sets every row, data-driven or not; feed uses it to show all rows before hideUnusedRows
        /// hides some again.
        /// </summary>
        private void rowsVisable(bool visable)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                row.Visible = visable;
            }
        }

        /// <summary>
        /// Only hides rows whose second cell is a value cell reporting NoData; it never shows a
        /// row, so the visibility set earlier decides everything else.
        /// </summary>
        private void hideUnusedRows()
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                FocusLineParameterValueCell cell = row.Cells[1] as FocusLineParameterValueCell;

                if (cell != null)
                {
                    if (cell.NoData)
                    {
                        row.Visible = false;
                    }
                }
            }
        }
        #region init
        /// <summary>
        /// Streams the embedded XML. A named block element adds a header row right away, styled
        /// with caption colors and bold text. A param element only collects its attributes; its row
        /// is added at the param end tag, using the element's text content as the cell value.
        /// Attributes that are left out fall back to the defaults reset at the start of each
        /// element.
        /// </summary>
        private void initParameters()
        {
            Stream stream = Assembly.GetAssembly(typeof(FocusLineParametersControl)).
               GetManifestResourceStream("Calderix.Focus.Resources.focus_parameters.xml");
            XmlTextReader xmlConfigFile = new XmlTextReader(stream);
            DataGridViewRow row = null;
            DataGridViewCell cell = null;
            String name = null;
            int channel = 0;
            int index = 0;
            int value = 0;
            String text = "";
            bool fold = false;
            bool noHide = false;
            FocusLineParameterValueCellType type = FocusLineParameterValueCellType.None;
            FocusLineParameterValueCellMode mode = FocusLineParameterValueCellMode.Default;
            FocusLineParameterValueCell blockFold = null;

            while (xmlConfigFile.Read())
            {
                if (xmlConfigFile.NodeType == XmlNodeType.Element)
                {
                    if (xmlConfigFile.Name == "block")
                    {
                        name = null;
                        channel = 0;
                        index = 0;
                        mode = FocusLineParameterValueCellMode.Default;
                        value = 0;
                        text = "";
                        fold = false;
                        noHide = false;
                        type = FocusLineParameterValueCellType.None;

                        // Attributes may come in any order; unknown attribute names and unknown
                        // type words leave the defaults. Convert.ToInt32 and Convert.ToBoolean
                        // throw on malformed values, and the exception leaves the constructor.
                        while (xmlConfigFile.MoveToNextAttribute())
                        {
                            if (xmlConfigFile.Name == "name")
                            {
                                name = xmlConfigFile.Value.Trim();
                            }
                            if (xmlConfigFile.Name == "channel")
                            {
                                channel = Convert.ToInt32(xmlConfigFile.Value);
                            }
                            if (xmlConfigFile.Name == "index")
                            {
                                index = Convert.ToInt32(xmlConfigFile.Value);
                            }
                            if (xmlConfigFile.Name == "nohide")
                            {
                                noHide = Convert.ToBoolean(xmlConfigFile.Value);
                            }
                            if (xmlConfigFile.Name == "type")
                            {

                                switch (xmlConfigFile.Value.Trim())
                                {
                                    case "value":
                                        type = FocusLineParameterValueCellType.Value;
                                        break;
                                    case "flag":
                                        type = FocusLineParameterValueCellType.Flag;
                                        break;
                                    case "position_sensor":
                                        type = FocusLineParameterValueCellType.PositionSensor;
                                        break;
                                    case "cardioid_switch":
                                        type = FocusLineParameterValueCellType.CardioidSwitch;
                                        break;
                                    default:
                                        break;
                                }
                            }
                            if (xmlConfigFile.Name == "value")
                            {
                                value = Convert.ToInt32(xmlConfigFile.Value);
                            }
                            if (xmlConfigFile.Name == "fold")
                            {
                                fold = Convert.ToBoolean(xmlConfigFile.Value);
                            }
                        }

                        // A block without a name adds no row and leaves blockFold as it was, so
                        // following params keep joining the previous folding block.
                        if (name != null)
                        {
                            row = new DataGridViewRow();
                            cell = new DataGridViewTextBoxCell();

                            cell.Value = name;
                            cell.Style.BackColor = SystemColors.ActiveCaption;
                            cell.Style.ForeColor = SystemColors.ActiveCaptionText;
                            cell.Style.Font = new Font(grid.Font, FontStyle.Bold);
                            row.Cells.Add(cell);

                            // Block cells are always built with the Default mode, since a block
                            // never reads a mode attribute.
                            cell = new FocusLineParameterValueCell(channel, index, type, mode, value);
                            cell.Style.BackColor = SystemColors.ActiveCaption;
                            cell.Style.ForeColor = SystemColors.ActiveCaptionText;

                            cell.Value = "";
                            ((FocusLineParameterValueCell)cell).NoHide = noHide;
                            row.Cells.Add(cell);

                            grid.Rows.Add(row);

                            ((FocusLineParameterValueCell)cell).Init();

                            // The params of a folding block join it; a block that does not fold
                            // ends it.
                            if (fold)
                            {
                                blockFold = (FocusLineParameterValueCell)cell;
                                blockFoldCells.Add(blockFold);
                            }
                            else
                            {
                                blockFold = null;
                            }
                        }
                    }
                    else if (xmlConfigFile.Name == "param")
                    {
                        // Unlike block, a param start does not reset fold, noHide or blockFold,
                        // and it reads a mode attribute with the words default, int, log or
                        // precision.
                        name = null;
                        channel = 0;
                        index = 0;
                        mode = FocusLineParameterValueCellMode.Default;
                        value = 0;
                        text = "";
                        type = FocusLineParameterValueCellType.None;

                        while (xmlConfigFile.MoveToNextAttribute())
                        {
                            if (xmlConfigFile.Name == "name")
                            {
                                name = xmlConfigFile.Value.Trim();
                            }
                            if (xmlConfigFile.Name == "channel")
                            {
                                channel = Convert.ToInt32(xmlConfigFile.Value);
                            }
                            if (xmlConfigFile.Name == "index")
                            {
                                index = Convert.ToInt32(xmlConfigFile.Value);
                            }
                            if (xmlConfigFile.Name == "type")
                            {

                                switch (xmlConfigFile.Value.Trim())
                                {
                                    case "value":
                                        type = FocusLineParameterValueCellType.Value;
                                        break;
                                    case "flag":
                                        type = FocusLineParameterValueCellType.Flag;
                                        break;
                                    case "position_sensor":
                                        type = FocusLineParameterValueCellType.PositionSensor;
                                        break;
                                    case "cardioid_switch":
                                        type = FocusLineParameterValueCellType.CardioidSwitch;
                                        break;
                                    default:
                                        break;
                                }
                            }
                            if (xmlConfigFile.Name == "value")
                            {
                                value = Convert.ToInt32(xmlConfigFile.Value);
                            }
                            if (xmlConfigFile.Name == "mode")
                            {

                                switch (xmlConfigFile.Value.Trim())
                                {
                                    case "default":
                                        mode = FocusLineParameterValueCellMode.Default;
                                        break;

                                    case "int":
                                        mode = FocusLineParameterValueCellMode.Integer;
                                        break;

                                    case "log":
                                        mode = FocusLineParameterValueCellMode.Log;
                                        break;

                                    case "precision":
                                        mode = FocusLineParameterValueCellMode.Precision;
                                        break;

                                    default:
                                        break;
                                }
                            }
                        }
                      }
                }
                else if (xmlConfigFile.NodeType == XmlNodeType.Text)
                {
                    // Text content is held until the enclosing param closes; it is reset at each
                    // block or param start, so a param without content gets an empty value.
                    text = xmlConfigFile.Value;
                }
                else if (xmlConfigFile.NodeType == XmlNodeType.EndElement)
                {
                    // Param rows are built at the end tag because the text content lies between
                    // the start and end tags; XmlTextReader reports no EndElement for a
                    // self-closing param, so such an element adds no row.
                    if ((xmlConfigFile.Name == "param"))
                    {


                        row = new DataGridViewRow();
                        cell = new DataGridViewTextBoxCell();

                        // Param name cells take the column's default style, unlike the
                        // caption-colored block name cells.
                        cell.Value = name;

                        row.Cells.Add(cell);

                        cell = new FocusLineParameterValueCell(channel, index, type, mode, value);
                        cell.Value = text;


                        row.Cells.Add(cell);

                        grid.Rows.Add(row);

                        ((FocusLineParameterValueCell)cell).Init();

                        // A param row attaches to the most recent folding block; before any
                        // folding block, or after a block without fold, it stands alone.
                        if (blockFold != null)
                        {
                            blockFold.AddChild(row);
                        }
                    }
                    
                }
            }   
            xmlConfigFile.Close();
        }

        private void initContextMenu()
        {
            ContextMenu menuParameter = new ContextMenu();

            // add copy and paste entry
            MenuItem itemCopy = new MenuItem("Copy value");
            MenuItem itemPaste = new MenuItem("Paste value");
            MenuItem itemSync = new MenuItem("Sync value");

            itemCopy.Click += new EventHandler(menuItemCopy_Click);
            itemPaste.Click += new EventHandler(menuItemPaste_Click);
            itemSync.Click += new EventHandler(menuItemSync_Click);


            menuParameter.MenuItems.Add(itemCopy);
            menuParameter.MenuItems.Add(itemPaste);
            // A MenuItem with the text "-" is shown as a separator between copy/paste and sync.
            menuParameter.MenuItems.Add(new MenuItem("-"));
            menuParameter.MenuItems.Add(itemSync);

            grid.ContextMenu = menuParameter;
        }

        void menuItemCopy_Click(object sender, EventArgs e)
        {
            // Acts only when exactly one cell is selected and it is a value cell; any exception
            // from reading the value or setting the clipboard is caught, so the item then does
            // nothing.
            if (grid.SelectedCells.Count != 1) return;
            FocusLineParameterValueCell cell = grid.SelectedCells[0] as FocusLineParameterValueCell;

            if (cell != null)
            {
                try
                {
                    Clipboard.SetText(cell.Value.ToString());

                }
                catch
                {
                }

            }
        }

        /// <summary>
        /// Also reached through Ctrl+V in grid_KeyDown.
        /// </summary>
        void menuItemPaste_Click(object sender, EventArgs e)
        {
            if (grid.SelectedCells.Count != 1) return;
            FocusLineParameterValueCell cell = grid.SelectedCells[0] as FocusLineParameterValueCell;

            if (cell != null)
            {
                string clip = "";

                try
                {
                    // If reading the clipboard fails, nothing is written to the cell.
                    clip = Clipboard.GetText();

                }
                catch
                {
                    return;
                }
               
                // Clipboard text longer than 7 characters is ignored: "12.5" (4 characters) is
                // written and committed at once, while "1234.567" (8) is dropped.
                if (clip.Length <= 7)
                {
                    cell.Value = clip;
                    // CommitEdit sends the pasted text through the cell's own commit path, and
                    // Refresh repaints the grid.
                    cell.CommitEdit();
                    grid.Refresh();
                }
            }
        }

        void menuItemSync_Click(object sender, EventArgs e)
        {
            if (grid.SelectedCells.Count != 1) return;
            FocusLineParameterValueCell cell = grid.SelectedCells[0] as FocusLineParameterValueCell;

            if (cell != null)
            {
                // Sends the cell's current value through CommitEdit again without changing it.
                cell.CommitEdit();
            }
        }

        void initGrid()
        {
            grid.AutoSize = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            grid.Dock = DockStyle.Fill;
            grid.AllowDrop = false;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.BackgroundColor = SystemColors.Window;
            // Single-cell selection without multiselect lets the handlers treat SelectedCells[0]
            // as the one cell to act on.
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.MultiSelect = false;
            grid.AllowUserToOrderColumns = false;
            grid.RowHeadersVisible = false;
            grid.AllowUserToResizeRows = false;
            grid.AllowUserToResizeColumns = true;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;


            // Event registration

            grid.MouseClick += new MouseEventHandler(grid_MouseClick);
            grid.CellEndEdit += new DataGridViewCellEventHandler(grid_CellEndEdit);
            grid.MouseWheel += new MouseEventHandler(grid_MouseWheel);
            grid.KeyDown += new KeyEventHandler(grid_KeyDown);
            grid.MouseUp += new MouseEventHandler(grid_MouseUp);

            if (MOUSE_MOVE_CHANGE_VALUE)
            {
                grid.MouseDown += new MouseEventHandler(grid_MouseDown);
                grid.MouseMove += new MouseEventHandler(grid_MouseMove);

            }
        }

        /// <summary>
        /// Works in three stages. The first move after a left mouse-down over a value cell calls
        /// RotateInit and locks. The drag becomes active only once the scaled x+y has moved more
        /// than 5 units from the mouse-down point. After that, each move sets the value from the
        /// locked angle plus the scaled horizontal movement minus the scaled vertical movement.
        /// </summary>
        void grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (locked)
            {
                if (mouseMoveActive == false)
                {
                    int x = (int)(e.X / (zoom * mouseMoveFact));
                    int y = (int)(e.Y / (zoom * mouseMoveFact));

                    // Movement is judged on the sum of x and y, so moving right as far as up
                    // cancels out and starts nothing; a 20-pixel move right at zoom 1 gives 10
                    // units and starts the drag.
                    if (Math.Abs(x + y - (delta_x + delta_y)) > 5)
                    {
                        mouseMoveActive = true;

                        // The start point moves to where the threshold was crossed, so the first
                        // active move adds no jump.
                        delta_x = (int)(e.X / (zoom * mouseMoveFact));
                        delta_y = (int)(e.Y / (zoom * mouseMoveFact));
                    }
                }
                else
                {
                    // With angle 100 and a start of (25,20) in scaled units, a pointer at (70,30)
                    // scales to (35,15) and gives 100 + (35-25) - (15-20) = 115; moving right or
                    // up raises the value.
                    currentAngle = angle + ((int)(e.X / (zoom * mouseMoveFact)) - delta_x) - ((int)(e.Y / (zoom * mouseMoveFact)) - delta_y);

                    // The result is clamped to 0..maxAngle before it reaches the cell.
                    if (currentAngle < 0) currentAngle = 0;
                    if (currentAngle > maxAngle) currentAngle = maxAngle;

                    if (grid.SelectedCells[0] is FocusLineParameterValueCell)
                    {
                        ((FocusLineParameterValueCell)grid.SelectedCells[0]).RotateValue(currentAngle);
                    }
                    grid.Refresh();
                }
            }
            else
            {
                // If the selected cell is not a value cell, nothing locks, and later moves keep
                // checking while the button stays down.
                if (mouseDown && grid.SelectedCells.Count > 0) // init situation
                {
                    if (grid.SelectedCells[0] is FocusLineParameterValueCell)
                    {
                        FocusLineParameterValueCell cell = (FocusLineParameterValueCell)grid.SelectedCells[0];

                        angle = cell.RotateInit();
                        locked = true;
                    }
                }
            }
        }

        /// <summary>
        /// Any button release clears the whole drag state, so the next drag starts from a fresh
        /// mouse-down.
        /// </summary>
        void grid_MouseUp(object sender, MouseEventArgs e)
        {
            mouseMoveActive = false;
            mouseDown = false;
            locked = false;
        }

        /// <summary>
        /// Only the left button records the start point and arms dragging; right clicks go to the
        /// context menu through grid_MouseClick.
        /// </summary>
        private void grid_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                delta_x = (int)(e.X / (zoom * mouseMoveFact));
                delta_y = (int)(e.Y / (zoom * mouseMoveFact));

                mouseDown = true;
            }
        }


        private void grid_KeyDown(object sender, KeyEventArgs e)
        {
            // e.Control is also true when Shift or Alt are held together with Ctrl, so those
            // combinations paste too.
            if (e.Control)
            {
                if (e.KeyCode == Keys.V)
                {
                    menuItemPaste_Click(sender, e);
                }
            }
        }

        /// <summary>
        /// Steps each selected cell in the value column up for a forward wheel turn (positive
        /// Delta) and down otherwise; grid.EndEdit closes any open editor before the step.
        /// </summary>
        void grid_MouseWheel(object sender, MouseEventArgs e)
        {
            Boolean changed = false;

            foreach (DataGridViewCell cell in grid.SelectedCells)
            {
                if (cell.ColumnIndex == cnValue.Index)
                {
                    FocusLineParameterValueCell fCell = cell as FocusLineParameterValueCell;

                    if (fCell != null)
                    {
                        grid.EndEdit();

                        if (e.Delta > 0)
                        {
                            fCell.IncValue();
                        }
                        else
                        {
                            fCell.DecValue();
                        }

                        changed = true;
                    }
                }
            }

            if (changed)
            {
                // Mono raises the wheel with a plain MouseEventArgs, which has no Handled flag.
                if (e is HandledMouseEventArgs) ((HandledMouseEventArgs)e).Handled = true;
                // This calls the class's own Update, which repaints only if a NewData event has
                // set updateGrid since the last call.
                Update();
            }

        }

        void grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex == cnValue.Index)
            {
                FocusLineParameterValueCell cell = grid[e.ColumnIndex, e.RowIndex] as FocusLineParameterValueCell;

                if (cell != null)
                {
                    // Escape in edit mode makes the grid set AbortEdit; here the flag is cleared
                    // and the commit skipped, otherwise the value cell commits the edited text.
                    if (grid.AbortEdit == true)
                    {
                        grid.AbortEdit = false; // reset this flag!     
                        return;
                    }

                    cell.CommitEdit();
                }
            }
        }

        void grid_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Right clicks open the context menu at the click point instead of any other click
                // handling.
                grid.ContextMenu.Show(grid, e.Location);
                return;
            }

        }

        private void parameter_NewData(object sender, EventArgs e)
        {
            // Only flags the change; the repaint waits for the next Update call, so many events
            // between calls lead to a single refresh.
            updateGrid = true;
        }

        private void initColumns()
        {
            cnParameter.HeaderText = "Parameter";
            cnParameter.FillWeight = 60;
            cnParameter.MinimumWidth = 60;

            cnValue.HeaderText = "Value";
            cnValue.FillWeight = 60;
            cnValue.MinimumWidth = 60;

            // The array order puts the parameter column first and the value column second, which
            // row.Cells[1] in hideUnusedRows relies on.
            DataGridViewColumn[] columns = { cnParameter, cnValue };

            cnParameter.ReadOnly = true;
            cnParameter.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            cnParameter.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            cnParameter.SortMode = DataGridViewColumnSortMode.NotSortable;

            // The value column starts read-only for direct typing; Insert in the grid calls
            // BeginEdit explicitly.
            cnValue.ReadOnly = true;
            cnValue.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            cnValue.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            cnValue.SortMode = DataGridViewColumnSortMode.NotSortable;
            
            grid.Columns.AddRange(columns);
        }

        #endregion

        delegate void FeedDelegate(List<FocusBaseData> list);

        internal void Feed(List<FocusBaseData> list)
        {
            try
            {
                // From a thread other than the grid's, feed is queued with BeginInvoke and Feed
                // returns before it runs; exceptions from a direct call or from queuing are caught
                // here.
                if (grid.InvokeRequired)
                {
                    FeedDelegate FeedD = new FeedDelegate(feed);
                    grid.BeginInvoke(FeedD, new object[] { list });
                    return;
                }
                else
                {
                    feed(list);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// First unsubscribes from the previous data sets, then resets every value cell and shows
        /// all rows only if the list is not empty. It then connects each cell to each data set,
        /// hides rows without data and applies fold visibility again. An empty list leaves every
        /// row hidden.
        /// </summary>
        private void feed(List<FocusBaseData> list)
        {
            if (currentFocusBaseData != null)
            {
                foreach (FocusBaseData d in currentFocusBaseData)
                {
                    foreach (LineFocusParameters p in d.Parameters)
                    {
                        p.NewData -= parameter_NewData;
                    }

                    if (d.AuxData != null)
                    {
                        foreach (DataType p in d.AuxData)
                        {
                            p.NewData -= parameter_NewData;
                        }

                    }
                }
            }

            // all cells off
            foreach (DataGridViewRow row in grid.Rows)
            {
                FocusLineParameterValueCell valuecell = row.Cells[cnValue.Index] as FocusLineParameterValueCell;
                if (valuecell != null)
                {
                    // Reset clears each cell before the new connections, so values from earlier
                    // data sets are not carried over.
                    valuecell.Reset();
                }

            }

            rowsVisable((list.Count > 0));

            // Each value cell connects to every data set in turn. A parameter is unhooked before
            // it is hooked, so it is hooked once however many value cells there are, and the
            // unhooking above releases it.
            foreach (FocusBaseData data in list)
            {
                foreach (DataGridViewRow row in grid.Rows)
                {
                    FocusLineParameterValueCell valuecell = row.Cells[cnValue.Index] as FocusLineParameterValueCell;

                    if (valuecell != null)
                    {
                        valuecell.Connect(data.Parameters, data.AuxData);

                        foreach (LineFocusParameters p in data.Parameters)
                        {
                            p.NewData -= parameter_NewData;
                            p.NewData += parameter_NewData;
                        }

                        if (data.AuxData != null)
                        {
                            foreach (DataType p in data.AuxData)
                            {
                                p.NewData -= parameter_NewData;
                                p.NewData += parameter_NewData;
                            }

                        }
                    }
                }
            }

            // Checked after every data set has been connected.
            hideUnusedRows();

            // Saved so the next feed can unsubscribe from exactly these parameters.
            currentFocusBaseData = list;

            foreach (FocusLineParameterValueCell cell in blockFoldCells)
            {
                // Fold visibility is recomputed after the data-driven hiding and before the
                // repaint.
                cell.UpdateChildVisible();
            }

            grid.Refresh();
        }

        internal void Update()
        {
            // The flag is cleared before the refresh, and nothing is repainted when no NewData
            // event has arrived since the last call.
            if (updateGrid)
            {
                updateGrid = false;
                foreach (FocusLineParameterValueCell cell in blockFoldCells)
                {
                    cell.UpdateChildVisible();
                }

                grid.Refresh();
            }
        }
    }
}
