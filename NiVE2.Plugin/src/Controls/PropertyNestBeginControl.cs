using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NiVE2.Plugin.Interface;

namespace NiVE2.Plugin.Controls
{
	/// <summary>
	/// Opens a group of rows, up to the matching PropertyNestEndControl among the rows after it in
	/// the panel; a click folds or unfolds the group. It edits no property.
	/// </summary>
	public class PropertyNestBeginControl : PropertyEditControlBase
	{
		private bool expanded = true;

		public PropertyNestBeginControl(string name)
		{
			PropertyName = name;
			this.Click += new EventHandler(this.PropertyNestBeginControl_Click);
		}

		public override Type UseProperetyType()
		{
			return null;
		}

		public override void ChangeProperty(PropertyBase property)
		{ }

		public override void SetDefaultProperty(PropertyBase property)
		{ }

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.DrawString((this.expanded ? "▼ " : "▶ ") + LabelName, this.Font, SystemBrushes.ControlText, 3, 3);
		}

		private void PropertyNestBeginControl_Click(object sender, EventArgs e)
		{
			this.expanded = !this.expanded;
			this.Invalidate();
			if (this.Parent == null)
				return;
			// Each open group shows its rows when it and every group around it are unfolded.
			Stack<bool> shown = new Stack<bool>();
			shown.Push(this.expanded);
			Control.ControlCollection rows = this.Parent.Controls;
			for (int i = rows.GetChildIndex(this) + 1; i < rows.Count && shown.Count > 0; i++)
			{
				rows[i].Visible = shown.Peek();
				if (rows[i] is PropertyNestEndControl)
					shown.Pop();
				else if (rows[i] is PropertyNestBeginControl)
					shown.Push(shown.Peek() && ((PropertyNestBeginControl)rows[i]).expanded);
			}
		}
	}
}
