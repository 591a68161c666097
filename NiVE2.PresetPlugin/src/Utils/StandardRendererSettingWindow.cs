/*
 * Dialog that edits the standard renderer's settings: rendering mode, supersampling factor, 2D
 * filtering and a background colour with alpha. The caller sets the properties, shows the form,
 * and reads them back after OK; the controls themselves hold every value. The background colour is
 * split in two: the colour button keeps it opaque and the numeric box keeps its alpha, 0..255.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// 標準レンダラの設定画面
	/// </summary>
	internal class StandardRendererSettingWindow : Form
	{
		private ComboBox renderingModeBox;
		private ComboBox superSamplingBox;
		private CheckBox filteringBox;
		private Button colorButton;
		private NumericUpDown alphaBox;
		private Button okButton;
		private Button cancelButton;

		public StandardRendererSettingWindow()
		{
			InitializeComponent();
		}

		#region プロパティ

		/// <summary>
		/// 2Dレイヤーをフィルタリングして描画するかどうか
		/// </summary>
		public bool Filtering
		{
			get { return filteringBox.Checked; }
			set { filteringBox.Checked = value; }
		}

		/// <summary>
		/// 背景色 (アルファを含む)
		/// </summary>
		public Color RenderBackColor
		{
			get { return Color.FromArgb((int)alphaBox.Value, colorButton.BackColor); }
			set
			{
				// The button shows the opaque colour; the alpha is edited separately.
				colorButton.BackColor = Color.FromArgb(255, value);
				alphaBox.Value = value.A;
			}
		}

		/// <summary>
		/// 描画モード (0: 通常, 1: ワイヤーフレーム)
		/// </summary>
		public int RenderingMode
		{
			get { return renderingModeBox.SelectedIndex; }
			set { renderingModeBox.SelectedIndex = value; }
		}

		/// <summary>
		/// スーパーサンプリングの倍率 (1～4, 1はなし)
		/// </summary>
		public int SuperSampling
		{
			// Combo index 0..3 maps to factor 1..4, so the setter takes only 1..4; for example 3
			// selects index 2, "x3".
			get { return superSamplingBox.SelectedIndex + 1; }
			set { superSamplingBox.SelectedIndex = value - 1; }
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
					// The picked colour's alpha is dropped so that alpha stays in alphaBox alone.
					colorButton.BackColor = Color.FromArgb(255, dialog.Color);
				}
			}
		}

		private void InitializeComponent()
		{
			Label renderingModeLabel = new Label();
			Label superSamplingLabel = new Label();
			Label colorLabel = new Label();
			Label alphaLabel = new Label();
			this.renderingModeBox = new ComboBox();
			this.superSamplingBox = new ComboBox();
			this.filteringBox = new CheckBox();
			this.colorButton = new Button();
			this.alphaBox = new NumericUpDown();
			this.okButton = new Button();
			this.cancelButton = new Button();
			((System.ComponentModel.ISupportInitialize)(this.alphaBox)).BeginInit();
			this.SuspendLayout();

			renderingModeLabel.AutoSize = true;
			renderingModeLabel.Location = new Point(12, 15);
			renderingModeLabel.Text = "描画モード";

			this.renderingModeBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.renderingModeBox.Items.AddRange(new object[] { "通常", "ワイヤーフレーム" });
			this.renderingModeBox.Location = new Point(140, 12);
			this.renderingModeBox.Size = new Size(150, 20);
			this.renderingModeBox.TabIndex = 0;
			this.renderingModeBox.SelectedIndex = 0;

			superSamplingLabel.AutoSize = true;
			superSamplingLabel.Location = new Point(12, 43);
			superSamplingLabel.Text = "スーパーサンプリング";

			this.superSamplingBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.superSamplingBox.Items.AddRange(new object[] { "なし", "x2", "x3", "x4" });
			this.superSamplingBox.Location = new Point(140, 40);
			this.superSamplingBox.Size = new Size(150, 20);
			this.superSamplingBox.TabIndex = 1;
			this.superSamplingBox.SelectedIndex = 0;

			this.filteringBox.AutoSize = true;
			this.filteringBox.Location = new Point(14, 70);
			this.filteringBox.Text = "フィルタリング";
			this.filteringBox.TabIndex = 2;

			colorLabel.AutoSize = true;
			colorLabel.Location = new Point(12, 101);
			colorLabel.Text = "背景色";

			this.colorButton.FlatStyle = FlatStyle.Flat;
			this.colorButton.Location = new Point(140, 96);
			this.colorButton.Size = new Size(40, 22);
			this.colorButton.TabIndex = 3;
			this.colorButton.BackColor = Color.Black;
			this.colorButton.Click += new EventHandler(this.colorButton_Click);

			alphaLabel.AutoSize = true;
			alphaLabel.Location = new Point(188, 101);
			alphaLabel.Text = "アルファ";

			this.alphaBox.Location = new Point(240, 97);
			this.alphaBox.Size = new Size(50, 19);
			this.alphaBox.Minimum = 0;
			this.alphaBox.Maximum = 255;
			this.alphaBox.TabIndex = 4;

			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(134, 132);
			this.okButton.Size = new Size(75, 23);
			this.okButton.TabIndex = 5;
			this.okButton.Text = "OK";

			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(215, 132);
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.TabIndex = 6;
			this.cancelButton.Text = "キャンセル";

			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.AutoScaleDimensions = new SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(302, 167);
			this.Controls.Add(renderingModeLabel);
			this.Controls.Add(this.renderingModeBox);
			this.Controls.Add(superSamplingLabel);
			this.Controls.Add(this.superSamplingBox);
			this.Controls.Add(this.filteringBox);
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
			this.Text = "標準レンダラの設定";
			((System.ComponentModel.ISupportInitialize)(this.alphaBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
