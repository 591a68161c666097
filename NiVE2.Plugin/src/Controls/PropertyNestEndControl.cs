using System;
using NiVE2.Plugin.Interface;

namespace NiVE2.Plugin.Controls
{
	/// <summary>
	/// Closes the group opened by PropertyNestBeginControl; it shows and edits nothing.
	/// </summary>
	public class PropertyNestEndControl : PropertyEditControlBase
	{
		public PropertyNestEndControl()
		{
			this.Height = 2;
		}

		public override Type UseProperetyType()
		{
			return null;
		}

		public override void ChangeProperty(PropertyBase property)
		{ }

		public override void SetDefaultProperty(PropertyBase property)
		{ }
	}
}
