/*
 * Holds a path's shape type, start point, point list and flatten flag. The point list is a
 * PointAddableProperty, so each entry is a straight or a Bezier point set, kept in list order.
 */
using System;
using System.Drawing;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Core.Shape
{
	/// <summary>
	/// パス
	/// Starts at StartPoint and runs through the points of PointList; only a polygon is closed.
	/// </summary>
	[Serializable]
	public class ShapePointPropertySet : PluginPropertySetBase
	{
		private const string ShapeTypeName = "種類";
		private const string StartPointName = "開始点";
		private const string PointListName = "ポイント";
		private const string FlattenName = "平坦化";

		public ShapePointPropertySet(string name)
			: base(name, new string[] { ShapeTypeName, StartPointName, PointListName, FlattenName }, typeof(ShapePointPropertySet))
		{
		}

		/// <summary>
		/// 図形の種類。項目の順番は ShapeType の値と同じ
		/// </summary>
		public SelectableProperty ShapeType
		{
			get { return (SelectableProperty)GetProperty(ShapeTypeName); }
			set { SetProperty(value); }
		}

		public VertexProperty StartPoint
		{
			get { return (VertexProperty)GetProperty(StartPointName); }
			set { SetProperty(value); }
		}

		public PointAddableProperty PointList
		{
			get { return (PointAddableProperty)GetProperty(PointListName); }
			set { SetProperty(value); }
		}

		public BooleanProperty Flatten
		{
			get { return (BooleanProperty)GetProperty(FlattenName); }
			set { SetProperty(value); }
		}

		protected override PluginPropertySetBase CreateCopyProperty()
		{
			return new ShapePointPropertySet(PropertyName);
		}

		public override PropertyEditControlBase[] GetControl()
		{
			// The point list uses the addable editor bound to PointAddableProperty, whose
			// PropertyTypes are the linear and Bezier sets.
			return new PropertyEditControlBase[] {
				new SelectablePropertyEditControl(ShapeTypeName),
				new VertexPropertyEditControl(StartPointName, 1, VertexPropertyEditControlType.PointFOrSizeF),
				new AddablePropertyEditControl(PointListName, typeof(PointAddableProperty)),
				new BooleanPropertyEditControl(FlattenName)
			};
		}

		public override void InitializeDefaultProperty()
		{
			// The default item is the int value of ShapeType.Polygon, read as an index into the
			// three items that follow. A new ShapeType value needs its item at the matching place
			// here.
			SetProperty(new SelectableProperty(ShapeTypeName, (int)NiVE2.Core.Shape.ShapeType.Polygon, "多角形", "星", "円"));
			SetProperty(new VertexProperty(StartPointName, new PointF(), double.MaxValue, double.MinValue));
			// The point list starts empty rather than null, so a new path is only its start point
			// at the origin until points are added.
			SetProperty(new PointAddableProperty(PointListName) { Properties = new PropertySetBase[0] });
			// Flatten starts off.
			SetProperty(new BooleanProperty(FlattenName, false));
		}
	}
}
