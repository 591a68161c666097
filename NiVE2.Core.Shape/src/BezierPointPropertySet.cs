/*
 * Holds the three points of one Bezier point entry and gives typed access, editors and starting
 * values for them. PointAddableProperty.CreateProperty makes it under the name "ベジェ". Each
 * property lives in the base set and is keyed by the name constants the constructor lists.
 */
using System;
using System.Drawing;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Core.Shape
{
	/// <summary>
	/// ベジェ曲線
	/// A cubic Bezier segment from the previous point to Point through the two control points.
	/// </summary>
	[Serializable]
	public class BezierPointPropertySet : PluginPropertySetBase
	{
		private const string PointName = "点";
		private const string ControlPoint1Name = "制御点1";
		private const string ControlPoint2Name = "制御点2";

		/// <summary>
		/// The name array registers three slots in this order. The getters, GetControl and
		/// InitializeDefaultProperty look them up by the same constants, so all four places must
		/// name the same slots.
		/// </summary>
		public BezierPointPropertySet(string name)
			: base(name, new string[] { PointName, ControlPoint1Name, ControlPoint2Name }, typeof(BezierPointPropertySet))
		{
		}

		public VertexProperty Point
		{
			// The cast needs a VertexProperty stored under this name; anything else there throws
			// InvalidCastException.
			get { return (VertexProperty)GetProperty(PointName); }
			set { SetProperty(value); }
		}

		public VertexProperty ControlPoint1
		{
			get { return (VertexProperty)GetProperty(ControlPoint1Name); }
			set { SetProperty(value); }
		}

		public VertexProperty ControlPoint2
		{
			get { return (VertexProperty)GetProperty(ControlPoint2Name); }
			set { SetProperty(value); }
		}

		protected override PluginPropertySetBase CreateCopyProperty()
		{
			// Returns a new set of the same type and name; no property values are set here.
			return new BezierPointPropertySet(PropertyName);
		}

		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] {
				new VertexPropertyEditControl(PointName, 1, VertexPropertyEditControlType.PointFOrSizeF),
				new VertexPropertyEditControl(ControlPoint1Name, 1, VertexPropertyEditControlType.PointFOrSizeF),
				new VertexPropertyEditControl(ControlPoint2Name, 1, VertexPropertyEditControlType.PointFOrSizeF)
			};
		}

		public override void InitializeDefaultProperty()
		{
			// All three points start at the origin, so a fresh segment ends at the origin with
			// both control points there too. The MaxValue and MinValue bounds leave each
			// coordinate practically unbounded.
			SetProperty(new VertexProperty(PointName, new PointF(), double.MaxValue, double.MinValue));
			SetProperty(new VertexProperty(ControlPoint1Name, new PointF(), double.MaxValue, double.MinValue));
			SetProperty(new VertexProperty(ControlPoint2Name, new PointF(), double.MaxValue, double.MinValue));
		}
	}
}
