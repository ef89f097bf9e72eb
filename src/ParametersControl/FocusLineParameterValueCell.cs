/*
 * Grid cell that shows and edits one setting shared by a group of LineFocusParameters, or by a
 * list of position-sensor or cardioid-switch data. Connect picks the matching entries, and each
 * edit (click, key press, CommitEdit, increment, rotation) writes one result to all of them, while
 * reads use the first entry. Paint draws either a checkbox, shown mixed when the entries disagree,
 * or the value text. It calls drawWarning on disagreement and drawButton for position sensors.
 * Flag and switch changes also show or hide the child rows registered through AddChild.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Windows.Forms.VisualStyles;
using Calderix.Communication.Types;
using System.Globalization;


namespace Calderix.Focus.ParametersControl
{
	internal class FocusLineParameterValueCell : FocusLineParameterControlCell
	{
		private int channel;
		private int index;
		/// <summary>
		/// Bit mask owned by this cell. A parameter joins only if its ValidFlags contain every bit,
		/// and the checkbox is checked when Flags contain every bit. With a mask of 0 both tests
		/// are always true.
		/// </summary>
		private int flagValue;
		private FocusLineParameterValueCellType type;
		private FocusLineParameterValueCellMode mode;

		/// <summary>
		/// When true, NoData reports false even with no connected entries, so a parent's
		/// UpdateChildVisible does not hide this row for lack of data.
		/// </summary>
		public bool NoHide = false;

		private List<LineFocusParameters> parameterList = new List<LineFocusParameters>();
		private List<DataType> auxDataList = new List<DataType>();

		/// <summary>
		/// A left press inside checkBoxRect sets active. Mouse up or leaving the cell clears it,
		/// and re-entering while the button is still down sets it again. OnClick toggles only while
		/// active is set, and Paint uses it for the hot checkbox states.
		/// </summary>
		private bool mouseDown = false;
		private bool active = false;
		private bool buttonActive = false;

		private List<DataGridViewRow> children = new List<DataGridViewRow>();

		/// <summary>
		/// Uses "." as the decimal separator, so CommitEdit parses the same text under any current
		/// culture. Commas are replaced with dots before parsing.
		/// </summary>
		private NumberFormatInfo provider = new NumberFormatInfo();

		/// <summary>
		/// Degrees of rotation that RotateValue and RotateInit map onto the whole value range.
		/// </summary>
		private const int maxAngle = 265;

		/// <summary>
		/// Checkbox bounds relative to the cell, set in Paint and tested against the cell-relative
		/// mouse location in OnMouseDown. It stays empty until the first paint, and an empty
		/// rectangle contains no point, so earlier presses never activate.
		/// </summary>
		private Rectangle checkBoxRect;

		/// <summary>
		/// Defaults for the column's cell template: no type, default mode, channel 0, index 0, mask
		/// 0.
		/// </summary>
		public FocusLineParameterValueCell()
			: this(0, 0, FocusLineParameterValueCellType.None, FocusLineParameterValueCellMode.Default, 0)
		{
		}

		public FocusLineParameterValueCell(int channel, int index, FocusLineParameterValueCellType type, FocusLineParameterValueCellMode mode, int flagValue)
		{
			this.channel = channel;
			this.index = index;
			this.type = type;
			this.mode = mode;
			this.flagValue = flagValue;

			provider.NumberDecimalSeparator = ".";
			provider.PositiveSign = "+";
			provider.NegativeSign = "-";
		}

		/// <summary>
		/// return true if we have no data to show and we're not asked to show
		/// </summary>
		public bool NoData
		{
			get
			{
				if (parameterList.Count == 0 && auxDataList.Count == 0 && !NoHide)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Connect only appends, so Reset detaches everything before reconnecting. With both lists
		/// empty the state is unchecked and uniform, so every child row becomes hidden.
		/// </summary>
		public void Reset()
		{
			parameterList.Clear();
			auxDataList.Clear();

			UpdateChildVisible();
		}

		public void AddChild(DataGridViewRow row)
		{
			if(!children.Contains(row))
			{
				children.Add(row);
			}

			UpdateChildVisible();
		}

		/// <summary>
		/// Children are shown when this cell is checked or its entries disagree. A child whose
		/// second cell is a value cell with NoData stays hidden either way. Example: a Flag cell
		/// whose two parameters have the bit set and clear is mixed, so its children show.
		/// </summary>
		public void UpdateChildVisible()
		{
			if (children.Count > 0)
			{
				bool show = false;

				bool currentData = getCheckedStateFromFlag();
				bool otherData = hasDifferentData();

				if (currentData || otherData)
				{
					show = true;
				}

				foreach (DataGridViewRow row in children)
				{
					bool visible = show;

					var valueCell = row.Cells[1] as FocusLineParameterValueCell;

					if (valueCell != null && valueCell.NoData)
					{
						visible = false;
					}

					row.Visible = visible;
				}
			}
		}

		/// <summary>
		/// init the cell from the cell type definition
		/// </summary>
		public void Init()
		{
			// Only Value cells become editable. A type not listed here keeps its current ReadOnly.
			switch (type)
			{
				case FocusLineParameterValueCellType.Flag:
				{
					this.ReadOnly = true;
					break;
				}
				case FocusLineParameterValueCellType.None:
				{
					this.ReadOnly = true;
					break;
				}
				case FocusLineParameterValueCellType.Value:
				{
					this.ReadOnly = false;
					break;
				}
				case FocusLineParameterValueCellType.PositionSensor:
				{
					this.ReadOnly = true;
					break;
				}
				case FocusLineParameterValueCellType.CardioidSwitch:
				{
					this.ReadOnly = true;
					break;
				}
			}
		}

		#region event handler

		protected override void OnClick(DataGridViewCellEventArgs e)
		{
			base.OnClick(e);

			// Flag and switch cells toggle only if the press began inside the checkbox.
			switch (type)
			{
				case FocusLineParameterValueCellType.Flag:
				{
					if (active)
					{
						toggleFlag();
					}
					break;
				}
				case FocusLineParameterValueCellType.CardioidSwitch:
				{
					if (active)
					{
						toggleData();
					}
					break;
				}
				case FocusLineParameterValueCellType.PositionSensor:
				{
					if (buttonActive)
					{
						// A press left of buttonArea marks every position sensor entry for
						// readback and as changed.
						foreach (var data in auxDataList)
						{
							data.Readback = true;
							data.Changed = true;
						}
					}
					break;
				}
			}
		}

		protected override void OnMouseDown(DataGridViewCellMouseEventArgs e)
		{
			base.OnMouseDown(e);

			if (e.Button == MouseButtons.Left)
			{
				if (checkBoxRect.Contains(e.Location))
				{
					mouseDown = true;
					active = true;
				}

				if(e.X < buttonArea)
				{
					buttonActive = true;
				}
			}
		}

		protected override void OnMouseUp(DataGridViewCellMouseEventArgs e)
		{
			base.OnMouseUp(e);

			mouseDown = false;
			active = false;
			buttonActive = false;
		}

		/// <summary>
		/// Space toggles, '1' sets and '0' clears. Unlike clicks, keys need no earlier press inside
		/// the checkbox.
		/// </summary>
		protected override void OnKeyPress(KeyPressEventArgs e, int rowIndex)
		{
			base.OnKeyPress(e, rowIndex);

			switch (type)
			{
				case FocusLineParameterValueCellType.Flag:
				{
					if (e.KeyChar == ' ')
					{
						toggleFlag();
					}
					else if (e.KeyChar == '1')
					{
						setFlag();
					}
					else if (e.KeyChar == '0')
					{
						clearFlag();
					}
					break;
				}
				case FocusLineParameterValueCellType.CardioidSwitch:
				{
					if (e.KeyChar == ' ')
					{
						toggleData();
					}
					else if (e.KeyChar == '1')
					{
						setData(true);
					}
					else if (e.KeyChar == '0')
					{
						setData(false);
					}
					break;
				}
			}

		}

		/// <summary>
		/// A Value that is null or not a string becomes "", which matches no case and changes
		/// nothing. For Value cells "2,5" is parsed as 2.5. Text that does not parse is dropped,
		/// and the parameters keep their values.
		/// </summary>
		public void CommitEdit()
		{
			string strValue;

			try
			{
				strValue = ((string)(Value)).Trim();
			}
			catch
			{
				strValue = "";
			}

			switch (type)
			{
				case FocusLineParameterValueCellType.Flag:
				{
					if (strValue == "1")
					{
						setFlag();
					}
					else if (strValue == "0")
					{
						clearFlag();
					}

					break;
				}
				case FocusLineParameterValueCellType.CardioidSwitch:
				{
					if (strValue == "1")
					{
						setData(true);
					}
					else if (strValue == "0")
					{
						setData(false);
					}

					break;
				}
				case FocusLineParameterValueCellType.Value:
				{
					try
					{
						double value = Convert.ToDouble(((string)(Value)).Replace(",", "."), provider);
						setValue(value);
					}
					catch
					{

					}

					break;
				}
			}
		}

		protected override bool MouseEnterUnsharesRow(int rowIndex)
		{
			if (mouseDown)
			{
				active = true;
			}
			return base.MouseEnterUnsharesRow(rowIndex);
		}

		protected override bool MouseLeaveUnsharesRow(int rowIndex)
		{
			active = false;
			return base.MouseLeaveUnsharesRow(rowIndex);
		}

		#endregion

		#region value handlers

		/// <summary>
		/// Example: mask 0x4 with ValidFlags 0x6 gives 0x4 &amp; 0x6 = 0x4, so it joins. ValidFlags
		/// 0x2 gives 0, so it does not. Auxiliary data is kept only when its class matches the cell
		/// type.
		/// </summary>
		public void Connect(List<LineFocusParameters> parameters, List<DataType> auxData)
		{
			foreach (var param in parameters)
			{
				if (param.Channel == channel && param.FunctionIndex == index && (flagValue & param.ValidFlags) == flagValue)
				{
					parameterList.Add(param);
				}
			}

			if (auxData != null)
			{
				foreach (var data in auxData)
				{
					if (type == FocusLineParameterValueCellType.PositionSensor && data is PositionSensor)
					{
						auxDataList.Add(data);
					}

					if (type == FocusLineParameterValueCellType.CardioidSwitch && data is CardioidSwitch)
					{
						auxDataList.Add(data);
					}
				}
			}

			UpdateChildVisible();
		}

		/// <summary>
		/// A mixed state counts as unchecked, so the first toggle sets the bit on every parameter.
		/// Otherwise it flips the common state.
		/// </summary>
		private void toggleFlag()
		{
			bool current = getCheckedStateFromFlag();

			if (hasDifferentData())
			{
				current = false;
			}

			foreach (var param in parameterList)
			{
				if (current)
				{
					param.Flags = param.Flags & ~flagValue;
				}
				else
				{
					param.Flags = param.Flags | flagValue;
				}
			}

			UpdateChildVisible();
		}

		/// <summary>
		/// Same rule as toggleFlag, applied to the On state of every cardioid switch.
		/// </summary>
		private void toggleData()
		{
			bool current = getCheckedStateFromFlag();

			if (hasDifferentData())
			{
				current = false;
			}

			foreach (DataType data in auxDataList)
			{
				if (type == FocusLineParameterValueCellType.CardioidSwitch && data is CardioidSwitch)
				{
					if (current)
					{
						((CardioidSwitch)data).On = false;
					}
					else
					{
						((CardioidSwitch)data).On = true;
					}
				}
			}

			UpdateChildVisible();
		}

		private void setData(bool on)
		{
			foreach (DataType data in auxDataList)
			{
				if (type == FocusLineParameterValueCellType.CardioidSwitch && data is CardioidSwitch)
				{
					((CardioidSwitch)data).On = on;
				}
			}

			UpdateChildVisible();
		}

		/// <summary>
		/// Precision keeps 2 decimals, Integer keeps 0, and every other mode, Log included, keeps
		/// 1. Math.Round rounds halves to even, so in Integer mode 2.5 becomes 2 and 3.5 becomes 4.
		/// </summary>
		private void setValue(double value)
		{
			if (mode == FocusLineParameterValueCellMode.Precision)
			{
				value = Math.Round(value, 2);
			}
			else if (mode == FocusLineParameterValueCellMode.Integer)
			{
				value = Math.Round(value, 0);
			}
			else
			{
				value = Math.Round(value, 1);
			}

			foreach (var param in parameterList)
			{
				param.Value = value;
			}
		}

		/// <summary>
		/// The step is added to the first entry only, and the sum is written to all of them.
		/// Example in Precision mode: 1.234 + 0.1 = 1.334, which is stored as 1.33 on every entry,
		/// even ones that held other values.
		/// </summary>
		private void setValueRelative(double value)
		{
			if (mode == FocusLineParameterValueCellMode.Precision)
			{
				value = Math.Round(value, 2);
			}
			else if (mode == FocusLineParameterValueCellMode.Integer)
			{
				value = Math.Round(value, 0);
			}
			else
			{
				value = Math.Round(value, 1);
			}

			if (parameterList.Count > 0)
			{
				value = parameterList[0].Value + value;
				setValue(value);
			}
		}

		/// <summary>
		/// Log mode scales instead of stepping. Example: 100 becomes 100 * 1.02 + 1 = 103.0, and
		/// DecValue takes 103 to 103 / 1.02 - 1 ≈ 99.98, stored as 100.0.
		/// </summary>
		public void IncValue()
		{
			if (type == FocusLineParameterValueCellType.Value)
			{
				if (mode == FocusLineParameterValueCellMode.Log)
				{
					if (parameterList.Count > 0)
					{
						double value = parameterList[0].Value;

						value = value * 1.02 + 1;

						setValue(value);
					}
				}
				else
				{
					float step;

					if (mode == FocusLineParameterValueCellMode.Precision)
					{
						step = 0.1f;
					}
					else if (mode == FocusLineParameterValueCellMode.Integer)
					{
						step = 1.0f;
					}
					else
					{
						step = 0.5f;
					}

					setValueRelative(step);
				}
			}
		}

		public void DecValue()
		{
			if (type == FocusLineParameterValueCellType.Value)
			{
				if (mode == FocusLineParameterValueCellMode.Log)
				{
					if (parameterList.Count > 0)
					{
						double value = parameterList[0].Value;

						value = value / 1.02 - 1;

						setValue(value);
					}
				}
				else
				{
					float step;

					if (mode == FocusLineParameterValueCellMode.Precision)
					{
						step = -0.1f;
					}
					else if (mode == FocusLineParameterValueCellMode.Integer)
					{
						step = -1.0f;
					}
					else
					{
						step = -0.5f;
					}

					setValueRelative(step);
				}
			}
		}

		/// <summary>
		/// Maps a dial angle of 0 to 265 degrees onto a value. In Log mode, angle 0 gives 10^0 + 9
		/// = 10 and angle 265 gives 10^4.31 + 9 ≈ 20427, and MinValue and MaxValue play no part. In
		/// linear mode, min -10 and max 10 at 132.5 degrees give 0.
		/// </summary>
		public void RotateValue(float currentAngle)
		{
			if (type != FocusLineParameterValueCellType.Value)
			{
				return;
			}

			if (parameterList.Count < 1)
			{
				return;
			}

			double value = parameterList[0].Value;

			double maxValue = parameterList[0].MaxValue;
			double minValue = parameterList[0].MinValue;

			if (mode == FocusLineParameterValueCellMode.Log)
			{
				value = (float)Math.Pow(10, 4.31 * (currentAngle / maxAngle)) + 9;
			}
			else
			{
				value = ((maxValue - minValue) * (currentAngle / maxAngle)) + minValue;
			}

			setValue(value);
		}

		/// <summary>
		/// Inverse of RotateValue, giving the dial its starting angle. Example: a Log value of 10
		/// gives log10(1) = 0, so 0 degrees. A linear value equal to MaxValue gives 265.
		/// </summary>
		public float RotateInit()
		{
			if (type != FocusLineParameterValueCellType.Value)
			{
				return 0;
			}

			if (parameterList.Count < 1)
			{
				return 0;
			}

			float angle = 0;

			double value = parameterList[0].Value;
			double maxValue = parameterList[0].MaxValue;
			double minValue = parameterList[0].MinValue;

			if (mode == FocusLineParameterValueCellMode.Log)
			{
				angle = (float)Math.Round(maxAngle * (Math.Log10(value - 9) / 4.31));
			}
			else
			{
				angle = (float)Math.Round((value - minValue) * maxAngle / (maxValue - minValue));
			}

			return angle;
		}

		private void setFlag()
		{
			foreach (var param in parameterList)
			{
				param.Flags = param.Flags | flagValue;
			}

			UpdateChildVisible();
		}

		private void clearFlag()
		{
			foreach (var param in parameterList)
			{
				param.Flags &= ~flagValue;
			}

			UpdateChildVisible();
		}

		/// <summary>
		/// The first parameter decides the state. For cardioid switches, the first switch's On
		/// overrides it.
		/// </summary>
		private bool getCheckedStateFromFlag()
		{
			bool checkedState = false;

			if (parameterList.Count > 0)
			{
				checkedState = (parameterList[0].Flags & flagValue) == flagValue;
			}

			if (type == FocusLineParameterValueCellType.CardioidSwitch)
			{
				if (auxDataList.Count > 0)
				{
					var cardioidSwitch = auxDataList[0] as CardioidSwitch;

					if (cardioidSwitch != null)
					{
						checkedState = cardioidSwitch.On;
					}
				}
			}

			return checkedState;
		}

		/// <summary>
		/// Compares every pair of entries. Cells with fewer than two entries, and PositionSensor or
		/// None cells, never report a difference.
		/// </summary>
		private bool hasDifferentData()
		{
			bool result = false;

			if (type == FocusLineParameterValueCellType.CardioidSwitch)
			{
				foreach (DataType data0 in auxDataList)
				{
					foreach (DataType data1 in auxDataList)
					{
						if (data0 is CardioidSwitch && data1 is CardioidSwitch)
						{
							if (((CardioidSwitch)data0).On != ((CardioidSwitch)data1).On)
							{
								result = true;
							}
						}
					}
				}
			}
			else
			{
				foreach (var param0 in parameterList)
				{
					foreach (var param1 in parameterList)
					{
						switch (type)
						{
							case FocusLineParameterValueCellType.Flag:
							{
								if ((param0.Flags & flagValue) != (param1.Flags & flagValue))
								{
									result = true;
								}

								break;
							}
							case FocusLineParameterValueCellType.Value:
							{
								if (param0.Value != param1.Value)
								{
									result = true;
								}

								break;
							}
						}
					}
				}
			}

			return result;
		}

		#endregion

		/// <summary>
		/// Init makes value cells writable in the read-only value column. Mono still inherits the
		/// column's read-only state, so the cell's own setting is applied here.
		/// </summary>
		public override DataGridViewElementStates GetInheritedState(int rowIndex)
		{
			DataGridViewElementStates state = base.GetInheritedState(rowIndex);
			return ReadOnly ? state : state & ~DataGridViewElementStates.ReadOnly;
		}

		/// <summary>
		/// Paint writes Value on every pass. An equal value is not stored again, because under Mono
		/// each store raises CellValueChanged and repaints the cell, which never lets the grid rest.
		/// </summary>
		protected override bool SetValue(int rowIndex, object value)
		{
			if (Equals(GetValue(rowIndex), value))
			{
				return true;
			}

			return base.SetValue(rowIndex, value);
		}

		/// <summary>
		/// Auxiliary text takes precedence over parameter text. If neither exists and Value is not
		/// a string, nothing is drawn, not even the background.
		/// </summary>
		protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, 
			DataGridViewElementStates cellState, object value, object formattedValue, string errorText, 
			DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, 
			DataGridViewPaintParts paintParts)
		{
			string strValue = Value as string;

			if (parameterList.Count > 0)
			{
				strValue = parameterList[0].ToString();
			}

			if (auxDataList.Count > 0)
			{
				strValue = auxDataList[0].ToString();
			}

			if (strValue == null)
			{
				return;
			}

			bool checkedState = getCheckedStateFromFlag();

			bool hasDifferentData = this.hasDifferentData();

			// base function draws frame and paint color
			paintParts = paintParts & ~(DataGridViewPaintParts.ContentForeground);

			// The base class draws background and border only. Text and glyphs are drawn below.
			base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);

			prepareBounds(cellBounds);

			if (hasDifferentData)
			{
				drawWarning(graphics);
			}

			if (type == FocusLineParameterValueCellType.Flag || type == FocusLineParameterValueCellType.CardioidSwitch)
			{
				CheckBoxState state = CheckBoxState.UncheckedNormal;

				if (checkedState)
				{
					state = CheckBoxState.CheckedNormal;
				}

				// Mixed takes precedence over checked, and a pending press swaps each state for
				// its hot variant.
				if (hasDifferentData)
				{
					state = CheckBoxState.MixedNormal;
				}

				if (active)
				{
					state = CheckBoxState.UncheckedHot;

					if (checkedState)
					{
						state = CheckBoxState.CheckedHot;
					}

					if (hasDifferentData)
					{
						state = CheckBoxState.MixedHot;
					}
				}

				// Mirrors the state into Value as "1" or "0", which CommitEdit reads back.
				Value = checkedState ? "1" : "0";

				Size size = CheckBoxRenderer.GetGlyphSize(graphics, state);

				Point loc = new Point(x + width - size.Width - 3, y + (height - size.Height) / 2);

				// Stored without the cell's x and y so it matches OnMouseDown's cell-relative
				// coordinates.
				checkBoxRect = new Rectangle(new Point(width - size.Width - 3, (height - size.Height) / 2), size);

				CheckBoxRenderer.DrawCheckBox(graphics, loc, state);
			}
			else if (type == FocusLineParameterValueCellType.Value || type == FocusLineParameterValueCellType.PositionSensor)
			{
				Value = strValue;

				prepareCellText(strValue, cellStyle);

				drawCellText(graphics);
			}

			if (type == FocusLineParameterValueCellType.PositionSensor)
			{
				drawButton(graphics);
			}
		}
	}
}
