/*
 * Holds a copy count, an offset and a transform made of anchor point, position, scale and angle.
 * These are the same four that TransformPropertySet has, but under their own constants. The set
 * only stores and edits these values; the copying itself is PathTree.ApplyRepeater's work.
 */
using System;
using System.Drawing;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Core.Shape
{
	/// <summary>
	/// リピーター
	/// Copies everything listed before it in the group; copy i is moved by i times the transform.
	/// </summary>
	[Serializable]
	public class RepeaterPropertySet : PluginPropertySetBase
	{
		private const string CopyCountName = "コピー数";
		private const string OffsetName = "オフセット";
		private const string AnchorPointName = "アンカーポイント";
		private const string PositionName = "位置";
		private const string ScaleName = "スケール";
		private const string AngleName = "回転";

		public RepeaterPropertySet(string name)
			: base(name, new string[] { CopyCountName, OffsetName, AnchorPointName, PositionName, ScaleName, AngleName }, typeof(RepeaterPropertySet))
		{
		}

		public NumberProperty CopyCount
		{
			get { return (NumberProperty)GetProperty(CopyCountName); }
			set { SetProperty(value); }
		}

		public NumberProperty Offset
		{
			get { return (NumberProperty)GetProperty(OffsetName); }
			set { SetProperty(value); }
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
			get { return (RadianProperty)GetProperty(AngleName); }
			set { SetProperty(value); }
		}

		/// <summary>
		/// A copy starts as an empty set of the same name and type.
		/// </summary>
		protected override PluginPropertySetBase CreateCopyProperty()
		{
			return new RepeaterPropertySet(PropertyName);
		}

		public override PropertyEditControlBase[] GetControl()
		{
			// The copy count is stored as a NumberProperty but edited with the Int control, as an
			// integer.
			return new PropertyEditControlBase[] {
				new NumberPropertyEditControl(CopyCountName, 1, NumberPropertyEditControlType.Int),
				new NumberPropertyEditControl(OffsetName, 1, NumberPropertyEditControlType.Double),
				new VertexPropertyEditControl(AnchorPointName, 1, VertexPropertyEditControlType.PointFOrSizeF),
				new VertexPropertyEditControl(PositionName, 1, VertexPropertyEditControlType.PointFOrSizeF),
				new VertexPropertyEditControl(ScaleName, 1, VertexPropertyEditControlType.PointFOrSizeF),
				new RadianPropertyEditControl(AngleName)
			};
		}

		/// <summary>
		/// コピー数は 0 以上(負の数は PathTree.ApplyRepeater が扱えない)
		/// </summary>
		public override void InitializeDefaultProperty()
		{
			// Three copies by default, at most 1000; the minimum of 0 is the bound the summary
			// above asks for.
			SetProperty(new NumberProperty(CopyCountName, 3, 1000, 0));
			// The offset starts at 0 and may range from -1000 to 1000.
			SetProperty(new NumberProperty(OffsetName, 0, 1000, -1000));
			SetProperty(new VertexProperty(AnchorPointName, new PointF(), double.MaxValue, double.MinValue));
			// With position (100, 0) and scale 100 percent on both axes, copy 1 is moved 100 along
			// x and copy 2 by 200.
			SetProperty(new VertexProperty(PositionName, new PointF(100, 0), double.MaxValue, double.MinValue));
			SetProperty(new VertexProperty(ScaleName, new PointF(100, 100), double.MaxValue, double.MinValue));
			SetProperty(new RadianProperty(AngleName));
		}
	}
}
