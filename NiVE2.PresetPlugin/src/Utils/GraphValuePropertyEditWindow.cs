/*
 * A modal dialog edits a GraphValueProperty's curve by drawing it with the left mouse button.
 * Pressing sets a starting point, each drag step fills the samples on a straight line from the
 * previous point, and painting shows every sample as a bar from the bottom. Samples go straight
 * into ValueArray; OK and Cancel only set the dialog result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// GraphValuePropertyのグラフをマウスで描いて編集する画面
	/// </summary>
	/// <remarks>
	/// 渡されたプロパティ(呼び出し側が作った複製)のValueArrayを直接書き換えます。
	/// 値は0～1で、グラフの下端が0、上端が1です。
	/// </remarks>
	internal class GraphValuePropertyEditWindow : Form
	{
		private GraphValueProperty property;
		/// <summary>直前にマウスで描いた点 (値の添字と値)</summary>
		private float lastIndex;
		private float lastValue;

		private PictureBox graph;
		private Button okButton;
		private Button cancelButton;

		/// <summary>
		/// 編集画面を構築します
		/// </summary>
		/// <param name="property">編集するプロパティ</param>
		public GraphValuePropertyEditWindow(GraphValueProperty property)
		{
			this.property = property;
			InitializeComponent();
		}

		/// <summary>
		/// 編集したプロパティを取得
		/// </summary>
		public GraphValueProperty Property
		{
			get { return property; }
		}

		/// <summary>
		/// 横位置を値の添字に換算します
		/// </summary>
		private float ToIndex(int x, int length)
		{
			// Pixel x covers indexes x*length/width up to (x+1)*length/width; its centre is used.
			float index = (x + 0.5f) * length / graph.ClientSize.Width - 0.5f;
			// Clamped to the first and last index; e.g. 800 samples on a 400-pixel graph put pixel
			// 10 at index 20.5.
			return Math.Max(0, Math.Min(length - 1, index));
		}

		/// <summary>
		/// 縦位置を0～1の値に換算します
		/// </summary>
		private float ToValue(int y)
		{
			// The top row gives 1 and the bottom row 0; dragging past the edges gives values
			// outside 0..1, hence the clamp.
			float value = 1f - (float)y / (graph.ClientSize.Height - 1);
			return Math.Max(0f, Math.Min(1f, value));
		}

		/// <summary>
		/// 直前の点から指定の点までの値を直線で埋めます
		/// </summary>
		private void DrawTo(int x, int y)
		{
			float[] values = property.ValueArray;
			float index = ToIndex(x, values.Length);
			float value = ToValue(y);
			// A fast drag skips pixels, so every index between the two mouse positions gets a
			// value on the straight line joining them.
			int from = (int)Math.Round(Math.Min(lastIndex, index));
			int to = (int)Math.Round(Math.Max(lastIndex, index));
			for (int i = from; i <= to; i++)
			{
				// Example: from index 2.0 to 5.0, i = 3 gets t = 1/3; when both indexes match, the
				// sample takes the new value.
				float t = index == lastIndex ? 1f : (i - lastIndex) / (index - lastIndex);
				// Rounding can put from or to just past the segment, so t is kept within its ends.
				t = Math.Max(0f, Math.Min(1f, t));
				values[i] = lastValue + (value - lastValue) * t;
			}
			lastIndex = index;
			lastValue = value;
			graph.Invalidate();
		}

		private void graph_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				// Starting at the press point makes the first DrawTo set only the samples under
				// the cursor.
				lastIndex = ToIndex(e.X, property.ValueArray.Length);
				lastValue = ToValue(e.Y);
				DrawTo(e.X, e.Y);
			}
		}

		private void graph_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				DrawTo(e.X, e.Y);
			}
		}

		private void graph_Paint(object sender, PaintEventArgs e)
		{
			float[] values = property.ValueArray;
			int width = graph.ClientSize.Width;
			int height = graph.ClientSize.Height;
			// Each value is a bar from the bottom; its share of the width is width/length.
			for (int i = 0; i < values.Length; i++)
			{
				float x0 = (float)i * width / values.Length;
				float x1 = (float)(i + 1) * width / values.Length;
				float top = height - values[i] * height;
				// At least one pixel wide, so bars stay visible when there are more samples than
				// pixels.
				e.Graphics.FillRectangle(Brushes.DarkRed, x0, top, Math.Max(1f, x1 - x0), height - top);
			}
		}

		private void InitializeComponent()
		{
			this.graph = new PictureBox();
			this.okButton = new Button();
			this.cancelButton = new Button();
			((System.ComponentModel.ISupportInitialize)(this.graph)).BeginInit();
			this.SuspendLayout();

			this.graph.BackColor = Color.Black;
			this.graph.Location = new Point(12, 12);
			this.graph.Size = new Size(400, 200);
			this.graph.TabStop = false;
			this.graph.Cursor = Cursors.Cross;
			this.graph.MouseDown += new MouseEventHandler(this.graph_MouseDown);
			this.graph.MouseMove += new MouseEventHandler(this.graph_MouseMove);
			this.graph.Paint += new PaintEventHandler(this.graph_Paint);

			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(256, 224);
			this.okButton.Size = new Size(75, 23);
			this.okButton.TabIndex = 0;
			this.okButton.Text = "OK";

			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(337, 224);
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "キャンセル";

			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.AutoScaleDimensions = new SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(424, 259);
			this.Controls.Add(this.graph);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "グラフの編集";
			((System.ComponentModel.ISupportInitialize)(this.graph)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
