/*
 * Holds the colour and width that ShapeInput turns into a Pen to stroke a path.
 */
using System;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Core.Shape
{
	/// <summary>
	/// 線
	/// Strokes the paths listed before it in the group.
	/// </summary>
	[Serializable]
	public class LinePropertySet : PluginPropertySetBase
	{
		private const string ColorName = "色";
		private const string WidthName = "線幅";

		public LinePropertySet(string name)
			: base(name, new string[] { ColorName, WidthName }, typeof(LinePropertySet))
		{
		}

		public ColorProperty Color
		{
			get { return (ColorProperty)GetProperty(ColorName); }
			set { SetProperty(value); }
		}

		public NumberProperty Width
		{
			get { return (NumberProperty)GetProperty(WidthName); }
			set { SetProperty(value); }
		}

		protected override PluginPropertySetBase CreateCopyProperty()
		{
			return new LinePropertySet(PropertyName);
		}

		public override PropertyEditControlBase[] GetControl()
		{
			// Width is edited as a double; ShapeInput reads it back as SingleValue for the Pen.
			return new PropertyEditControlBase[] {
				new ColorPropertyEditControl(ColorName),
				new NumberPropertyEditControl(WidthName, 1, NumberPropertyEditControlType.Double)
			};
		}

		public override void InitializeDefaultProperty()
		{
			SetProperty(new ColorProperty(ColorName, System.Drawing.Color.Black));
			// Width starts at 2 and is limited to 0..1000. ShapeInput draws under a ScaleTransform
			// by the preview rate, which scales the pen too, so a width of 2 covers about 1 pixel
			// at rate 0.5.
			SetProperty(new NumberProperty(WidthName, 2, 1000, 0));
		}
	}
}
