/*
 * Text-box grid column whose new cells are cloned from a FocusLineParameterValueCell template.
 */
using System.Windows.Forms;


namespace Calderix.Focus.ParametersControl
{
	internal class FocusLineParameterValueColumn : DataGridViewTextBoxColumn
	{
		public FocusLineParameterValueColumn()
		{
			CellTemplate = new FocusLineParameterValueCell();
		}
	}
}
