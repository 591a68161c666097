using System;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Core.Shape
{
	/// <summary>
	/// Ordered list of property sets that the user adds. The order is the order PathTree works in.
	/// </summary>
	[Serializable]
	public abstract class ShapeAddablePropertyBase : AddablePropertyBase
	{
		private PropertySetBase[] properties;

		protected ShapeAddablePropertyBase(string name)
			: base(name)
		{
		}

		/// <summary>
		/// A new empty list with the same name; Copy fills in the sets.
		/// </summary>
		protected abstract ShapeAddablePropertyBase CreateCopyProperty();

		public override object Value
		{
			get { return this.properties; }
			set { this.properties = (PropertySetBase[])value; }
		}

		public override PropertyInterpolationType SupportInterpolationType
		{
			get { return PropertyInterpolationType.None; }
		}

		public override PropertySetBase[] Properties
		{
			get { return this.properties; }
			set { this.properties = value; }
		}

		/// <summary>
		/// Holds the last keyframe at or before time, else the first one.
		/// </summary>
		public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
		{
			KeyFrame find = Array.FindLast(keyFrame, x => x.Time <= time);
			return (find ?? keyFrame[0]).Property.Copy();
		}

		/// <summary>
		/// Each set is copied; a null list stays null.
		/// </summary>
		public override PropertyBase Copy()
		{
			ShapeAddablePropertyBase copy = CreateCopyProperty();
			if (this.properties != null)
			{
				copy.Properties = Array.ConvertAll(this.properties, x => (PropertySetBase)x.Copy());
			}
			return copy;
		}

		/// <summary>
		/// Only a list of the same type is accepted, and it is returned as is.
		/// </summary>
		public override PropertyBase PasteProperty(PropertyBase property)
		{
			return GetType().IsInstanceOfType(property) ? property : null;
		}

		public override PropertyBase[] PasteProperty(PropertyBase[] property)
		{
			return Array.FindAll(property, x => GetType().IsInstanceOfType(x));
		}

		/// <summary>
		/// Equal when both lists are null, or hold equal sets in the same order.
		/// </summary>
		public override bool Equals(PropertyBase obj)
		{
			ShapeAddablePropertyBase p = obj as ShapeAddablePropertyBase;
			if (p == null || p.GetType() != GetType()) return false;
			if (this.properties == null || p.properties == null) return this.properties == p.properties;
			if (this.properties.Length != p.properties.Length) return false;
			for (int i = 0; i < this.properties.Length; i++)
			{
				if (!this.properties[i].Equals(p.properties[i])) return false;
			}
			return true;
		}
	}

	/// <summary>
	/// グループの内容: パス、トランスフォーム、リピーター、塗り、線、グループ
	/// </summary>
	[Serializable]
	public class ShapeAddableProperty : ShapeAddablePropertyBase
	{
		private static readonly Type[] propertyTypes = new Type[] {
			typeof(ShapePointPropertySet),
			typeof(TransformPropertySet),
			typeof(RepeaterPropertySet),
			typeof(FillPropertySet),
			typeof(LinePropertySet),
			typeof(ShapeGroupPropertySet),
		};

		/// <summary>
		/// Each type is created under its own name, by which it is found again on load.
		/// </summary>
		private static readonly string[] names = new string[] { "パス", "トランスフォーム", "リピーター", "塗り", "線", "グループ" };

		public ShapeAddableProperty(string name)
			: base(name)
		{
		}

		public override Type[] PropertyTypes
		{
			get { return propertyTypes; }
		}

		protected override ShapeAddablePropertyBase CreateCopyProperty()
		{
			return new ShapeAddableProperty(PropertyName);
		}

		public override PropertySetBase CreateProperty(Type propertyType)
		{
			return (PropertySetBase)Activator.CreateInstance(propertyType, names[Array.IndexOf(propertyTypes, propertyType)]);
		}
	}

	/// <summary>
	/// パスの点: 直線、ベジェ曲線
	/// </summary>
	[Serializable]
	public class PointAddableProperty : ShapeAddablePropertyBase
	{
		private static readonly Type[] propertyTypes = new Type[] { typeof(LinearPointPropertySet), typeof(BezierPointPropertySet) };

		public PointAddableProperty(string name)
			: base(name)
		{
		}

		public override Type[] PropertyTypes
		{
			get { return propertyTypes; }
		}

		protected override ShapeAddablePropertyBase CreateCopyProperty()
		{
			return new PointAddableProperty(PropertyName);
		}

		public override PropertySetBase CreateProperty(Type propertyType)
		{
			if (propertyType == typeof(BezierPointPropertySet))
			{
				return new BezierPointPropertySet("ベジェ");
			}
			return new LinearPointPropertySet("直線");
		}
	}
}
