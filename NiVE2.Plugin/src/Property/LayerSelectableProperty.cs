/*
 * Holds a single integer item code as a keyframeable property that is never interpolated. The
 * value of a keyframe stays in effect until the next keyframe. The code defaults to -1 when only a
 * name is given. Copy and paste rebuild the property under the target's name with the source's
 * code. Equality and hashing both depend only on the code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NiVE2.Plugin.Property
{
	[Serializable()]
	public class LayerSelectableProperty : Interface.PropertyBase
	{
		int code = -1;

		public LayerSelectableProperty(string name)
			: base(name)
		{
		}

		public LayerSelectableProperty(string name, int itemCode)
			: base(name)
		{
			code = itemCode;
		}

		public override object Value
		{
			get{ return this.code; }
			// Requires a boxed int; any other type throws InvalidCastException.
			set{ this.code = (int)value; }
		}

		public int ItemCode
		{
			get{ return code; }
			set{ code = value; }
		}
		
		public override Utils.PropertyInterpolationType SupportInterpolationType
		{
			get{ return Utils.PropertyInterpolationType.Fixed; }
		}

		public override Interface.PropertyBase Interpolation(Utils.KeyFrame[] keyFrame, double time)
		{
			// Takes the last keyframe at or before time; when time is before all of them, the
			// first keyframe is used. At least one keyframe must exist.
			Utils.KeyFrame find = Array.FindLast(keyFrame, delegate(Utils.KeyFrame x) { return x.Time <= time; });
			if (find != null) return find.Property.Copy();
			else return keyFrame[0].Property.Copy();
		}
		public override Interface.PropertyBase Copy() { return new LayerSelectableProperty(this.PropertyName, this.code); }
		public override Interface.PropertyBase PasteProperty(Interface.PropertyBase property)
		{
			// Returns null for a source of another property type.
			LayerSelectableProperty i = property as LayerSelectableProperty;
			if (i != null)
				return new LayerSelectableProperty(this.PropertyName, i.ItemCode);
			else
				return null;
		}
		/// <summary>
		/// Entries of other types are dropped, so the output can be shorter than the input.
		/// </summary>
		public override Interface.PropertyBase[] PasteProperty(Interface.PropertyBase[] property)
		{
			List<Interface.PropertyBase> list = new List<Interface.PropertyBase>();
			for(int i = 0; i < property.Length; i++)
			{
				LayerSelectableProperty src = property[i] as LayerSelectableProperty;
				if (src != null)
					list.Add(new LayerSelectableProperty(this.PropertyName, src.ItemCode));
			}

			return list.ToArray();
		}

		public override Interface.PropertyBase ValidateLoadProperty(Interface.PropertyBase property)
		{
			return property;
		}
		
		public override bool Equals(Interface.PropertyBase obj)
		{
			// Only the code decides equality, which matches GetHashCode below.
			return (obj is LayerSelectableProperty) && (this.code == ((LayerSelectableProperty)obj).ItemCode);
		}
		public override bool Equals(object obj)
		{
			// Any PropertyBase is passed to the typed overload, which returns false for other
			// property types.
			if (obj is Interface.PropertyBase)
				return this.Equals((Interface.PropertyBase)obj);
			else
				return false;
		}
		public override int GetHashCode()
		{
			return this.code.GetHashCode();
		}

		public override string ToString()
		{
			return this.code.ToString();
		}
	}
}
