/*
 * Shows a FontProperty as underlined text to the right of the splitter, and lets a mouse press
 * there pick a new font through a FontDialog. ChangeProperty only stores the property in fp and
 * repaints, and OnPaint draws fp.ToString(), so fp must be set before the first paint. A chosen
 * font is wrapped in a new FontProperty and sent to SetProperty. An ArgumentException raised while
 * the dialog runs is reported in a message box instead.
 */
using System.Drawing;
using System.Windows.Forms;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Plugin.Controls
{
	public class FontPropertyEditControl : PropertyEditControlBase
	{
		private static readonly Font font = new Font("MS UI Gothic", 9, FontStyle.Underline,
												  GraphicsUnit.Point, (byte)128);

		private System.ComponentModel.IContainer components;

		public FontPropertyEditControl( string name)
		{
			this.InitializeComponent();
			this.PropertyName = name;
		}

		public override int SpliterDistance
		{
			get
			{
				return base.SpliterDistance;
			}
			set
			{
				// Repaints only when the distance actually changes and the control is visible.
				if (base.SpliterDistance != value)
				{
					base.SpliterDistance = value;

					if (this.Visible)
					{
						this.Refresh();
					}
				}
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			// The text area starts 6 pixels right of the splitter and keeps a 6-pixel margin at
			// the right edge, hence the width minus 12.
			g.DrawString(fp.ToString(),font, SystemBrushes.ControlText, new System.Drawing.RectangleF( this.SpliterDistance +6, 3, Width - this.SpliterDistance - 12, Height - 3));

		}

		public override System.Type UseProperetyType()
		{
			return typeof(FontProperty);
		}

		public override void ChangeProperty(PropertyBase property)
		{
			this.fp = (FontProperty)property;
			Refresh();
		}

		public override void SetDefaultProperty(PropertyBase property)
		{
			ChangeProperty(property);
		}

		private FontProperty fp;

		private void FontPropertyEditControl_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{

			if (e.X > SpliterDistance)
			{
				// The font from fp.GetFont seeds the dialog and is disposed once the dialog
				// closes; the chosen font is read from the dialog itself.
				using (Font p = fp.GetFont())
				{
					using (FontDialog f = new FontDialog())
					{
						f.Font = p;
						try
						{
							if (f.ShowDialog() == DialogResult.OK)
							{
								SetProperty(new FontProperty(this.PropertyName, f.Font));
							}
						}
						catch (System.ArgumentException)
						{
							MessageBox.Show("選択されたフォントはTrueTypeではありません", "エラー",MessageBoxButtons.OK,MessageBoxIcon.Error);
						}
					}
				}
			}
		}
		#region このクラスに固有
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// FontPropertyEditControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.Name = "FontPropertyEditControl";
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FontPropertyEditControl_MouseDown);
			this.ResumeLayout(false);

		}

		#endregion
	}
}
