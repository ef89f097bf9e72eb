/*
 * Custom DataGridView cells and columns that paint a device object, held as the cell value,
 * instead of the grid's default text. The base cell keeps its drawing state in fields shared by
 * its helpers, which must run in order: prepareBounds sets the inset rectangle, prepareCellText
 * measures and shortens the text against that width and picks its colour, then drawFillRectangle
 * and drawCellText use both. Each column only installs its own cell template. Each painting cell
 * first lets the base class paint everything except the foreground content, then draws its own
 * text over that.
 */
using Calderix.GUI;
using System.Drawing;
using System.Windows.Forms;

namespace Calderix.Focus.DeviceList
{
    /// <summary>
    /// Drawing state lives in fields that are overwritten on every paint, so the values only hold
    /// between the prepare and draw calls of a single Paint.
    /// </summary>
    class FocusLineDeviceListCell : DataGridViewTextBoxCell
    {
        /// <summary>
        /// Both brushes are reused and recoloured on each paint rather than created per call;
        /// Dispose releases them.
        /// </summary>
        private SolidBrush brush = new SolidBrush(Color.White);
        private SolidBrush textBrush = new SolidBrush(Color.Black);
        protected int cellTextWidth;
        protected int cellTextHeight;
        protected string cellText = "";

        protected int x;
        protected int y;
        protected int width;
        protected int height;
        /// <summary>
        /// Inset in pixels on each side of the cell bounds.
        /// </summary>
        protected int pad = 2;

        private Font font;

        protected void prepareBounds(Rectangle cellBounds)
        {
            // Example: bounds at (10, 5), 100 by 22, with pad 2 give x 12, y 7, width 95, height
            // 17; one more pixel comes off width and height after the two pads.
            this.x = cellBounds.Left + this.pad;
            this.y = cellBounds.Top + this.pad;
            this.width = cellBounds.Width - this.pad * 2 - 1;
            this.height = cellBounds.Height - this.pad * 2 - 1;
        }

        protected void prepareCellText(string text, DataGridViewCellStyle cellStyle)
        {
            this.font = cellStyle.Font;
            this.cellText = text;
            this.cellTextWidth = TextRenderer.MeasureText(this.cellText, this.font).Width;
            // Height is measured once on the full text and is not remeasured after shortening.
            this.cellTextHeight = TextRenderer.MeasureText(this.cellText, this.font).Height;
            bool shortened = false;
            // Width already excludes the pads, and the test adds them again, so with width 95 the
            // text must fit in 91 pixels. Each pass drops one character and remeasures with the
            // ellipsis attached, so the stored width includes it.
            while (this.cellTextWidth + (2 * this.pad) > this.width)
            {
                // Stops at one character so the text never becomes empty; that character plus the
                // ellipsis may still be wider than the cell.
                if (this.cellText.Length <= 1)
                {
                    break;
                }

                this.cellText = this.cellText.Substring(0, this.cellText.Length - 1);
                this.cellTextWidth = TextRenderer.MeasureText(this.cellText + "…", this.font).Width;
                shortened = true;
            }

            // The ellipsis is appended only once, after the loop, matching the width already
            // measured with it.
            if (shortened) this.cellText += "…";
            // Selected rows take the style's selection fore colour so the text stays readable on
            // the selection background.
            if (this.Selected)
            {
                this.textBrush.Color = cellStyle.SelectionForeColor;
            }
            else
            {
                this.textBrush.Color = cellStyle.ForeColor;
            }
        }

        protected void drawFillRectangle(Graphics graphics, Color color)
        {
            this.brush.Color = color;
            // Fills only the inset rectangle, leaving the pad strip of base-painted background
            // around it.
            graphics.FillRectangle(
                this.brush, 
                this.x,
                this.y,
                this.width,
                this.height);
        }

        protected void drawCellText(Graphics graphics)
        {
            // Centres using the measured sizes; if the text is still wider than the cell the
            // offset goes negative and the text starts left of x.
            graphics.DrawString(
                this.cellText,
                this.font,
                this.textBrush,
                (float)this.x + (this.width - this.cellTextWidth) / 2,
                (float)this.y + (this.height - this.cellTextHeight) / 2);
        }

        /// <summary>
        /// Only the two brushes are owned here; the font comes from the cell style and is not
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.brush.Dispose();
                this.textBrush.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    class FocusLineDeviceListDeviceAddrColumn : DataGridViewTextBoxColumn
    {
        public FocusLineDeviceListDeviceAddrColumn() : base()
        {
            // Setting CellTemplate makes every new row in this column get a clone of this cell
            // type.
            this.CellTemplate = new FocusLineDeviceListDeviceAddrCell();
        }
    }

