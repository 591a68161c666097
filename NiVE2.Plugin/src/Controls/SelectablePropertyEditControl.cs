/*
 * Shows a SelectableProperty as a drop-down list of its items and sends a new copy holding the
 * chosen index whenever the user changes the selection. ChangeProperty refills the list while the
 * load flag is set, so the SelectedIndexChanged raised by setting the index is ignored instead of
 * being sent back as an edit. sp keeps the last property shown or sent, and a selection made
 * before any ChangeProperty is dropped.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Plugin.Controls
{
	/// <summary>
	/// Chooses one of the property's items in a drop-down list right of the splitter.
	/// </summary>
	public class SelectablePropertyEditControl : PropertyEditControlBase
	{
		private ComboBox comboBox;
		private SelectableProperty sp;
		private bool load;

		public SelectablePropertyEditControl(string name)
		{
			this.comboBox = new ComboBox();
			this.comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			// 114 is the base's default splitter distance of 108 plus the same 6-pixel gap that
			// the SpliterDistance setter keeps.
			this.comboBox.Location = new Point(114, 0);
			this.comboBox.SelectedIndexChanged += new EventHandler(this.comboBox_SelectedIndexChanged);
			this.Controls.Add(this.comboBox);
			PropertyName = name;
		}

		public override int SpliterDistance
		{
			get { return base.SpliterDistance; }
			set
			{
				base.SpliterDistance = value;
				this.comboBox.Left = value + 6;
			}
		}

		public override Type UseProperetyType()
		{
			return typeof(SelectableProperty);
		}

		public override void ChangeProperty(PropertyBase property)
		{
			this.load = true;
			this.sp = (SelectableProperty)property;
			this.comboBox.Items.Clear();
			foreach (string item in this.sp.Items)
				this.comboBox.Items.Add(item);
			this.comboBox.SelectedIndex = this.sp.Selected;
			this.load = false;
		}

		public override void SetDefaultProperty(PropertyBase property)
		{
			ChangeProperty(property);
		}

		private void comboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (!this.load && this.sp != null)
			{
				SelectableProperty p = (SelectableProperty)this.sp.Copy();
				p.Selected = this.comboBox.SelectedIndex;
				this.sp = p;
				SetProperty(p);
			}
		}
	}
}
