using System;
using System.Drawing;
using System.Windows.Forms;
using NiVE2.Core;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2
{
	/// <summary>
	/// The property panel of one layer: the rows of its input and layer properties and of each
	/// effect, as Core binds them to their property managers; after a list property's row, the
	/// rows of each of its items.
	/// </summary>
	public class PropertyWindow : Form
	{
		/// <summary>
		/// A group of rows that takes their edits: a keyframe at the window's time where the row
		/// asks for one (the property's make-keyframe switch), else the property's default.
		/// </summary>
		public class PropertyPanel : FlowLayoutPanel, IPropertyControlContainer
		{
			private double time;

			public PropertyPanel(string name, PropertyEditControlBase[] rows, double time)
			{
				this.time = time;
				this.FlowDirection = FlowDirection.TopDown;
				this.WrapContents = false;
				this.AutoSize = true;
				this.Controls.Add(new PropertyNestBeginControl(name) { Width = 300 });
				foreach (PropertyEditControlBase row in rows)
				{
					row.Width = 300;
					this.Controls.Add(row);
					if (row.Manager != null)
						row.Manager.ChangeProperty(time);
					if (row.Manager is IAddablePropertyManager)
						this.Controls.Add(new ListPanel((IAddablePropertyManager)row.Manager, time));
				}
				this.Controls.Add(new PropertyNestEndControl());
			}

			public void SetProperty(PropertyBase property, bool makeKeyFrame)
			{
				foreach (Control c in this.Controls)
				{
					PropertyEditControlBase row = c as PropertyEditControlBase;
					if (row != null && row.Manager != null && row.PropertyName == property.PropertyName)
					{
						if (makeKeyFrame)
							row.Manager.Add(new KeyFrame(this.time, property, PropertyInterpolationType.Liner));
						else
							row.Manager.DefaultProperty = property;
						row.Manager.ChangeProperty(this.time);
						return;
					}
				}
			}

			/// <summary>
			/// The rows leave their managers, as those outlive a panel made again.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				foreach (Control c in this.Controls)
				{
					PropertyEditControlBase row = c as PropertyEditControlBase;
					if (row != null && row.Manager != null)
						row.Manager.RemoveControl(row);
				}
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// The rows of each item of a list property, bound to the item's managers as Core binds
		/// rows (by property name and type); made again when the items change.
		/// </summary>
		public class ListPanel : FlowLayoutPanel
		{
			private IAddablePropertyManager list;
			private double time;

			public ListPanel(IAddablePropertyManager list, double time)
			{
				this.list = list;
				this.time = time;
				this.FlowDirection = FlowDirection.TopDown;
				this.WrapContents = false;
				this.AutoSize = true;
				Fill(null, EventArgs.Empty);
				list.PropertySetLayoutChanged += this.Fill;
			}

			private void Fill(object sender, EventArgs e)
			{
				while (this.Controls.Count > 0)
					this.Controls[0].Dispose();
				foreach (PropertySetBase set in this.list.GetPropertySet())
				{
					IPropertyManager[] managers = this.list.GetPropertyManager(set);
					PropertyEditControlBase[] rows = set.GetControl();
					foreach (PropertyEditControlBase row in rows)
					{
						IPropertyManager m = Array.Find(managers, x => x.PropertyName == row.PropertyName && x.DefaultProperty.GetType().Equals(row.UseProperetyType()));
						if (m != null)
							m.AddControl(row);
					}
					this.Controls.Add(new PropertyPanel(set.PropertyLabelName, rows, this.time));
				}
			}

			protected override void Dispose(bool disposing)
			{
				this.list.PropertySetLayoutChanged -= this.Fill;
				base.Dispose(disposing);
			}
		}

		public PropertyWindow(ILayerProperty layer, double time)
		{
			this.Text = layer.ItemName;
			this.Size = new Size(360, 600);
			FlowLayoutPanel panels = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
			panels.Controls.Add(new PropertyPanel(layer.BaseItemName, layer.GetInputMaterialControl(), time));
			panels.Controls.Add(new PropertyPanel(layer.ItemName, layer.GetLayerMaterialControl(), time));
			foreach (IEffectProperty effect in layer.GetEffectProperty())
				panels.Controls.Add(new PropertyPanel(effect.ItemName, effect.GetPropertyControl(), time));
			this.Controls.Add(panels);
		}
	}
}