    class FocusLineDeviceListFocusTypeColumn : DataGridViewTextBoxColumn
    {
        public FocusLineDeviceListFocusTypeColumn() : base()
        {
            this.CellTemplate = new FocusLineDeviceListFocusTypeCell();
        }
    }

    class FocusLineDeviceListGroupColumn : DataGridViewTextBoxColumn
    {
        public FocusLineDeviceListGroupColumn() : base()
        {
            this.CellTemplate = new FocusLineDeviceListGroupCell();
        }
    }

    class FocusLineDeviceListMuteColumn : DataGridViewTextBoxColumn
    {
        public FocusLineDeviceListMuteColumn() : base()
        {
            this.CellTemplate = new FocusLineDeviceListMuteCell();
        }
    }

    class FocusLineDeviceListNameColumn : DataGridViewTextBoxColumn
    {
        public FocusLineDeviceListNameColumn() : base()
        {
            this.CellTemplate = new FocusLineDeviceListNameCell();
        }
    }

    class FocusLineDeviceListStatusCell : FocusLineDeviceListCell
    {
        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // Reads the cell's own Value rather than the value parameter; anything that is not a
            // FocusBaseData leaves just the base-painted background.
            FocusBaseData focusBaseData = this.Value as FocusBaseData;

            // The device object's own text is left out of the base paint, and the status colour
            // rectangle is drawn over the background, inset by pad.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value,
                formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);

            if (focusBaseData == null) return;
            this.prepareBounds(cellBounds);

            string txt;
            Color color = Color.LightGray;

            // Virtual is tested before online, so a virtual device shows "Virtual" whatever its
            // online state.
            if (focusBaseData.IsVirtual())
            {
                txt = "Virtual";
                color = CalderixNetColor.Blue;
            }
            else if (focusBaseData.IsOnline())
            {
                txt = "Online";
                color = CalderixNetColor.Green;
            }
            else
            {
                txt = "Offline";
                color = CalderixNetColor.Red;
            }

            // Text is prepared after the bounds, because shortening needs the width, and the fill
            // is drawn before the text so the text lands on top.
            this.prepareCellText(txt, cellStyle);
            this.drawFillRectangle(graphics, color);
            this.drawCellText(graphics);
        }
    }

    class FocusLineDeviceListStatusColumn : DataGridViewTextBoxColumn
    {
        public FocusLineDeviceListStatusColumn() : base()
        {
            this.CellTemplate = new FocusLineDeviceListStatusCell();
        }
    }
}

namespace Calderix.Focus.DeviceList
{
    /// <summary>
    /// Paints one text of the row's device, centred and shortened like the status text.
    /// </summary>
    abstract class FocusLineDeviceListTextCell : FocusLineDeviceListCell
    {
        /// <summary>
        /// Supplies the text to paint for the row's device; it is shortened and centred like the
        /// status text.
        /// </summary>
        protected abstract string getText(FocusBaseData focusBaseData);

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            FocusBaseData focusBaseData = this.Value as FocusBaseData;

            // The device object's own text is left out of the base paint.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value,
                formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);

            if (focusBaseData == null) return;
            this.prepareBounds(cellBounds);
            // No fill is drawn, so the base-painted background, including the selection colour,
            // shows behind the text.
            this.prepareCellText(getText(focusBaseData), cellStyle);
            this.drawCellText(graphics);
        }
    }

    class FocusLineDeviceListDeviceAddrCell : FocusLineDeviceListTextCell
    {
        protected override string getText(FocusBaseData focusBaseData)
        {
            // The address is turned into its string form for measuring and drawing.
            return focusBaseData.GetDeviceAddr().ToString();
        }
    }

    class FocusLineDeviceListNameCell : FocusLineDeviceListTextCell
    {
        protected override string getText(FocusBaseData focusBaseData)
        {
            return focusBaseData.GetDeviceName();
        }
    }

    class FocusLineDeviceListFocusTypeCell : FocusLineDeviceListTextCell
    {
        protected override string getText(FocusBaseData focusBaseData)
        {
            return focusBaseData.GetFocusType();
        }
    }

    /// <summary>
    /// The Mute and Group columns are hidden; their cells paint as plain device list cells.
    /// </summary>
    class FocusLineDeviceListMuteCell : FocusLineDeviceListCell
    {
    }

    class FocusLineDeviceListGroupCell : FocusLineDeviceListCell
    {
    }
}
