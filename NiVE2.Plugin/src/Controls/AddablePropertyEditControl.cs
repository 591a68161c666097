using System;
using System.Drawing;
using System.Windows.Forms;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Controls
{
	/// <summary>
	/// Adds a property set to an addable property, or removes the last one, through the row's
	/// manager. Given a set type, the row edits an AddableProperty of such sets; given a list type,
	/// that list. The drop-down names the list's PropertyTypes by their sets' labels. The buttons
	/// take the size their captions need (Mono draws no caption that does not fit).
	/// </summary>
	public class AddablePropertyEditControl : PropertyEditControlBase
	{
		private Type type;
		private AddablePropertyBase addable;
		private ComboBox kindBox;
		private Button addButton;
		private Button removeButton;

		public AddablePropertyEditControl(string name, Type propertyType)
		{
			this.type = propertyType;
			this.kindBox = new ComboBox();
			this.kindBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.kindBox.Width = 76;
			this.kindBox.DropDownWidth = 120;
			this.addButton = new Button();
			this.addButton.Text = "追加";
			this.addButton.Size = new Size(48, 20);
			this.addButton.AutoSize = true;
			this.addButton.Click += new EventHandler(this.addButton_Click);
			this.removeButton = new Button();
			this.removeButton.Text = "削除";
			this.removeButton.Size = new Size(48, 20);
			this.removeButton.AutoSize = true;
			this.removeButton.Click += new EventHandler(this.removeButton_Click);
			this.Controls.Add(this.kindBox);
			this.Controls.Add(this.addButton);
			this.Controls.Add(this.removeButton);
			this.Height = this.addButton.Height + 2;
			PropertyName = name;
			SpliterDistance = SpliterDistance;
		}

		/// <summary>
		/// The step and interpolation are those of the set's own rows.
		/// </summary>
		public AddablePropertyEditControl(string name, double increment, PropertyInterpolationType interpolation, Type propertyType)
			: this(name, propertyType)
		{ }

		public override int SpliterDistance
		{
			get { return base.SpliterDistance; }
			set
			{
				base.SpliterDistance = value;
				this.kindBox.Left = value + 6;
				this.addButton.Left = this.kindBox.Right + 4;
				this.removeButton.Left = this.addButton.Right + 4;
			}
		}

		public override Type UseProperetyType()
		{
			return typeof(PropertySetBase).IsAssignableFrom(this.type) ? typeof(AddableProperty) : this.type;
		}

		public override void ChangeProperty(PropertyBase property)
		{
			this.addable = property as AddablePropertyBase;
		}

		public override void SetDefaultProperty(PropertyBase property)
		{
			ChangeProperty(property);
			foreach (Type t in this.addable.PropertyTypes)
				this.kindBox.Items.Add(this.addable.CreateProperty(t).PropertyLabelName);
			this.kindBox.SelectedIndex = 0;
		}

		private void addButton_Click(object sender, EventArgs e)
		{
			IAddablePropertyManager m = Manager as IAddablePropertyManager;
			if (m != null && this.addable != null)
				m.AddProperty(this.addable.CreateProperty(this.addable.PropertyTypes[this.kindBox.SelectedIndex]), true);
		}

		private void removeButton_Click(object sender, EventArgs e)
		{
			IAddablePropertyManager m = Manager as IAddablePropertyManager;
			if (m != null)
			{
				PropertySetBase[] sets = m.GetPropertySet();
				if (sets.Length > 0)
					m.RemoveProperty(sets[sets.Length - 1]);
			}
		}
	}
}
