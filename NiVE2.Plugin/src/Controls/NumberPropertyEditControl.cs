/*
 * Edits a NumberProperty through a label and a hidden text box in the same place. A press on the
 * label becomes either a drag, whose live updates are bracketed by StartPropertyChange and
 * EndPropertyChange, or, if the mouse barely moved, a text edit that ends on Enter, Escape or loss
 * of focus. Every new value goes through SendValue, which refreshes the label and reports the
 * property.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Plugin.Controls
{
	/// <summary>
	/// Edits a number: dragging the value sideways changes it by increment per pixel, a click opens
	/// a text box. The value stays within the property's Max and Min.
	/// </summary>
	public class NumberPropertyEditControl : PropertyEditControlBase
	{
		private Label label1;
		private TextBox textBox;
		private NumberProperty np;
		private double inc;
		private NumberPropertyEditControlType ty;
		/// <summary>
		/// X position of the last handled mouse event; each drag step measures from here.
		/// </summary>
		private int start;
		private bool click;
		private bool move;

		public NumberPropertyEditControl(string name, double increment = 1, NumberPropertyEditControlType type = NumberPropertyEditControlType.Double)
		{
			InitializeComponent();
			PropertyName = name;
			this.inc = increment;
			this.ty = type;
		}

		public override int SpliterDistance
		{
			get { return base.SpliterDistance; }
			set
			{
				base.SpliterDistance = value;
				this.label1.Left = this.textBox.Left = value + 6;
			}
		}

		public override Type UseProperetyType()
		{
			return typeof(NumberProperty);
		}

		public override void ChangeProperty(PropertyBase property)
		{
			this.np = (NumberProperty)property;
			this.label1.Text = ToText(this.np.DoubleValue);
		}

		public override void SetDefaultProperty(PropertyBase property)
		{
			ChangeProperty(property);
		}

		private string ToText(double value)
		{
			// Int shows whole numbers and the rest three decimals, in the invariant culture: 1.5
			// shows as "1.500", or "2" for Int since Math.Round sends halves to the even number.
			return this.ty == NumberPropertyEditControlType.Int ? Math.Round(value).ToString(CultureInfo.InvariantCulture) : value.ToString("0.000", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Sends value, clamped by the property and rounded for Int, when it differs from the shown one.
		/// </summary>
		private void SendValue(double value)
		{
			NumberProperty p = new NumberProperty(this.np.DoubleValue, this.np);
			p.DoubleValue = this.ty == NumberPropertyEditControlType.Int ? Math.Round(value) : value;
			// Skipping unchanged values sends nothing when clamping or rounding leaves the number
			// where it was.
			if (p.DoubleValue != this.np.DoubleValue)
			{
				ChangeProperty(p);
				SetProperty(p);
			}
		}

		private void label1_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left && this.np != null)
			{
				this.click = true;
				this.move = false;
				this.start = e.X;
			}
		}

		private void label1_MouseMove(object sender, MouseEventArgs e)
		{
			if (this.click)
			{
				// More than 3 pixels of movement turns the press into a drag, and
				// StartPropertyChange is called once per drag.
				if (!this.move && Math.Abs(e.X - this.start) > 3)
				{
					StartPropertyChange();
					this.move = true;
				}
				if (this.move)
				{
					// The change is incremental: with increment 0.5, moving 4 pixels adds 2, and
					// resetting start makes the next step count only new movement.
					SendValue(this.np.DoubleValue + (e.X - this.start) * this.inc);
					this.start = e.X;
				}
			}
		}

		private void label1_MouseUp(object sender, MouseEventArgs e)
		{
			if (!this.click)
				return;
			this.click = false;
			if (this.move)
				EndPropertyChange();
			else
			{
				this.textBox.Text = this.label1.Text;
				// The box fills the row right of the splitter but is at least 40 pixels wide.
				this.textBox.Width = Math.Max(40, this.Width - this.SpliterDistance - 12);
				this.label1.Visible = false;
				this.textBox.Visible = true;
				this.textBox.Focus();
				this.textBox.SelectAll();
			}
		}

		private void EndEdit(bool commit)
		{
			// Hiding the focused box can raise Leave, which calls here again; this check makes
			// that second call do nothing.
			if (!this.textBox.Visible)
				return;
			this.textBox.Visible = false;
			this.label1.Visible = true;
			double value;
			// Escape, and text that does not parse, leave the value unchanged.
			if (commit && double.TryParse(this.textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
				SendValue(value);
		}

		private void textBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape)
				EndEdit(e.KeyCode == Keys.Return);
		}

		private void textBox_Leave(object sender, EventArgs e)
		{
			EndEdit(true);
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.textBox = new TextBox();
			this.SuspendLayout();
			this.label1.AutoSize = true;
			this.label1.ForeColor = Color.Blue;
			this.label1.Cursor = Cursors.SizeWE;
			this.label1.Location = new Point(114, 3);
			this.label1.MouseDown += new MouseEventHandler(this.label1_MouseDown);
			this.label1.MouseMove += new MouseEventHandler(this.label1_MouseMove);
			this.label1.MouseUp += new MouseEventHandler(this.label1_MouseUp);
			this.textBox.Location = new Point(114, 0);
			this.textBox.Visible = false;
			this.textBox.KeyDown += new KeyEventHandler(this.textBox_KeyDown);
			this.textBox.Leave += new EventHandler(this.textBox_Leave);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.textBox);
			this.Name = "NumberPropertyEditControl";
			this.ResumeLayout(false);
		}
	}
}
