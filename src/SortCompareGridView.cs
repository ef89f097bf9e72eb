using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Calderix.Focus
{
    /// <summary>
    /// A DataGridView whose column sort raises SortCompare for every pair of rows, as the lists'
    /// own orders need. Mono sorts a column by its cell values and never raises SortCompare.
    /// </summary>
    internal class SortCompareGridView : DataGridView
    {
        public override void Sort(DataGridViewColumn dataGridViewColumn, ListSortDirection direction)
        {
            // The rows are ordered before any of them moves, so the row indexes passed to
            // SortCompare still name the rows compared.
            DataGridViewRow[] rows = Rows.Cast<DataGridViewRow>().OrderBy(r => r, new RowComparer(this, dataGridViewColumn, direction)).ToArray();
            DataGridViewRow[] selected = SelectedRows.Cast<DataGridViewRow>().ToArray();
            Rows.Clear();
            Rows.AddRange(rows);
            ClearSelection();
            foreach (DataGridViewRow row in selected)
                row.Selected = true;
            dataGridViewColumn.HeaderCell.SortGlyphDirection = direction == ListSortDirection.Ascending ? SortOrder.Ascending : SortOrder.Descending;
        }

        private class RowComparer : IComparer<DataGridViewRow>
        {
            private SortCompareGridView grid;
            private DataGridViewColumn column;
            private ListSortDirection direction;

            public RowComparer(SortCompareGridView grid, DataGridViewColumn column, ListSortDirection direction)
            {
                this.grid = grid;
                this.column = column;
                this.direction = direction;
            }

            /// <summary>
            /// Rows that no SortCompare handler orders are compared by the text of their values.
            /// </summary>
            public int Compare(DataGridViewRow row1, DataGridViewRow row2)
            {
                DataGridViewSortCompareEventArgs e = new DataGridViewSortCompareEventArgs(column,
                    row1.Cells[column.Index].Value, row2.Cells[column.Index].Value, row1.Index, row2.Index);
                grid.OnSortCompare(e);

                int result = e.Handled ? e.SortResult : string.Compare(Convert.ToString(e.CellValue1), Convert.ToString(e.CellValue2));
                return direction == ListSortDirection.Ascending ? result : -result;
            }
        }
    }
}
