using System;
using System.Drawing;
using System.Windows.Forms;

namespace NiVE2.Plugin.Interface
{
	/// <summary>
	/// Base of every property row: the label on the left of the splitter, the editor on the right.
	/// An edit goes to the panel that hosts the row (IPropertyControlContainer), or straight to the
	/// row's manager when no panel hosts it.
	/// </summary>
	public abstract class PropertyEditControlBase : UserControl
	{
		private string propertyName = "";

		private string labelName;

		private int spliterDistance = 108;

		private IPropertyManager manager;

		protected PropertyEditControlBase()
		{
			this.Font = new Font("MS UI Gothic", 9F, FontStyle.Regular, GraphicsUnit.Point, (byte)128);
			this.Height = 20;
		}

		/// <summary>
		/// Name of the edited property, the key of the property dictionaries.
		/// </summary>
		public string PropertyName
		{
			get { return propertyName; }
			set { propertyName = value; }
		}

		/// <summary>
		/// Text shown on the left; the property name unless set.
		/// </summary>
		public string LabelName
		{
			get { return labelName ?? propertyName; }
			set
			{
				labelName = value;
				Invalidate();
			}
		}

		public IPropertyManager Manager
		{
			get { return manager; }
			set { manager = value; }
		}

		/// <summary>
		/// X of the split between the label and the editor.
		/// </summary>
		public virtual int SpliterDistance
		{
			get { return spliterDistance; }
			set
			{
				spliterDistance = value;
				Invalidate();
			}
		}

		public abstract Type UseProperetyType();

		/// <summary>
		/// Shows property without raising an edit.
		/// </summary>
		public abstract void ChangeProperty(PropertyBase property);

		public abstract void SetDefaultProperty(PropertyBase property);

		/// <summary>
		/// Hands an edited value on. The panel makes a keyframe when the manager's make-keyframe
		/// switch is on; without a panel the value becomes the manager's default property.
		/// </summary>
		protected void SetProperty(PropertyBase property)
		{
			for (Control c = this.Parent; c != null; c = c.Parent)
			{
				IPropertyControlContainer container = c as IPropertyControlContainer;
				if (container != null)
				{
					container.SetProperty(property, manager != null && manager.MakeKeyFrame);
					return;
				}
			}
			if (manager != null)
				manager.DefaultProperty = property;
		}

		/// <summary>
		/// Starts a drag: the manager takes the edits up to EndPropertyChange as one change.
		/// </summary>
		protected void StartPropertyChange()
		{
			if (manager != null)
				manager.StartLoad();
		}

		protected void EndPropertyChange()
		{
			if (manager != null)
				manager.EndLoad();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			e.Graphics.DrawString(LabelName, this.Font, SystemBrushes.ControlText, new RectangleF(3, 3, Math.Max(0, spliterDistance - 6), this.Height - 3));
		}
	}
}
