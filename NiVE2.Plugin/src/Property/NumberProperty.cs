/*
 * Holds a double inside a settable maximum and minimum and serves as the numeric property for
 * keyframed animation. Every value setter clamps into the range, but the constructors and later
 * changes to Max or Min do not; paste and load clamp explicitly. Interpolation finds the keyframe
 * at or before the time and blends toward the next one, linearly or with Catmull-Rom. Each
 * interpolated result takes its name and range from the instance doing the interpolation. Equality
 * and hashing use only the value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Drawing;
using NiVE2.Utils;

namespace NiVE2.Plugin.Property
{
    [Serializable]
    public class NumberProperty : PropertyBase
    {
        private Double v;
        private Double max;
        private Double min;

        /// <summary>
        /// Takes the name and range from setting; the value is stored as given, without clamping.
        /// </summary>
        public NumberProperty(Double value, NumberProperty setting)
            : base(setting.PropertyName)
        {
            this.v = value;
            this.max = setting.Max;
            this.min = setting.Min;
        }

        public NumberProperty(String name, Double value, Double maxValue, Double minValue)
            : base(name)
        {
            this.v = value;
            this.max = maxValue;
            this.min = minValue;
        }


        public override Boolean CanUseScript
        {
            get { return true; }
        }

        public override Object Value
        {
            get { return v; }
            // The setter unboxes, so the object must be a boxed Double, and a boxed Int32 throws
            // InvalidCastException; the value is then clamped through DoubleValue.
            set { DoubleValue = (Double)value; }
        }

        public override Object ScriptValue
        {
            get { return v; }
            set { DoubleValue = (Double)value; }
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get
            {
                return
                    PropertyInterpolationType.Fixed |
                    PropertyInterpolationType.Liner |
                    PropertyInterpolationType.CatmullRom;
            }
        }

        #region 値

        public Double DoubleValue
        {
            get { return v; }

            set
            {
                // The minimum is applied last: with a range of 0 to 100, 150 becomes 100 and -5
                // becomes 0. If min exceeds max, the result is always min.
                this.v = Math.Max(Math.Min(value, max), min);
            }
        }

        public Single SingleValue
        {
            get { return (Single)v; }

            set
            {
                this.v = Math.Max(Math.Min(value, max), min);
            }
        }

        public Int32 Int32Value
        {
            // The cast truncates toward zero, so 2.9 reads as 2 and -2.9 as -2.
            get { return (Int32)v; }

            set
            {
                v = Math.Max(Math.Min((Double)value, max), min);
            }
        }

        public Double Max
        {
            get { return max; }
            // Changing the range does not re-clamp the stored value.
            set { max = value; }
        }

        public Double Min
        {
            get { return min; }
            set { min = value; }
        }

        #endregion



        public override PropertyBase Interpolation(KeyFrame[] keyFrame, Double time)
        {
            // The keyframes must be non-empty and ordered by time. baseKey is the last keyframe at
            // or before time: with keys at 0, 1 and 2 and a time of 1.5 it is 1. A time before the
            // first key gives a copy of the first key.
            Int32 baseKey = Array.FindLastIndex<KeyFrame>(
                keyFrame,
                x => x.Time <= time
                );
            if (baseKey < 0)
                return keyFrame[0].Property.Copy();

            KeyFrame knf = keyFrame[baseKey];
            // The last keyframe, or an interpolation type with no case below, such as Fixed, falls
            // through to a copy of the base keyframe.
            if (baseKey < keyFrame.Length - 1)
            {
                switch (knf.Type)
                {
                    case PropertyInterpolationType.Liner:
                        // Blends linearly between this key and the next; the result is not
                        // clamped, because the constructor does not clamp.
                        KeyFrame rkf = keyFrame[baseKey + 1];
                        return
                            new NumberProperty(
                                ValueInterpolationMethod.Linear(
                                    knf.Time,
                                    ((NumberProperty)knf.Property).DoubleValue,
                                    rkf.Time,
                                    ((NumberProperty)rkf.Property).DoubleValue,
                                    time),
                                this
                                );

                    case PropertyInterpolationType.CatmullRom:
                        // A missing neighbour repeats the nearest end key. With keys 0 to 2 and
                        // baseKey 1, p0 is key 0, p is key 1 and pn is key 2, and pm falls back to
                        // key 2 because there is no key 3.
                        Double t = knf.Time;
                        Double tn = keyFrame[baseKey + 1].Time;
                        NumberProperty p0;
                        NumberProperty p = (NumberProperty)knf.Property;
                        NumberProperty pn = (NumberProperty)keyFrame[baseKey + 1].Property;
                        NumberProperty pm;
                        if (baseKey > 0)
                            p0 = (NumberProperty)keyFrame[baseKey - 1].Property;
                        else
                            p0 = p;
                        if (baseKey < keyFrame.Length - 2)
                            pm = (NumberProperty)keyFrame[baseKey + 2].Property;
                        else
                            pm = pn;
                        return
                            new NumberProperty(
                                ValueInterpolationMethod.CatmullRom(
                                    p0.DoubleValue,
                                    p.DoubleValue,
                                    pn.DoubleValue,
                                    pm.DoubleValue,
                                    t,
                                    tn,
                                    time),
                                this
                                );
                }
            }

            return knf.Property.Copy();
        }

        public override PropertyBase Copy()
        {
            // The copy keeps the value, the name and the range.
            return new NumberProperty(v, this);
        }

        public override PropertyBase PasteProperty(PropertyBase property)
        {
            // Returns a new property with this instance's name and range and the pasted value
            // clamped into it, so 120 pasted into 0 to 100 gives 100. Any other property type
            // gives null.
            NumberProperty p = property as NumberProperty;
            if (p != null)
            {
                Double v = p.DoubleValue;
                if (v > max)
                    v = max;
                else if (v < min)
                    v = min;
                return new NumberProperty(this.PropertyName, v, max, min);
            }
            return null;
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            // Applies the same steps to each element and skips entries of other types, so the
            // result can be shorter than the input.
            List<PropertyBase> bases = new List<PropertyBase>();
            for (Int32 i = 0; i < property.Length; i++)
            {
                NumberProperty p = property[i] as NumberProperty;
                if (p != null)
                {
                    Double v = p.DoubleValue;
                    if (v > max)
                        v = max;
                    else if (v < min)
                        v = min;
                    bases.Add(new NumberProperty(this.PropertyName, v, max, min));
                }
            }
            return bases.ToArray();
        }

        public override PropertyBase ValidateLoadProperty(PropertyBase property)
        {
            // Clamps against this instance's range, then assigns through the loaded object's own
            // clamping setter, so both ranges apply. The same object is returned, keeping its own
            // name and range.
            NumberProperty p = property as NumberProperty;
            Double v = p.DoubleValue;
            if (v > max)
                v = max;
            else if (v < min)
                v = min;
            p.DoubleValue = v;
            return p;
        }

        public override Boolean Equals(PropertyBase obj)
        {
            // Compares only the exact double value, so properties with different names or ranges
            // but equal values are equal.
            return obj is NumberProperty && this.v == ((NumberProperty)obj).DoubleValue;
        }

        public override Boolean Equals(Object obj)
        {
            return obj is PropertyBase && this.Equals((PropertyBase)obj);
        }

        public override Int32 GetHashCode()
        {
            // Matches Equals, since both use only the value.
            return v.GetHashCode();
        }

        public override String ToString()
        {
            // The round-trip format "R" means parsing this text gives back the same double.
            return v.ToString("R");
        }

        public static explicit operator Int32(NumberProperty value)
        {
            // Truncates toward zero like Int32Value.
            return value.Int32Value;
        }

        public static explicit operator Single(NumberProperty value)
        {
            return value.SingleValue;
        }

        public static explicit operator Double(NumberProperty value)
        {
            return value.DoubleValue;
        }
    }
}
