/*
 * Edits a ColorProperty: ChangeProperty stores the colour and repaints the swatch, and a mouse
 * press right of the splitter opens a colour dialog whose choice is stored here and passed on
 * through SetProperty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Plugin.Controls
{
	/// <summary>
	/// Shows the colour as a swatch right of the splitter; a click there opens a colour dialog. The
	/// alpha of the colour is kept.
	/// </summary>
	public class ColorPropertyEditControl : PropertyEditControlBase
	{
		private Color color = Color.Black;

		public ColorPropertyEditControl(string name)
		{
			PropertyName = name;
			this.MouseDown += new MouseEventHandler(this.ColorPropertyEditControl_MouseDown);
		}

		public override int SpliterDistance
		{
			get { return base.SpliterDistance; }
			set
			{
				base.SpliterDistance = value;
				// The swatch is placed relative to the splitter, so it must be redrawn when the
				// splitter moves.
				this.Invalidate();
			}
		}

		public override Type UseProperetyType()
		{
			return typeof(ColorProperty);
		}

		public override void ChangeProperty(PropertyBase property)
		{
			this.color = ((ColorProperty)property).Color;
			this.Invalidate();
		}

		public override void SetDefaultProperty(PropertyBase property)
		{
			ChangeProperty(property);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Rectangle swatch = new Rectangle(SpliterDistance + 6, 3, 40, this.Height - 7);
			// Drawn opaque so that a transparent colour still shows its hue.
			using (SolidBrush b = new SolidBrush(Color.FromArgb(255, this.color)))
				e.Graphics.FillRectangle(b, swatch);
			e.Graphics.DrawRectangle(SystemPens.ControlText, swatch);
		}

		private void ColorPropertyEditControl_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.X > SpliterDistance)
			{
				using (ColorDialog dialog = new ColorDialog())
				{
					dialog.Color = Color.FromArgb(255, this.color);
					dialog.FullOpen = true;
					if (dialog.ShowDialog() == DialogResult.OK)
					{
						// The dialog works with opaque colours, so the chosen RGB is combined with
						// the alpha held before.
						ColorProperty p = new ColorProperty(PropertyName, Color.FromArgb(this.color.A, dialog.Color));
						// Updating the local copy first keeps the swatch in step with the value
						// being sent.
						ChangeProperty(p);
						SetProperty(p);
					}
				}
			}
		}
	}
}
