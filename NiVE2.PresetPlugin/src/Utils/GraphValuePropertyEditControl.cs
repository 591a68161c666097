/*
 * A property editor control that draws a GraphValueProperty's values as a small bar graph in a
 * picture box. ChangeProperty and SetDefaultProperty store the property and repaint. Clicking the
 * graph opens GraphValuePropertyEditWindow on a copy, and SetProperty is called only when the
 * dialog returns OK. The paint handler averages groups of values into one vertical line per pixel
 * column, reading each value as a fraction of the box height.
 */
using System;
using NiVE2.Plugin.Interface;
using NiVE2.Utils;
using NiVE2.Drawing;
using System.Windows.Forms;
using NiVE2.Plugin.Controls;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace NiVE2.PresetPlugin.Utils
{
    public class GraphValuePropertyEditControl : PropertyEditControlBase
    {
        /// <summary>
        /// Null until ChangeProperty runs; painting draws nothing while it is null.
        /// </summary>
        GraphValueProperty gp;
        PictureBox pb;
        System.ComponentModel.IContainer components;

        public GraphValuePropertyEditControl(string name)
        {
            InitializeComponent();
            PropertyName = name;
        }


        public override int SpliterDistance
        {
            get
            {
                return base.SpliterDistance;
            }
            set
            {
                // Keeps the graph 6 pixels to the right of the splitter as the splitter moves.
                pb.Left = value + 6;
                base.SpliterDistance = value;
            }
        }

        public override Type UseProperetyType()
        {
            return typeof(GraphValueProperty);
        }

        public override void ChangeProperty(PropertyBase property)
        {
            gp = (GraphValueProperty)property;
            pb.Refresh();
        }

        public override void SetDefaultProperty(PropertyBase property)
        {
            ChangeProperty(property);
        }

        private void pictureBox1_Click(object sender, EventArgs e)
        {
            // The dialog edits a copy, so cancelling leaves the displayed property unchanged.
            using (GraphValuePropertyEditWindow gepw = new GraphValuePropertyEditWindow((GraphValueProperty)gp.Copy()))
            {
                if (gepw.ShowDialog() == DialogResult.OK)
                    SetProperty(gepw.Property);
            }
        }

        private void pictureBox1_Paint(object sender, PaintEventArgs e)
        {
            if (gp != null)
            {
                Graphics g = e.Graphics;
                float[] values = gp.ValueArray;
                // Number of samples averaged per pixel column, e.g. 400 values over a 40 pixel
                // width gives 10. When there are fewer values than pixels each value gets its
                // own column.
                int split = Math.Max(1, values.Length / pb.Width);
                float y = 0;
                int x = 0;
                // High-quality pixel offset together with the +0.5 x positions below places each
                // 1-pixel line in the middle of its column.
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                using (GraphicsPath path = new GraphicsPath())
                {
                    for (int i = 0, c = 0; i < values.Length; i++)
                    {
                        // Values accumulate until the counter reaches split; the sum is then
                        // averaged into one column and reset.
                        y += values[i];
                        if (c >= split)
                        {
                            c = 0;
                            y /= split;
                            // Each line runs from the bottom up to the averaged value's height: a
                            // value of 0.25 in the 13-pixel box starts at y = 13 - 3.25 = 9.75.
                            // StartFigure keeps the columns as separate lines rather than one
                            // joined path.
                            path.AddLine(x + 0.5f, pb.Height - y * pb.Height, x + 0.5f, pb.Height);
                            y = 0;
                            path.StartFigure();
                            x++;
                        }
                        c++;
                    }
                    // Draws the last group, which may hold fewer than split values. With an empty
                    // array it draws a zero-height line at x = 0.
                    y /= split;
                    path.AddLine(x + 0.5f, pb.Height - y * pb.Height, x + 0.5f, pb.Height);
                    path.StartFigure();
                    g.DrawPath(Pens.DarkRed, path);
                }
            }
        }

        /// <summary> 
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region コンポーネント デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.pb = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pb)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pb.BackColor = System.Drawing.Color.Black;
            this.pb.Location = new System.Drawing.Point(114, 3);
            this.pb.Name = "pictureBox1";
            this.pb.Size = new System.Drawing.Size(40, 13);
            this.pb.TabIndex = 2;
            this.pb.TabStop = false;
            this.pb.Click += new System.EventHandler(this.pictureBox1_Click);
            this.pb.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBox1_Paint);
            // 
            // GraphValuePropertyEditControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pb);
            this.Name = "GraphValuePropertyEditControl";
            this.Controls.SetChildIndex(this.pb, 0);
            ((System.ComponentModel.ISupportInitialize)(this.pb)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion


    }
}
