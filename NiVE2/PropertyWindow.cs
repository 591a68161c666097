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
	/// effect, as Core binds them to their property managers.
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
