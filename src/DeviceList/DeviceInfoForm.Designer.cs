namespace Calderix.Focus.DeviceList
{
    partial class DeviceInfoForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCopy = new System.Windows.Forms.Button();
            this.textBoxTop = new System.Windows.Forms.TextBox();
            this.labelTop = new System.Windows.Forms.Label();
            this.labelZpos = new System.Windows.Forms.Label();
            this.labelHeight = new System.Windows.Forms.Label();
            this.split = new System.Windows.Forms.SplitContainer();
            this.textBoxZPos = new System.Windows.Forms.TextBox();
            this.textBoxHeight = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.split)).BeginInit();
            this.split.Panel1.SuspendLayout();
            this.split.Panel2.SuspendLayout();
            this.split.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonOk
            // 
            this.buttonOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonOk.Location = new System.Drawing.Point(192, 15);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 0;
            this.buttonOk.Text = "OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            // 
            // buttonCopy
            // 
            this.buttonCopy.Location = new System.Drawing.Point(192, 69);
            this.buttonCopy.Name = "buttonCopy";
            this.buttonCopy.Size = new System.Drawing.Size(75, 23);
            this.buttonCopy.TabIndex = 1;
            this.buttonCopy.Text = "Copy";
            this.buttonCopy.UseVisualStyleBackColor = true;
            this.buttonCopy.Click += new System.EventHandler(this.buttonCopy_Click);
            // 
            // textBoxTop
            // 
            this.textBoxTop.Location = new System.Drawing.Point(114, 71);
            this.textBoxTop.Name = "textBoxTop";
            this.textBoxTop.ReadOnly = true;
            this.textBoxTop.Size = new System.Drawing.Size(75, 20);
            this.textBoxTop.TabIndex = 2;
            // 
            // labelTop
            // 
            this.labelTop.AutoSize = true;
            this.labelTop.Location = new System.Drawing.Point(15, 74);
            this.labelTop.Name = "labelTop";
            this.labelTop.Size = new System.Drawing.Size(93, 13);
            this.labelTop.TabIndex = 3;
            this.labelTop.Text = "Z-Pos + height [m]";
            // 
            // labelZpos
            // 
            this.labelZpos.AutoSize = true;
            this.labelZpos.Location = new System.Drawing.Point(15, 15);
            this.labelZpos.Name = "labelZpos";
            this.labelZpos.Size = new System.Drawing.Size(52, 13);
            this.labelZpos.TabIndex = 4;
            this.labelZpos.Text = "Z-Pos [m]";
            // 
            // labelHeight
            // 
            this.labelHeight.AutoSize = true;
            this.labelHeight.Location = new System.Drawing.Point(15, 41);
            this.labelHeight.Name = "labelHeight";
            this.labelHeight.Size = new System.Drawing.Size(55, 13);
            this.labelHeight.TabIndex = 5;
            this.labelHeight.Text = "Height [m]";
            // 
            // split
            // 
            this.split.Dock = System.Windows.Forms.DockStyle.Fill;
            this.split.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.split.Location = new System.Drawing.Point(0, 0);
            this.split.Name = "split";
            this.split.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // split.Panel1
            // 
            this.split.Panel1.BackColor = System.Drawing.SystemColors.Window;
            this.split.Panel1.Controls.Add(this.textBoxZPos);
            this.split.Panel1.Controls.Add(this.textBoxHeight);
            this.split.Panel1.Controls.Add(this.buttonCopy);
            this.split.Panel1.Controls.Add(this.labelZpos);
            this.split.Panel1.Controls.Add(this.labelHeight);
            this.split.Panel1.Controls.Add(this.textBoxTop);
            this.split.Panel1.Controls.Add(this.labelTop);
            // 
            // split.Panel2
            // 
            this.split.Panel2.Controls.Add(this.buttonOk);
            this.split.Size = new System.Drawing.Size(279, 164);
            this.split.SplitterDistance = 110;
            this.split.TabIndex = 6;
            // 
            // textBoxZPos
            // 
            this.textBoxZPos.Location = new System.Drawing.Point(114, 12);
            this.textBoxZPos.Name = "textBoxZPos";
            this.textBoxZPos.ReadOnly = true;
            this.textBoxZPos.Size = new System.Drawing.Size(75, 20);
            this.textBoxZPos.TabIndex = 7;
            // 
            // textBoxHeight
            // 
            this.textBoxHeight.Location = new System.Drawing.Point(114, 38);
            this.textBoxHeight.Name = "textBoxHeight";
            this.textBoxHeight.ReadOnly = true;
            this.textBoxHeight.Size = new System.Drawing.Size(75, 20);
            this.textBoxHeight.TabIndex = 6;
            // 
            // DeviceInfoForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonOk;
            this.ClientSize = new System.Drawing.Size(279, 164);
            this.Controls.Add(this.split);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DeviceInfoForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "DeviceInfoForm";
            this.split.Panel1.ResumeLayout(false);
            this.split.Panel1.PerformLayout();
            this.split.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.split)).EndInit();
            this.split.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button buttonOk;
        private System.Windows.Forms.Button buttonCopy;
        private System.Windows.Forms.TextBox textBoxTop;
        private System.Windows.Forms.Label labelTop;
        private System.Windows.Forms.Label labelZpos;
        private System.Windows.Forms.Label labelHeight;
        private System.Windows.Forms.SplitContainer split;
        private System.Windows.Forms.TextBox textBoxZPos;
        private System.Windows.Forms.TextBox textBoxHeight;
    }
}
