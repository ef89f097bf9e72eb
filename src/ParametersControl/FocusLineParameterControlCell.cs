/*
 * Supplies the drawing steps for a grid cell that paints its own content. A caller first derives
 * the inner drawing area from the cell bounds, then prepares the text, then paints into that area
 * a warning triangle, a labeled button strip or the right-aligned text. The fields x, y, width,
 * height, font, cellText and its measured size are shared state between these steps. So
 * prepareBounds must run before prepareCellText, and both must run before the draw methods;
 * drawButton also needs the font taken in prepareCellText. The brushes and pen belong to the cell
 * and are released in Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Calderix.Focus.ParametersControl
{
    /// <summary>
    /// extends the DataGridViewTextBoxCell to draw parameter control images.
    /// </summary>
    class FocusLineParameterControlCell : DataGridViewTextBoxCell
    {
        // definition for the parameter value drawing area
        protected int cellTextWidth;
        protected int cellTextHeight;
        protected int x;
        protected int y;
        protected int width;
        protected int height;
        protected string cellText = "";
        private Font font;
        protected int pad = 2;
        protected int buttonArea = 0;

        private SolidBrush brush = new SolidBrush(Color.White);

        private SolidBrush brushWarning = new SolidBrush(Color.FromArgb(0xFF, 0xFF, 0xCC, 0x00));
        private Pen penWarning = new Pen(Color.Black, 2);

        private SolidBrush brushUpdate = new SolidBrush(Color.LightGray);
        private SolidBrush textBrushUpdate = new SolidBrush(Color.Black);

        private SolidBrush textBrush = new SolidBrush(Color.Black);


        /// <summary>
        /// Shrinks the bounds by pad on every side and by one more pixel in width and height; with
        /// pad 2, a 100 x 20 cell at (0,0) gives x=2, y=2, width=95, height=15.
        /// </summary>
        protected void prepareBounds(Rectangle cellBounds)
        {
            x = cellBounds.Left + pad;
            y = cellBounds.Top + pad;
            width = cellBounds.Width - pad * 2 - 1;
            height = cellBounds.Height - pad * 2 - 1;
        }

        protected void prepareCellText(string text, DataGridViewCellStyle cellStyle)
        {
            font = cellStyle.Font;
            cellText = text;

            // The height is taken from the full text and kept after shortening, so vertical
            // centering does not change when characters are dropped.
            cellTextWidth = TextRenderer.MeasureText(cellText, font).Width;
            cellTextHeight = TextRenderer.MeasureText(cellText, font).Height;

            Boolean shortened=false;

            // Drops one character at a time until the text plus both pad margins fits in width,
            // measuring each shorter text together with the ellipsis it will carry; the loop stops
            // at one character, and an empty text passes through unchanged.
            while (cellTextWidth + pad*2 > width)
            {
                if (cellText.Length <= 1) break;

                cellText = cellText.Substring(0, cellText.Length - 1);

                cellTextWidth = TextRenderer.MeasureText(cellText + "…", font).Width;
                shortened = true;
            }

            // The ellipsis is appended only if at least one character was removed, and
            // cellTextWidth already includes it, so right alignment in drawCellText stays exact.
            if (shortened)
            {
                cellText += "…";
            }

            if (this.Selected)
            {
                textBrush.Color = cellStyle.SelectionForeColor;
            }
            else
            {
                textBrush.Color = cellStyle.ForeColor;
            }
        }

        protected void drawWarning(Graphics graphics)
        {
            Point[] warningPolygon = new Point[4];

            // The triangle's apex sits height/2 right of x and its base spans height pixels along
            // the bottom; with x=2, y=2, height 15 the apex covers 9..10 and the base runs from 2
            // to 17.
            int lcx = x + (height/2);

            warningPolygon[0] = new Point(lcx, y);
            warningPolygon[1] = new Point(lcx + 1, y);
            warningPolygon[2] = new Point(x, y + height);
            warningPolygon[3] = new Point(x+height, y + height);

            // Antialiasing applies only to the filled polygon and is reset afterwards, so the
            // following strokes and any later painting on this Graphics use the default mode.
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.FillPolygon(brushWarning, warningPolygon);
            graphics.SmoothingMode = SmoothingMode.Default;

            // Two vertical strokes on the apex column form the mark: a bar from y+8 down to 4
            // pixels above the bottom, then a short dot just below it.
            graphics.DrawLine(penWarning, lcx + 1, y+8, lcx + 1, y + height-4);
            graphics.DrawLine(penWarning, lcx + 1, y + height-3, lcx + 1, y + height - 1);
        }

        protected void drawButton(Graphics graphics)
        {

            string text = "READ";

            int lButtonTextWidth = TextRenderer.MeasureText(text, font).Width;
            int lButtonTextHeight = TextRenderer.MeasureText(text, font).Height;

            // The strip is the label width plus 4 pixels, recorded in buttonArea; the label is
            // drawn 2 pixels in from the left and vertically centered.
            buttonArea = lButtonTextWidth + 4;

            graphics.FillRectangle(brushUpdate, x, y, buttonArea, height);
            graphics.DrawString(text, font, textBrushUpdate, x + 2, y + (height - lButtonTextHeight) / 2);

        }

        protected void drawCellText(Graphics graphics)
        {
            // Starting at width minus the measured text width puts the end of the text, ellipsis
            // included, at the right edge of the area.
            graphics.DrawString(cellText, font, textBrush, x + (width - cellTextWidth), y + (height - cellTextHeight) / 2);
        }

        protected override void Dispose(bool disposing)
        {
            // The brushes and pen are released only on explicit disposal, before the base class
            // cleans up.
            if (disposing)
            {
                brush.Dispose();
                brushWarning.Dispose();
                penWarning.Dispose();
                brushUpdate.Dispose();
                textBrushUpdate.Dispose();
                textBrush.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
