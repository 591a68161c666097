/*
 * Holds the single colour that ShapeInput uses for a SolidBrush when it fills a path. ShapeInput
 * treats any draw entry that is not a fill as a line.
 */
using System;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Core.Shape
{
	/// <summary>
	/// 塗り
	/// Fills the paths listed before it in the group.
	/// </summary>
	[Serializable]
	public class FillPropertySet : PluginPropertySetBase
	{
		private const string ColorName = "色";

		public FillPropertySet(string name)
			: base(name, new string[] { ColorName }, typeof(FillPropertySet))
		{
		}

		public ColorProperty Color
		{
			get { return (ColorProperty)GetProperty(ColorName); }
			set { SetProperty(value); }
		}

		protected override PluginPropertySetBase CreateCopyProperty()
		{
			// A copy keeps the set's name; its values are not set here.
			return new FillPropertySet(PropertyName);
		}

		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] {
				new ColorPropertyEditControl(ColorName)
			};
		}

		public override void InitializeDefaultProperty()
		{
			// Fills start white, against the black default of a line.
			SetProperty(new ColorProperty(ColorName, System.Drawing.Color.White));
		}
	}
}
