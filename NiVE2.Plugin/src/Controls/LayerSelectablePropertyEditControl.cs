/*
 * Edits a LayerSelectableProperty by item code. FillList rebuilds the combo items and a parallel
 * list of codes, index 0 being none with code -1, from the layers the predicate accepts; it runs
 * on every property change and every drop-down, so the list follows the composition's layers.
 * Choosing an entry sends a new property carrying that entry's code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Controls
{
	/// <summary>
	/// Chooses a layer of the composition, or none, in a drop-down list. The list offers the layers
	/// that have video, audio, an image or are special items, as the flags ask, or the layers of one
	/// special item type.
	/// </summary>
	public class LayerSelectablePropertyEditControl : PropertyEditControlBase
	{
		private ComboBox comboBox;
		private IComposition comp;
		private Predicate<ILayer> offered;
		/// <summary>
		/// codes[i] is the item code of comboBox.Items[i], so a selected index maps straight to a
		/// code.
		/// </summary>
		private List<int> codes = new List<int>();
		private int code = -1;
		private bool load;

		/// <summary>
		/// A layer is offered when any flag that is set matches it; with every flag false the list
		/// holds only none.
		/// </summary>
		public LayerSelectablePropertyEditControl(string name, IComposition composition, bool video, bool audio, bool image, bool specialItem)
			: this(name, composition, x => (video && x.HaveVideo) || (audio && x.HaveAudio) || (image && x.IsImage) || (specialItem && x.IsSpecialItem))
		{ }

		public LayerSelectablePropertyEditControl(string name, IComposition composition, SpecialItemType type)
			: this(name, composition, x => x.SpecialItemType == type)
		{ }

		private LayerSelectablePropertyEditControl(string name, IComposition composition, Predicate<ILayer> offered)
		{
			this.comp = composition;
			this.offered = offered;
			this.comboBox = new ComboBox();
			this.comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.comboBox.Location = new Point(114, 0);
			this.comboBox.Width = 150;
			this.comboBox.DropDown += new EventHandler(this.comboBox_DropDown);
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
			return typeof(LayerSelectableProperty);
		}

		public override void ChangeProperty(PropertyBase property)
		{
			this.code = ((LayerSelectableProperty)property).ItemCode;
			FillList();
		}

		public override void SetDefaultProperty(PropertyBase property)
		{
			ChangeProperty(property);
		}

		/// <summary>
		/// Lists "なし" and the offered layers, and selects the current one.
		/// </summary>
		private void FillList()
		{
			// Clearing the items and setting SelectedIndex raise SelectedIndexChanged; load makes
			// the handler ignore them, so rebuilding sends no property.
			this.load = true;
			this.comboBox.Items.Clear();
			this.codes.Clear();
			this.comboBox.Items.Add("なし");
			this.codes.Add(-1);
			foreach (ILayer layer in this.comp.GetLayer())
			{
				if (this.offered(layer))
				{
					this.comboBox.Items.Add(layer.ItemName);
					this.codes.Add(layer.ItemCode);
				}
			}
			// If the current layer is gone or no longer offered, IndexOf gives -1 and none is
			// shown without being sent, so code keeps its value until the user chooses.
			this.comboBox.SelectedIndex = Math.Max(0, this.codes.IndexOf(this.code));
			this.load = false;
		}

		private void comboBox_DropDown(object sender, EventArgs e)
		{
			FillList();
		}

		private void comboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			// An index of -1 has no entry in codes.
			if (!this.load && this.comboBox.SelectedIndex >= 0)
			{
				this.code = this.codes[this.comboBox.SelectedIndex];
				SetProperty(new LayerSelectableProperty(PropertyName, this.code));
			}
		}
	}
}
