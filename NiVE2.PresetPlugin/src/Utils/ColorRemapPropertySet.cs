/*
 * Wraps one addable list of point entries as the output-color mapping of a single color remap
 * element. The mapping is reachable through Value, Properties and ColorMap. Value and Properties
 * wrap the field in a one-element array on read and take only element 0 on write. The field stays
 * null until InitializeDefaultProperty or a setter fills it, and Copy, Equals and ToString all
 * dereference it.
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
	public class ColorRemapPropertySet : PropertySetBase
	{
		private AddableProperty colorMap;

		public ColorRemapPropertySet(string name)
			: base(name) { }

		public override object Value
		{
			get { return new PropertyBase[] { this.colorMap }; }
			set { this.colorMap = (AddableProperty)((PropertyBase[])value)[0]; }
		}

		public override PropertyInterpolationType SupportInterpolationType
		{
			get { return PropertyInterpolationType.None; }
		}

		public override PropertyBase[] Properties
		{
			get { return new PropertyBase[] { this.colorMap }; }
            set { this.colorMap = (AddableProperty)value[0]; }
		}

		public AddableProperty ColorMap
        {
            get { return (AddableProperty)this.colorMap; }
            set { this.colorMap = value; }
        }


		/// <summary>
		/// Edits the mapping with one addable list control whose entries are PointPropertySet
		/// instances.
		/// </summary>
		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] { 
				new AddablePropertyEditControl("出力色に変換", 1, PropertyInterpolationType.None, typeof(PointPropertySet))
			};
		}

		/// <summary>
		/// The default mapping has two point entries, one black with 0 and one opaque white with
		/// 255. Both use float.MaxValue and its negative as their remaining arguments.
		/// </summary>
		public override void InitializeDefaultProperty()
		{
			this.colorMap = new AddableProperty("出力色に変換", 
				new PropertySetBase[] { 
					new PointPropertySet("出力色") { Position = new PointProperty("位置", Color.Black, 0, 3.4028234663852886E+38, -3.4028234663852886E+38), }, 
					new PointPropertySet("出力色") { Position = new PointProperty("位置", Color.FromArgb(255, 255, 255, 255), 255, 3.4028234663852886E+38, -3.4028234663852886E+38), },
				});
		}

		/// <summary>
		/// Holds the latest key at or before the given time with no blending, in line with
		/// SupportInterpolationType None. A time before every key falls back to the first key.
		/// </summary>
		public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
		{
			KeyFrame keyframe = Array.FindLast<KeyFrame>(keyFrame, delegate(KeyFrame x) { return x.Time <= time; });
			if (keyframe != null)
				return keyframe.Property.Copy();

			return keyFrame[0].Property.Copy();
		}

		/// <summary>
		/// Copies the mapping through its own Copy, so edits to the new set do not reach this
		/// instance.
		/// </summary>
		public override PropertyBase Copy()
		{
            return new ColorRemapPropertySet(this.PropertyName) { ColorMap = (AddableProperty)this.ColorMap.Copy() };
		}

		public override PropertyBase PasteProperty(PropertyBase property)
		{
			if (property is ColorRemapPropertySet)
				return property.Copy();

			return null;
		}

		public override PropertyBase[] PasteProperty(PropertyBase[] property)
		{
			List<PropertyBase> prop = new List<PropertyBase>();
			for (int i = 0; i < property.Length; i++)
			{
				if (property[i] is ColorRemapPropertySet)
					prop.Add(property[i].Copy());
			}
			return prop.ToArray();
		}

		/// <summary>
		/// Compares only the mappings, not the names. Two sets with different names but equal
		/// mappings are therefore equal.
		/// </summary>
		public override bool Equals(PropertyBase obj)
		{
			return obj is ColorRemapPropertySet 
                && this.ColorMap.Equals(((ColorRemapPropertySet)obj).ColorMap);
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
			return this.colorMap.ToString();
		}
	}
}
