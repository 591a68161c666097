/*
 * Holds the one end point of a straight path segment. PointAddableProperty.CreateProperty makes it
 * under the name "直線" and falls back to it for any type other than the Bezier set.
 */
using System;
using System.Drawing;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Core.Shape
{
	/// <summary>
	/// 直線
	/// A straight segment from the previous point to Point.
	/// </summary>
	[Serializable]
	public class LinearPointPropertySet : PluginPropertySetBase
	{
		private const string PointName = "点";

		public LinearPointPropertySet(string name)
			: base(name, new string[] { PointName }, typeof(LinearPointPropertySet))
		{
		}

		public VertexProperty Point
		{
			// The cast throws InvalidCastException unless a VertexProperty is stored under this
			// name.
			get { return (VertexProperty)GetProperty(PointName); }
			set { SetProperty(value); }
		}

		protected override PluginPropertySetBase CreateCopyProperty()
		{
			return new LinearPointPropertySet(PropertyName);
		}

		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] {
				new VertexPropertyEditControl(PointName, 1, VertexPropertyEditControlType.PointFOrSizeF)
			};
		}

		public override void InitializeDefaultProperty()
		{
			// The end point starts at the origin; the MaxValue and MinValue bounds leave it
			// practically unbounded.
			SetProperty(new VertexProperty(PointName, new PointF(), double.MaxValue, double.MinValue));
		}
	}
}
