/*
 * Holds the anchor point, position, scale and angle of a group's transform. Each is stored in the
 * base set under its name constant and read back with a cast to its type. RepeaterPropertySet
 * keeps the same four under its own constants with identical strings.
 */
using System;
using System.Drawing;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Core.Shape
{
	/// <summary>
	/// トランスフォーム
	/// Moves everything listed before it in the group; Scale is in percent.
	/// </summary>
	[Serializable]
	public class TransformPropertySet : PluginPropertySetBase
	{
		private const string AnchorPointName = "アンカーポイント";
		private const string PositionName = "位置";
		private const string ScaleName = "スケール";
		private const string AngleName = "回転";

		public TransformPropertySet(string name)
			: base(name, new string[] { AnchorPointName, PositionName, ScaleName, AngleName }, typeof(TransformPropertySet))
		{
		}

		public VertexProperty AnchorPoint
		{
			get { return (VertexProperty)GetProperty(AnchorPointName); }
			set { SetProperty(value); }
		}

		public VertexProperty Position
		{
			get { return (VertexProperty)GetProperty(PositionName); }
			set { SetProperty(value); }
		}

		public VertexProperty Scale
		{
			get { return (VertexProperty)GetProperty(ScaleName); }
			set { SetProperty(value); }
		}

		public RadianProperty Angle
		{
			// The angle must be stored as a RadianProperty, unlike the three vertex properties;
			// any other type makes the cast throw.
			get { return (RadianProperty)GetProperty(AngleName); }
			set { SetProperty(value); }
		}

		protected override PluginPropertySetBase CreateCopyProperty()
		{
			// A copy starts as an empty set with the same name and type.
			return new TransformPropertySet(PropertyName);
		}

		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] {
				new VertexPropertyEditControl(AnchorPointName, 1, VertexPropertyEditControlType.PointFOrSizeF),
				new VertexPropertyEditControl(PositionName, 1, VertexPropertyEditControlType.PointFOrSizeF),
				new VertexPropertyEditControl(ScaleName, 1, VertexPropertyEditControlType.PointFOrSizeF),
				new RadianPropertyEditControl(AngleName)
			};
		}

		public override void InitializeDefaultProperty()
		{
			SetProperty(new VertexProperty(AnchorPointName, new PointF(), double.MaxValue, double.MinValue));
			SetProperty(new VertexProperty(PositionName, new PointF(), double.MaxValue, double.MinValue));
			// Scale is in percent, so 100 on both axes keeps the size; the anchor point and
			// position start at the origin.
			SetProperty(new VertexProperty(ScaleName, new PointF(100, 100), double.MaxValue, double.MinValue));
			// The angle takes RadianProperty's own default.
			SetProperty(new RadianProperty(AngleName));
		}
	}
}
