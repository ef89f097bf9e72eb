using System;
using System.Collections;
using System.ComponentModel;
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
            Sort(new RowComparer(this, dataGridViewColumn, direction));
            dataGridViewColumn.HeaderCell.SortGlyphDirection = direction == ListSortDirection.Ascending ? SortOrder.Ascending : SortOrder.Descending;
        }

        private class RowComparer : IComparer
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
            public int Compare(object x, object y)
            {
                DataGridViewRow row1 = (DataGridViewRow)x;
                DataGridViewRow row2 = (DataGridViewRow)y;
                DataGridViewSortCompareEventArgs e = new DataGridViewSortCompareEventArgs(column,
                    row1.Cells[column.Index].Value, row2.Cells[column.Index].Value, row1.Index, row2.Index);
                grid.OnSortCompare(e);

                int result = e.Handled ? e.SortResult : string.Compare(Convert.ToString(e.CellValue1), Convert.ToString(e.CellValue2));
                return direction == ListSortDirection.Ascending ? result : -result;
            }
        }
    }
}
