/*
 * Edits a StringProperty in a text box and sends a new StringProperty only when the user has
 * changed the text and then presses Enter or leaves the box. The box's Modified flag marks an
 * unsent edit: ChangeProperty clears it after showing a value and Send clears it before sending.
 * So Enter followed by leaving the box sends only once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Plugin.Controls
{
	/// <summary>
	/// Edits a text in a text box right of the splitter; Enter or leaving the box sends it.
	/// </summary>
	public class StringPropertyEditControl : PropertyEditControlBase
	{
		private TextBox textBox;
		private bool load;

		public StringPropertyEditControl(string name)
		{
			this.textBox = new TextBox();
			this.textBox.Location = new Point(114, 0);
			this.textBox.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
			this.textBox.Leave += new EventHandler(this.textBox_Leave);
			this.textBox.KeyDown += new KeyEventHandler(this.textBox_KeyDown);
			this.Controls.Add(this.textBox);
			PropertyName = name;
		}

		public override int SpliterDistance
		{
			get { return base.SpliterDistance; }
			set
			{
				base.SpliterDistance = value;
				this.textBox.Left = value + 6;
				// The box reaches to 6 pixels short of the row's right edge and is at least 20
				// wide; a row 300 wide with splitter 108 gives 300 - 108 - 12 = 180.
				this.textBox.Width = Math.Max(20, this.Width - value - 12);
			}
		}

		public override Type UseProperetyType()
		{
			return typeof(StringProperty);
		}

		public override void ChangeProperty(PropertyBase property)
		{
			this.load = true;
			this.textBox.Text = ((StringProperty)property).Text;
			this.textBox.Modified = false;
			this.load = false;
		}

		public override void SetDefaultProperty(PropertyBase property)
		{
			ChangeProperty(property);
		}

		private void Send()
		{
			if (!this.load && this.textBox.Modified)
			{
				this.textBox.Modified = false;
				SetProperty(new StringProperty(PropertyName, this.textBox.Text));
			}
		}

		private void textBox_Leave(object sender, EventArgs e)
		{
			Send();
		}

		private void textBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
				Send();
		}
	}
}
