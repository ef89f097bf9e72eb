/*
 * Shows a read-only dialog with a position's Z value, its height and their sum, each rounded to
 * two decimals; the Copy button puts the sum's shown text on the clipboard.
 */
using System;
using System.Windows.Forms;

namespace Calderix.Focus.DeviceList
{
    public partial class DeviceInfoForm : Form
    {
        public DeviceInfoForm(int id, double zpos, double height)
        {
            InitializeComponent();

            this.Text = string.Format("Position info ID {0}", id);
            this.textBoxZPos.Text = string.Format("{0:0.00}", Math.Round(zpos, 2));
            this.textBoxHeight.Text = string.Format("{0:0.00}", Math.Round(height, 2));
            // The sum is rounded after adding, so 1.004 and 2.004 show as 1.00 and 2.00 while the
            // total shows 3.01.
            this.textBoxTop.Text = string.Format("{0:0.00}", Math.Round(zpos + height, 2));
        }

        private void buttonCopy_Click(object sender, EventArgs e)
        {
            try
            {
                Clipboard.SetText(this.textBoxTop.Text);
            }
            catch
            {
            }
        }
    }
}
