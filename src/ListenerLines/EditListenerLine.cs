/*
 * Dialog for entering a named listener line as two X/Z points. Each edit to the name or a
 * coordinate box reparses all four coordinates into the fields and enables Ok only when
 * ListenerLine.IsValid accepts them. That means coordinates from 0 to 1000, X2 at least 0.5 above
 * X1, and a name of 1 to 20 characters. When the form closes, the same check decides whether a
 * visible ListenerLine is built. Otherwise the ListenerLine property stays null.
 */
using System;
using System.Windows.Forms;


namespace Calderix.Focus.ListenerLines
{
	public class EditListenerLine : Form
	{
		// attributes
		ListenerLine listenerLine;

		/// <summary>
		/// Last parsed coordinates, refreshed on every TextChanged. After any parse failure all
		/// four are 0.
		/// </summary>
		float x1;
		float z1;

		float x2;
		float z2;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Label labelFrom;
		private System.Windows.Forms.TextBox textBoxX1;
		private System.Windows.Forms.Label labelX1;
		private System.Windows.Forms.Label labelZ1;
		private System.Windows.Forms.TextBox textBoxZ1;
		private System.Windows.Forms.Label labelZ2;
		private System.Windows.Forms.TextBox textBoxZ2;
		private System.Windows.Forms.Label labelX2;
		private System.Windows.Forms.TextBox textBoxX2;
		private System.Windows.Forms.Label labelTo;
		private System.Windows.Forms.PictureBox pictureBox;
		private System.Windows.Forms.Label labelName;
		private System.Windows.Forms.TextBox textBoxName;

		public EditListenerLine()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Each Text assignment raises TextChanged, so the fields and the Ok state come from these
		/// strings. Parsing of an empty box throws until the last box is filled, so only the final
		/// assignment leaves parsed values.
		/// </summary>
		public EditListenerLine(float x1, float z1, float x2, float z2, string name)
		{
			InitializeComponent();

			textBoxName.Text = name;

			textBoxX1.Text = x1.ToString("0.0");
			textBoxZ1.Text = z1.ToString("0.0");
			textBoxX2.Text = x2.ToString("0.0");
			textBoxZ2.Text = z2.ToString("0.0");
		}

		/// <summary>
		/// get listener line after ok
		/// </summary>
		internal ListenerLine ListenerLine
		{
			get
			{
				return listenerLine;
			}
		}

		/// <summary>
		/// Checks the stored fields, not the text boxes. After a parse error the zeros fail IsValid
		/// because 0 - 0 is below 0.5, so no line is created.
		/// </summary>
		private void EditListenerLine_FormClosed(object sender, FormClosedEventArgs e)
		{
			if (ListenerLine.IsValid(x1, z1, x2, z2, textBoxName.Text))
			{
				listenerLine = new ListenerLine(true, textBoxName.Text, x1, z1, x2, z2);
			}
		}

