/*
 * Holds a growable list of color remap entries as one property. It supports step-wise key frame
 * lookup, deep copying, type-filtered pasting and element-by-element equality. The static types
 * array names ColorRemapPropertySet as its single element type, and CreateProperty builds new
 * elements of that type. Value and Properties read and write the same backing array, so either one
 * can replace the whole list.
 */
using System;
using System.Collections.Generic;

using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;

namespace NiVE2.PresetPlugin.Utils
{
    [Serializable]
	public class ColorRemapAddableProperty : AddablePropertyBase
	{
		/// <summary>
		/// Filled once by the static constructor and shared by every instance. PropertyTypes hands
		/// out this same array, not a copy.
		/// </summary>
		private static readonly Type[] types;
		/// <summary>
		/// Stays null until assigned through Value or Properties. Copy and Equals both accept a
		/// null list as a valid state.
		/// </summary>
		private PropertySetBase[] properties;

		static ColorRemapAddableProperty()
		{
			types = new Type[] {
				typeof(ColorRemapPropertySet)
			};
		}

		public ColorRemapAddableProperty(string name)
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
			// Picks the last key frame whose time is at or before the requested time, so a value
			// holds until the next key. With keys at 0, 2 and 5, time 3 yields the key at 2.
			// FindLast scans by array position, so this relies on the keys being in time order.
			KeyFrame keyframe = Array.FindLast<KeyFrame>(keyFrame, delegate(KeyFrame x) { return x.Time <= time; });
			if (keyframe != null)
				return keyframe.Property.Copy();
			
			// A time before the first key falls back to the first key frame. This indexing assumes
			// the array holds at least one key.
			return keyFrame[0].Property.Copy();
		}

		/// <summary>
		/// Copies each element through its own Copy, so the new list can be edited without touching
		/// this one. A null list stays null in the copy.
		/// </summary>
		public override PropertyBase Copy()
        {
            ColorRemapAddableProperty prop = new ColorRemapAddableProperty(this.PropertyName);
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
			if (property is ColorRemapAddableProperty)
				return property.Copy();

			return null;
		}

		/// <summary>
		/// Keeps and copies only ColorRemapAddableProperty entries and drops the rest. An empty
		/// input gives an empty array.
		/// </summary>
		public override PropertyBase[] PasteProperty(PropertyBase[] property)
		{
			List<PropertyBase> prop = new List<PropertyBase>();
			for (int i = 0; i < property.Length; i++)
			{
				if (property[i] is ColorRemapAddableProperty)
					prop.Add(property[i].Copy());
			}
			return prop.ToArray();
		}

		/// <summary>
		/// The requested type is ignored because ColorRemapPropertySet is the only entry in types.
		/// </summary>
		public override PropertySetBase CreateProperty(Type propertyType)
		{
			return new ColorRemapPropertySet("出力色");
		}

		/// <summary>
		/// Requires the same type and the same name. Two null lists count as equal. A single null
		/// list, or lists of different length, count as unequal before any element is compared.
		/// </summary>
		public override bool Equals(PropertyBase obj)
		{
			if (obj is ColorRemapAddableProperty)
			{
				if (this.PropertyName.Equals(obj.PropertyName))
				{
					ColorRemapAddableProperty prop = (ColorRemapAddableProperty)obj;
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

        /// <summary>
        /// Sends object comparison through the property overload so both follow the same rules. An
        /// object that is not a PropertyBase is never equal.
        /// </summary>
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
	}
}
