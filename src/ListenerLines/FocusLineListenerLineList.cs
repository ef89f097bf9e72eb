/*
 * Runs a sortable grid that shows listener lines from a list the caller owns and keeps the two in
 * step. Each row's Tag points at its ListenerLine, and adding, editing, deleting and toggling
 * visibility change the line and its row together. Row selection is copied into each line's
 * Selected flag. User changes raise Changed, while Add raises it only when asked. Adding a row and
 * clearing the grid are posted to the UI thread when called from another thread.
 */
using Calderix.GUI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Calderix.Focus.ListenerLines
{
    class FocusLineListenerLineList
    {
        /// <summary>
        /// Columns are kept as fields so the sort handler can recognise the Length column by
        /// reference.
        /// </summary>
        DataGridViewCheckBoxColumn cnVisible = new DataGridViewCheckBoxColumn();
        DataGridViewTextBoxColumn cnName = new DataGridViewTextBoxColumn();
        DataGridViewTextBoxColumn cnLength = new DataGridViewTextBoxColumn();

        private DataGridView grid;
        private MenuItem menuItemEdit;
        private MenuItem menuItemDelete;
        private MenuItem menuItemToggleVisible;
        /// <summary>
        /// The caller's list itself; additions, removals and clearing here change it directly.
        /// </summary>
        private List<ListenerLine> listenerLines;
        public event EventHandler Changed;
        public FocusLineListenerLineList(Control parent, List<ListenerLine> listenerLines)
        {
            this.grid = new SortCompareGridView();

            // The grid must exist before these calls, since each one configures or attaches to it.
            this.initGrid();
            this.initColumns();
            this.initContextMenu();

            this.listenerLines = listenerLines;
            this.grid.Parent = parent;
        }

        /// <summary>
        /// The list is updated at once, but when called off the UI thread the row is added later
        /// through BeginInvoke, so for a moment the list is ahead of the grid.
        /// </summary>
        public void Add(ListenerLine listenerLine, bool emitChanged = false)
        {
            this.listenerLines.Add(listenerLine);
            this.gridAddRow(listenerLine);
            if (emitChanged)
            {
                Changed?.Invoke(this, new EventArgs());
            }
        }

        private delegate void GridAddDelegate(ListenerLine listenerLine);

        /// <summary>
        /// Off the UI thread it posts itself back through BeginInvoke and returns at once; on the
        /// UI thread it adds the row.
        /// </summary>
        private void gridAddRow(ListenerLine listenerLine)
        {
            try
            {
                if (this.grid.InvokeRequired)
                {
                    GridAddDelegate d = new GridAddDelegate(this.gridAddRow);
                    this.grid.BeginInvoke(d, listenerLine);
                }
                else
                {
                    // Values follow the column order Visible, Listener line, Length; the Length
                    // cell shows the line's ToString.
                    int rowId = this.grid.Rows.Add(new object[]
                    {
                        listenerLine.Visible,
                        listenerLine.Name,
                        listenerLine.ToString()
                    });
                    // Every handler below finds a row's line through this Tag.
                    this.grid.Rows[rowId].Tag = listenerLine;
                    // Copies the new row's selection state so the line matches the grid from the
                    // start.
                    listenerLine.Selected = this.grid.Rows[rowId].Selected;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Edit and Delete are kept as fields so the Popup handler can enable or disable them; Add
        /// and Toggle stay enabled.
        /// </summary>
        private void initContextMenu()
        {
            ContextMenu cm = new ContextMenu();
            MenuItem menuItemAdd = new MenuItem("Add listener line");
            this.menuItemEdit = new MenuItem("Edit selected listener line");
            this.menuItemDelete = new MenuItem("Delete selected listener lines");
            this.menuItemToggleVisible = new MenuItem("Toggle visible state");
            menuItemAdd.Click += MenuItemAdd_Click;
            this.menuItemEdit.Click += MenuItemEdit_Click;
            this.menuItemDelete.Click += MenuItemDelete_Click;
            this.menuItemToggleVisible.Click += MenuItemToggleVisible_Click;
            cm.MenuItems.Add(menuItemAdd);
            cm.MenuItems.Add(this.menuItemEdit);
            cm.MenuItems.Add(this.menuItemDelete);
            // A MenuItem captioned "-" is shown as a separator.
            cm.MenuItems.Add(new MenuItem("-"));
            cm.MenuItems.Add(this.menuItemToggleVisible);
            cm.Popup += ContextMenu_Popup;
            this.grid.ContextMenu = cm;
        }

        private void MenuItemToggleVisible_Click(object sender, EventArgs e)
        {
            // Each selected line is flipped on its own, so a mixed selection stays mixed; Changed
            // is raised once, even with nothing selected.
            foreach(DataGridViewRow row in this.grid.SelectedRows)
            {
                ListenerLine listenerLine = row.Tag as ListenerLine;
                if (listenerLine != null)
                {
                    listenerLine.Visible = !listenerLine.Visible;
                    row.Cells[0].Value = listenerLine.Visible;
                }
            }

            Changed?.Invoke(this, new EventArgs());
        }

        private void MenuItemAdd_Click(object sender, EventArgs e)
        {
            this.ShowAddDialog();
        }

        private void ContextMenu_Popup(object sender, EventArgs e)
        {
            // Edit needs exactly one selected row, Delete at least one.
            this.menuItemEdit.Enabled = this.grid.SelectedRows.Count == 1;
            this.menuItemDelete.Enabled = this.grid.SelectedRows.Count > 0;
        }

        private void MenuItemDelete_Click(object sender, EventArgs e)
        {
            // Rows are removed only after the user answers Yes.
            if (MessageBox.Show(
                "Delete selected listener lines?",
                "Delete listener lines",
                MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                this.DeleteSelected();
            }
        }

        private void MenuItemEdit_Click(object sender, EventArgs e)
        {
            if (this.grid.SelectedRows.Count == 1)
            {
                DataGridViewRow row = this.grid.SelectedRows[0];
                edit(row);
            }
        }

        /// <summary>
        /// The dialog is prefilled from the line, and on OK its values are copied into the existing
        /// line through Update, so the list keeps the same object. Both text cells are then
        /// refreshed by hand, and the dialog is disposed when the method returns.
        /// </summary>
        private void edit(DataGridViewRow row)
        {
            ListenerLine listenerLine = row.Tag as ListenerLine;
            using EditListenerLine dlgEditListenerLine = new EditListenerLine(
                listenerLine.X1, listenerLine.Z1, listenerLine.X2, listenerLine.Z2, listenerLine.Name);
            // Cancel leaves the line and row untouched and raises no Changed.
            if (dlgEditListenerLine.ShowDialog() == DialogResult.OK)
            {
                listenerLine.Update(
                    dlgEditListenerLine.ListenerLine.X1,
                    dlgEditListenerLine.ListenerLine.Z1,
                    dlgEditListenerLine.ListenerLine.X2,
                    dlgEditListenerLine.ListenerLine.Z2,
                    dlgEditListenerLine.ListenerLine.Name);
                row.Cells[1].Value = listenerLine.Name;
                row.Cells[2].Value = listenerLine.ToString();
                Changed?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Each selected row that carries a line loses both the line from the list and the row from
        /// the grid; Changed is raised once afterwards.
        /// </summary>
        internal void DeleteSelected()
        {
            foreach(DataGridViewRow row in this.grid.SelectedRows)
            {
                ListenerLine l = row.Tag as ListenerLine;
                if (l != null)
                {
                    this.listenerLines.Remove(l);
                    this.grid.Rows.RemoveAt(row.Index);
                }
            }

            Changed?.Invoke(this, new EventArgs());
        }

        private void initGrid()
        {
            this.grid.AutoSize = true;
            this.grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            this.grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            this.grid.Dock = DockStyle.Fill;
            this.grid.AllowDrop = false;
            this.grid.AllowUserToAddRows = false;
            // Users cannot add or delete rows directly, so all changes go through this class and
            // keep list and grid matched.
            this.grid.AllowUserToDeleteRows = false;
            this.grid.BackgroundColor = SystemColors.Window;
            this.grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.grid.MultiSelect = true;
            this.grid.AllowUserToOrderColumns = false;
            this.grid.RowHeadersVisible = false;
            this.grid.AllowUserToResizeRows = false;
            this.grid.AllowUserToResizeColumns = true;
            this.grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.grid.SelectionChanged += Grid_SelectionChanged;
            this.grid.MouseClick += this.grid_MouseClick;
            this.grid.CellContentClick += Grid_CellContentClick;
            this.grid.SortCompare += this.grid_SortCompare;
            this.grid.CellDoubleClick += Grid_CellDoubleClick;
        }

        private void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A row index of -1 is the header row, which has no line to edit.
            if (e.RowIndex >= 0)
            {
                DataGridViewRow row = this.grid.Rows[e.RowIndex];
                edit(row);
            }
        }

        private void grid_SortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            if (e.Column == this.cnLength)
            {
                ListenerLine l1 = this.grid.Rows[e.RowIndex1].Tag as ListenerLine;
                ListenerLine l2 = this.grid.Rows[e.RowIndex2].Tag as ListenerLine;
                if (l1 != null && l2 != null)
                {
                    // Lengths are compared in tenths and rounded, so lines differing by less than
                    // about 0.05 count as equal: 2.34 against 2.30 gives Math.Round(0.4) = 0,
                    // while 2.4 against 2.3 gives 1. Other columns keep the grid's default
                    // comparison.
                    e.SortResult = (int)Math.Round(l1.GetLength() * 10f - l2.GetLength() * 10f);
                    e.Handled = true;
                }
            }
        }

        private void Grid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Column 0 is the Visible checkbox; as all columns are read-only, the tick changes
            // only through this code, which sets it from the line.
            if (e.ColumnIndex == 0 && e.RowIndex >= 0)
            {
                DataGridViewRow row = this.grid.Rows[e.RowIndex];
                DataGridViewCheckBoxCell cell = row.Cells[0] as DataGridViewCheckBoxCell;
                ListenerLine listenerLine = row.Tag as ListenerLine;
                if (listenerLine != null)
                {
                    listenerLine.Visible = !listenerLine.Visible;
                    cell.Value = listenerLine.Visible;
                }

                Changed?.Invoke(this, new EventArgs());
            }
        }

        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            // Walks every row, not only the changed ones, so every line's Selected flag matches
            // the grid; Changed is raised on each selection change.
            foreach(DataGridViewRow row in this.grid.Rows)
            {
                ListenerLine listenerLine = row.Tag as ListenerLine;
                if (listenerLine != null)
                {
                    listenerLine.Selected = row.Selected;
                }
            }

            Changed?.Invoke(this, new EventArgs());
        }

        private void grid_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                this.showContextMenu(e.Location);
            }
        }

        private void showContextMenu(Point pos)
        {
            this.grid.ContextMenu.Show(this.grid, pos);
        }

        private void initColumns()
        {
            // Fill weights 50, 100 and 60 split the width in that ratio, so Visible gets 50/210,
            // about 24 percent, subject to the minimum widths.
            this.cnVisible.HeaderText = "Visible";
            this.cnVisible.FillWeight = 50;
            this.cnVisible.MinimumWidth = 50;

            this.cnName.HeaderText = "Listener line";
            this.cnName.FillWeight = 100;
            this.cnName.MinimumWidth = 60;

            this.cnLength.HeaderText = "Length";
            this.cnLength.FillWeight = 60;
            this.cnLength.MinimumWidth = 60;

            DataGridViewColumn[] cols = new DataGridViewColumn[]
            {
                this.cnVisible,
                this.cnName,
                this.cnLength
            };

            foreach (DataGridViewColumn c in cols)
            {
                // Read-only on every column, including the checkbox, leaves Grid_CellContentClick
                // as the only way to toggle visibility.
                c.ReadOnly = true;
                c.SortMode = DataGridViewColumnSortMode.Automatic;
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            this.grid.Columns.AddRange(cols);
        }

        internal void ShowAddDialog()
        {
            using EditListenerLine dlgEditListenerLine = new EditListenerLine();
            if (dlgEditListenerLine.ShowDialog() == DialogResult.OK)
            {
                // The object built by the dialog is itself added to the list and tagged on the new
                // row.
                ListenerLine listenerLine = dlgEditListenerLine.ListenerLine;
                this.Add(listenerLine, emitChanged: true);
            }
        }

        internal void ResetListenerLines()
        {
            // The list is cleared at once, while the rows may be cleared later on the UI thread;
            // no Changed is raised.
            this.listenerLines.Clear();
            this.gridClear();
        }

        private delegate void GridClearDelegate();
        /// <summary>
        /// Uses the same UI-thread posting as gridAddRow.
        /// </summary>
        private void gridClear()
        {
            try
            {
                if (this.grid.InvokeRequired)
                {
                    GridClearDelegate d = new GridClearDelegate(this.gridClear);
                    this.grid.BeginInvoke(d);
                }
                else
                {
                    this.grid.Rows.Clear();
                }
            }
            catch
            {
            }
        }
    }
}