		private void textBox_TextChanged(object sender, EventArgs e)
		{
			try
			{
				x1 = Convert.ToSingle(textBoxX1.Text);
				z1 = Convert.ToSingle(textBoxZ1.Text);

				x2 = Convert.ToSingle(textBoxX2.Text);
				z2 = Convert.ToSingle(textBoxZ2.Text);

				buttonOk.Enabled = ListenerLine.IsValid(x1, z1, x2, z2, textBoxName.Text);
			}
			catch
			{
				buttonOk.Enabled = false;

				// Zeros can never pass IsValid, so a rejected entry cannot carry earlier numbers
				// into FormClosed.
				x1 = 0;
				z1 = 0;
				x2 = 0;
				z2 = 0;
			}
		}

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
			this.buttonCancel = new System.Windows.Forms.Button();
			this.labelFrom = new System.Windows.Forms.Label();
			this.textBoxX1 = new System.Windows.Forms.TextBox();
			this.labelX1 = new System.Windows.Forms.Label();
			this.labelZ1 = new System.Windows.Forms.Label();
			this.textBoxZ1 = new System.Windows.Forms.TextBox();
			this.labelZ2 = new System.Windows.Forms.Label();
			this.textBoxZ2 = new System.Windows.Forms.TextBox();
			this.labelX2 = new System.Windows.Forms.Label();
			this.textBoxX2 = new System.Windows.Forms.TextBox();
			this.labelTo = new System.Windows.Forms.Label();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.labelName = new System.Windows.Forms.Label();
			this.textBoxName = new System.Windows.Forms.TextBox();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
			this.SuspendLayout();
			// 
			// buttonOk
			// 
			this.buttonOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOk.Enabled = false;
			this.buttonOk.Location = new System.Drawing.Point(188, 205);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(75, 23);
			this.buttonOk.TabIndex = 5;
			this.buttonOk.Text = "Ok";
			this.buttonOk.UseVisualStyleBackColor = true;
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(269, 205);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 6;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			// 
			// labelFrom
			// 
			this.labelFrom.AutoSize = true;
			this.labelFrom.Location = new System.Drawing.Point(12, 64);
			this.labelFrom.Name = "labelFrom";
			this.labelFrom.Size = new System.Drawing.Size(30, 13);
			this.labelFrom.TabIndex = 2;
			this.labelFrom.Text = "From";
			// 
			// textBoxX1
			// 
			this.textBoxX1.Location = new System.Drawing.Point(12, 80);
			this.textBoxX1.Name = "textBoxX1";
			this.textBoxX1.Size = new System.Drawing.Size(50, 20);
			this.textBoxX1.TabIndex = 1;
			this.textBoxX1.TextChanged += new System.EventHandler(this.textBox_TextChanged);
			// 
			// labelX1
			// 
			this.labelX1.AutoSize = true;
			this.labelX1.Location = new System.Drawing.Point(68, 83);
			this.labelX1.Name = "labelX1";
			this.labelX1.Size = new System.Drawing.Size(31, 13);
			this.labelX1.TabIndex = 4;
			this.labelX1.Text = "X [m]";
			// 
			// labelZ1
			// 
			this.labelZ1.AutoSize = true;
			this.labelZ1.Location = new System.Drawing.Point(68, 109);
			this.labelZ1.Name = "labelZ1";
			this.labelZ1.Size = new System.Drawing.Size(31, 13);
			this.labelZ1.TabIndex = 7;
			this.labelZ1.Text = "Z [m]";
			// 
			// textBoxZ1
			// 
			this.textBoxZ1.Location = new System.Drawing.Point(12, 106);
			this.textBoxZ1.Name = "textBoxZ1";
			this.textBoxZ1.Size = new System.Drawing.Size(50, 20);
			this.textBoxZ1.TabIndex = 2;
			this.textBoxZ1.TextChanged += new System.EventHandler(this.textBox_TextChanged);
			// 
			// labelZ2
			// 
			this.labelZ2.AutoSize = true;
			this.labelZ2.Location = new System.Drawing.Point(214, 109);
			this.labelZ2.Name = "labelZ2";
			this.labelZ2.Size = new System.Drawing.Size(31, 13);
			this.labelZ2.TabIndex = 12;
			this.labelZ2.Text = "Z [m]";
			// 
			// textBoxZ2
			// 
			this.textBoxZ2.Location = new System.Drawing.Point(158, 106);
			this.textBoxZ2.Name = "textBoxZ2";
			this.textBoxZ2.Size = new System.Drawing.Size(50, 20);
			this.textBoxZ2.TabIndex = 4;
			this.textBoxZ2.TextChanged += new System.EventHandler(this.textBox_TextChanged);
			// 
			// labelX2
			// 
			this.labelX2.AutoSize = true;
			this.labelX2.Location = new System.Drawing.Point(214, 83);
			this.labelX2.Name = "labelX2";
			this.labelX2.Size = new System.Drawing.Size(31, 13);
			this.labelX2.TabIndex = 10;
			this.labelX2.Text = "X [m]";
			// 
			// textBoxX2
			// 
			this.textBoxX2.Location = new System.Drawing.Point(158, 80);
			this.textBoxX2.Name = "textBoxX2";
			this.textBoxX2.Size = new System.Drawing.Size(50, 20);
			this.textBoxX2.TabIndex = 3;
			this.textBoxX2.TextChanged += new System.EventHandler(this.textBox_TextChanged);
			// 
			// labelTo
			// 
			this.labelTo.AutoSize = true;
			this.labelTo.Location = new System.Drawing.Point(158, 64);
			this.labelTo.Name = "labelTo";
			this.labelTo.Size = new System.Drawing.Size(20, 13);
			this.labelTo.TabIndex = 8;
			this.labelTo.Text = "To";
			// 
			// pictureBox
			// 
			this.pictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.pictureBox.Image = global::Calderix.Focus.Properties.Resources.xz;
			this.pictureBox.Location = new System.Drawing.Point(12, 178);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(58, 50);
			this.pictureBox.TabIndex = 13;
			this.pictureBox.TabStop = false;
			// 
			// labelName
			// 
			this.labelName.AutoSize = true;
			this.labelName.Location = new System.Drawing.Point(12, 9);
			this.labelName.Name = "labelName";
			this.labelName.Size = new System.Drawing.Size(35, 13);
			this.labelName.TabIndex = 14;
			this.labelName.Text = "Name";
			// 
			// textBoxName
			// 
			this.textBoxName.Location = new System.Drawing.Point(12, 25);
			this.textBoxName.Name = "textBoxName";
			this.textBoxName.Size = new System.Drawing.Size(196, 20);
			this.textBoxName.TabIndex = 0;
			this.textBoxName.TextChanged += new System.EventHandler(this.textBox_TextChanged);
			// 
			// EditListenerLine
			// 
			this.AcceptButton = this.buttonOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(356, 240);
			this.Controls.Add(this.textBoxName);
			this.Controls.Add(this.labelName);
			this.Controls.Add(this.labelZ2);
			this.Controls.Add(this.textBoxZ2);
			this.Controls.Add(this.labelX2);
			this.Controls.Add(this.textBoxX2);
			this.Controls.Add(this.labelTo);
			this.Controls.Add(this.labelZ1);
			this.Controls.Add(this.textBoxZ1);
			this.Controls.Add(this.labelX1);
			this.Controls.Add(this.textBoxX1);
			this.Controls.Add(this.labelFrom);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.pictureBox);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EditListenerLine";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Listener line";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.EditListenerLine_FormClosed);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}
}
