/*
 * Dialog for the GDI renderer's auto-rotation flag and background colour. The caller sets the
 * properties before showing it and reads them back after OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// GDIレンダラの設定画面
	/// </summary>
	internal class GDIRendererSettingWindow : Form
	{
		private CheckBox autoRotationBox;
		private Button colorButton;
		private NumericUpDown alphaBox;
		private Button okButton;
		private Button cancelButton;

		public GDIRendererSettingWindow()
		{
			InitializeComponent();
		}

		#region プロパティ

		/// <summary>
		/// 補間するレイヤーを僅かに回転させて描画するかどうか
		/// </summary>
		public bool AutoRotation
		{
			get { return autoRotationBox.Checked; }
			set { autoRotationBox.Checked = value; }
		}

		/// <summary>
		/// 背景色 (アルファを含む)
		/// </summary>
		public Color RenderBackColor
		{
			// Joins the alpha box to the button's opaque colour, so an alpha of 128 with a red
			// button gives ARGB (128, 255, 0, 0).
			get { return Color.FromArgb((int)alphaBox.Value, colorButton.BackColor); }
			set
			{
				// The button shows the opaque colour; the alpha is edited separately.
				colorButton.BackColor = Color.FromArgb(255, value);
				alphaBox.Value = value.A;
			}
		}

		#endregion

		private void colorButton_Click(object sender, EventArgs e)
		{
			using (ColorDialog dialog = new ColorDialog())
			{
				dialog.Color = colorButton.BackColor;
				dialog.FullOpen = true;
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					// Forcing alpha to 255 keeps the button opaque, so the alpha read back comes
					// only from the alpha box.
					colorButton.BackColor = Color.FromArgb(255, dialog.Color);
				}
			}
		}

		private void InitializeComponent()
		{
			Label colorLabel = new Label();
			Label alphaLabel = new Label();
			this.autoRotationBox = new CheckBox();
			this.colorButton = new Button();
			this.alphaBox = new NumericUpDown();
			this.okButton = new Button();
			this.cancelButton = new Button();
			((System.ComponentModel.ISupportInitialize)(this.alphaBox)).BeginInit();
			this.SuspendLayout();

			this.autoRotationBox.AutoSize = true;
			this.autoRotationBox.Location = new Point(14, 12);
			this.autoRotationBox.Text = "自動回転";
			this.autoRotationBox.TabIndex = 0;

			colorLabel.AutoSize = true;
			colorLabel.Location = new Point(12, 43);
			colorLabel.Text = "背景色";

			this.colorButton.FlatStyle = FlatStyle.Flat;
			this.colorButton.Location = new Point(80, 38);
			this.colorButton.Size = new Size(40, 22);
			this.colorButton.TabIndex = 1;
			this.colorButton.BackColor = Color.Black;
			this.colorButton.Click += new EventHandler(this.colorButton_Click);

			alphaLabel.AutoSize = true;
			alphaLabel.Location = new Point(128, 43);
			alphaLabel.Text = "アルファ";

			this.alphaBox.Location = new Point(180, 39);
			this.alphaBox.Size = new Size(50, 19);
			this.alphaBox.Minimum = 0;
			this.alphaBox.Maximum = 255;
			this.alphaBox.TabIndex = 2;

			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(74, 74);
			this.okButton.Size = new Size(75, 23);
			this.okButton.TabIndex = 3;
			this.okButton.Text = "OK";

			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(155, 74);
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "キャンセル";

			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.AutoScaleDimensions = new SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(242, 109);
			this.Controls.Add(this.autoRotationBox);
			this.Controls.Add(colorLabel);
			this.Controls.Add(this.colorButton);
			this.Controls.Add(alphaLabel);
			this.Controls.Add(this.alphaBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "GDIレンダラの設定";
			((System.ComponentModel.ISupportInitialize)(this.alphaBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
