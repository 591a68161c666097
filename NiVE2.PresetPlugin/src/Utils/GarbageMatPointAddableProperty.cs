/*
 * Holds a growable list of garbage matte points, each a GarbageMatPointPropertySet. It supports
 * step-wise key frame lookup, deep copying, type-filtered pasting and element comparison.
 * CreateProperty always builds a new point element, whatever type is requested. GetAllPoint
 * flattens the list into plain PointF coordinates in list order, so callers need not unwrap each
 * entry's vertex themselves.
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
	public class GarbageMatPointAddableProperty : AddablePropertyBase
	{
		/// <summary>
		/// Filled once by the static constructor and shared by every instance, with
		/// GarbageMatPointPropertySet as its single entry.
		/// </summary>
		private static readonly Type[] types;
		/// <summary>
		/// Null until Value or Properties assigns it. Copy and Equals treat null as a valid state,
		/// but GetAllPoint needs it set.
		/// </summary>
		private PropertySetBase[] properties;

		static GarbageMatPointAddableProperty()
		{
			types = new Type[] {
				typeof(GarbageMatPointPropertySet)
			};
		}

		public GarbageMatPointAddableProperty(string name)
			: base(name) { }

		public override object Value
		{
			get { return this.properties; }
			set { this.properties = (PropertySetBase[])value; }
		}

		public override PropertyInterpolationType SupportInterpolationType
		{
			get { return PropertyInterpolationType.None; }
		}

		public override Type[] PropertyTypes
		{
			get { return types; }
		}

		public override PropertySetBase[] Properties
        {
            get { return this.properties; }
            set { this.properties = value; }
        }

		public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
		{
			// Takes the last key frame at or before the requested time, so a point jumps at each
			// key instead of moving between keys. With keys at 1 and 4, time 3 yields the key at
			// 1.
			KeyFrame keyframe = Array.FindLast<KeyFrame>(keyFrame, delegate(KeyFrame x) { return x.Time <= time; });
			if (keyframe != null)
				return keyframe.Property.Copy();
			
			// A time earlier than every key uses the first key frame. This assumes the array is
			// not empty.
			return keyFrame[0].Property.Copy();
		}

		/// <summary>
		/// Each element is copied through its own Copy, so the new list shares no point objects
		/// with this one. A null list stays null.
		/// </summary>
		public override PropertyBase Copy()
        {
            GarbageMatPointAddableProperty prop = new GarbageMatPointAddableProperty(this.PropertyName);
            if (this.properties != null)
            {
                PropertySetBase[] props = new PropertySetBase[this.properties.Length];
                for (int i = 0; i < props.Length; i++)
                {
                    props[i] = (PropertySetBase)this.properties[i].Copy();
                }

                prop.Properties = props;
            }

            return prop;
        }

		public override PropertyBase PasteProperty(PropertyBase property)
		{
			if (property is GarbageMatPointAddableProperty)
				return property.Copy();

			return null;
		}

		/// <summary>
		/// Copies only GarbageMatPointAddableProperty entries and silently skips every other type.
		/// An empty input gives an empty array.
		/// </summary>
		public override PropertyBase[] PasteProperty(PropertyBase[] property)
		{
			List<PropertyBase> prop = new List<PropertyBase>();
			for (int i = 0; i < property.Length; i++)
			{
				if (property[i] is GarbageMatPointAddableProperty)
					prop.Add(property[i].Copy());
			}
			return prop.ToArray();
		}


		/// <summary>
		/// Ignores propertyType and returns a fresh point element with a fixed display name.
		/// </summary>
		public override PropertySetBase CreateProperty(Type propertyType)
		{
			return new GarbageMatPointPropertySet("ポイント");
		}

		/// <summary>
		/// Needs the same type and name. Both lists null counts as equal, while one null list or
		/// differing lengths count as unequal.
		/// </summary>
		public override bool Equals(PropertyBase obj)
		{
			if (obj is GarbageMatPointAddableProperty)
			{
				if (this.PropertyName.Equals(obj.PropertyName))
				{
					GarbageMatPointAddableProperty prop = (GarbageMatPointAddableProperty)obj;
					if (this.properties == null && prop.Properties == null)
						return true;
					else if (this.properties != null && prop.Properties != null && this.properties.Length == prop.Properties.Length)
					{
						PropertySetBase[] p1 = new PropertySetBase[this.properties.Length];
						PropertySetBase[] p2 = prop.Properties;
						this.properties.CopyTo(p1, 0);
						bool result = true;
						for (int i = 0; i < p2.Length; i++)
						{
							PropertySetBase c = p2[i];
							for (int j = 0; j < p1.Length; j++)
							{
								if (p1[i] != null)
								{
									if (c.Equals(p1[i]))
									{
										p1[i] = null;
										break;
									}
									else
									{
										result = false;
										break;
									}
								}
							}
							if (!result)
								return false;
						}

						return true;
					}

					return false;
				}

				return false;
			}
			return false;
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
            return base.ToString();
        }


		/// <summary>
		/// Returns one PointF per entry in list order, read from each entry's Position vertex. A
		/// list of three points yields a three-element array, and an empty list yields an empty
		/// array. The list must be non-null, and each entry is cast to GarbageMatPointPropertySet.
		/// </summary>
		public PointF[] GetAllPoint()
		{
			PointF[] points = new PointF[this.properties.Length];
			for (int i = 0; i < this.properties.Length; i++)
			{
				points[i] = ((GarbageMatPointPropertySet)this.properties[i]).Position.PointFValue;
			}

			return points;
		}
	}
}
