/*
 * A single garbage matte point whose only child is a vertex position. The vertex is reachable
 * alike through Value, Properties and Position. Value and Properties wrap it in a one-element
 * array on read and take only element 0 on write. The vertex is null until
 * InitializeDefaultProperty or a setter assigns it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;

namespace NiVE2.PresetPlugin.Utils
{
    [Serializable]
	public class GarbageMatPointPropertySet : PropertySetBase
	{
		private VertexProperty p;

		public GarbageMatPointPropertySet(string name)
			: base(name) { }

		public override object Value
		{
			get { return new PropertyBase[] { p }; }
			set { this.p = (VertexProperty)((PropertyBase[])value)[0]; }
		}

		public override PropertyInterpolationType SupportInterpolationType
		{
			get { return PropertyInterpolationType.None; }
		}

		public override PropertyBase[] Properties
		{
			get { return new PropertyBase[] { this.p }; }
			set { this.p = (VertexProperty)value[0]; }
		}

		public VertexProperty Position
		{
			get { return this.p; }
			set { this.p = value; }
		}


		/// <summary>
		/// One vertex editor for the position, set to the PointFOrSizeF control type.
		/// </summary>
		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] { 
				new VertexPropertyEditControl("位置", 1, VertexPropertyEditControlType.PointFOrSizeF)
			};
		}

		public override void InitializeDefaultProperty()
		{
			// Starts at the origin, since new PointF() is (0, 0), with float.MaxValue and
			// float.MinValue as the remaining arguments.
			this.p = new VertexProperty("位置", new PointF(), float.MaxValue, float.MinValue);
		}

		/// <summary>
		/// Step lookup: the latest key at or before the given time wins, otherwise the first key.
		/// </summary>
		public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
		{
			KeyFrame keyframe = Array.FindLast<KeyFrame>(keyFrame, delegate(KeyFrame x) { return x.Time <= time; });
			if (keyframe != null)
				return keyframe.Property.Copy();

			return keyFrame[0].Property.Copy();
		}

		/// <summary>
		/// Copies the vertex as well, so moving the copied point leaves this one in place.
		/// </summary>
		public override PropertyBase Copy()
		{
			return new GarbageMatPointPropertySet(this.PropertyName)
			{
				Position = (VertexProperty)p.Copy(),
			};
		}

		public override PropertyBase PasteProperty(PropertyBase property)
		{
			if (property is GarbageMatPointPropertySet)
				return property.Copy();

			return null;
		}

		public override PropertyBase[] PasteProperty(PropertyBase[] property)
		{
			List<PropertyBase> prop = new List<PropertyBase>();
			for (int i = 0; i < property.Length; i++)
			{
				if (property[i] is GarbageMatPointPropertySet)
					prop.Add(property[i].Copy());
			}
			return prop.ToArray();
		}

		/// <summary>
		/// Compares only the positions, so point sets with different names but the same vertex are
		/// equal.
		/// </summary>
		public override bool Equals(PropertyBase obj)
		{
			return obj is GarbageMatPointPropertySet
				&& this.p.Equals(((GarbageMatPointPropertySet)obj).Position);
		}

		public override bool Equals(object obj)
		{
			if (obj is PropertyBase)
				return this.Equals((PropertyBase)obj);
			else
				return false;
		}

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return this.p.ToString();
        }
	}
}
