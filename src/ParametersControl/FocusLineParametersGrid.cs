using System.Windows.Forms;
using Calderix.Communication.Types;

namespace Calderix.Focus.ParametersControl
{
    internal class FocusLineParametersGrid : DataGridView
    {
        // helper flag for abort cell edit
        public bool AbortEdit = false;


        
        public FocusLineParametersGrid()
        {
            // Double buffering avoids flicker from the frequent Refresh calls while dragging and
            // feeding.
            this.DoubleBuffered = true;
        }
        
        protected override bool ProcessDataGridViewKey(KeyEventArgs e)
        {
            // ESCAPE
            if (e.KeyCode == Keys.Escape)
            {
                // Only an Escape during editing sets the flag, because CellEndEdit only checks it
                // when an edit ends.
                if (this.IsCurrentCellInEditMode) // in Edit Mode
                {
                    // may the cell.commitedit method for no changes?
                    // so it was shrewd to set a flag. if true then abort the edit!
                    AbortEdit = true;
                }
            }
            // INSERT
            else if (e.KeyCode == Keys.Insert && e.Modifiers == Keys.None)
            {
                // Insert with no modifier opens the editor with all text selected, since value
                // cells are read-only otherwise.
                this.BeginEdit(true);
            }
            
            return base.ProcessDataGridViewKey(e);
        }
    }
}
