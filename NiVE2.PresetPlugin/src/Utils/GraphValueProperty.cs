using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// A curve stored as evenly spaced samples, 1.0 meaning full strength. The samples are read
    /// back resampled to any length; keyframes blend the curves sample by sample.
    /// </summary>
    [Serializable]
    public class GraphValueProperty : PropertyBase
    {
        /// <summary>
        /// Sample count of a new curve: ten samples for each of the 40 preview columns of
        /// GraphValuePropertyEditControl.
        /// </summary>
        private const int DefaultLength = 400;

        private float[] values;

        /// <summary>
        /// A flat curve at 1.0, so a new map leaves the value it multiplies unchanged.
        /// </summary>
        public GraphValueProperty(string name)
            : base(name)
        {
            values = new float[DefaultLength];
            for (int i = 0; i < values.Length; i++)
                values[i] = 1f;
        }

        /// <summary>
        /// Takes the array as it is, without copying it.
        /// </summary>
        public GraphValueProperty(string name, float[] values)
            : base(name)
        {
            this.values = values;
        }

        /// <summary>
        /// The samples themselves, not a copy, so an editor working on a Copy() can change them in
        /// place.
        /// </summary>
        public float[] ValueArray
        {
            get { return values; }
        }

        public override object Value
        {
            get { return values; }
            set { values = (float[])value; }
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get { return PropertyInterpolationType.Fixed | PropertyInterpolationType.Liner; }
        }

        /// <summary>
        /// Resamples the curve to length points, each taken at the centre of its share of the
        /// curve and linearly interpolated between the two nearest samples, then multiplied by
        /// scale. For example a 400-sample curve rising from 0 to 1, read at length 2, gives about
        /// 0.25 and 0.75; a length of 1 gives the value in the middle of the curve.
        /// </summary>
        public float[] GetInterpolatedValue(int length, float scale)
        {
            float[] result = new float[length];
            int last = values.Length - 1;
            double step = (double)values.Length / length;
            for (int i = 0; i < length; i++)
            {
                double pos = Math.Max(Math.Min((i + 0.5) * step - 0.5, last), 0.0);
                int index = (int)pos;
                double rate = pos - index;
                double v = values[index];
                if (index < last)
                    v += (values[index + 1] - v) * rate;
                result[i] = (float)(v * scale);
            }
            return result;
        }

        /// <summary>
        /// Holds the last keyframe at or before time; on a linear keyframe the curve is blended
        /// sample by sample towards the next one, which is resampled first when its length
        /// differs.
        /// </summary>
        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            int index = Array.FindLastIndex(keyFrame, x => x.Time <= time);
            if (index < 0)
                return keyFrame[0].Property.Copy();

            KeyFrame start = keyFrame[index];
            if (index < keyFrame.Length - 1 && start.Type == PropertyInterpolationType.Liner)
            {
                KeyFrame end = keyFrame[index + 1];
                float[] from = ((GraphValueProperty)start.Property).values;
                float[] to = ((GraphValueProperty)end.Property).GetInterpolatedValue(from.Length, 1f);
                float rate = (float)((time - start.Time) / (end.Time - start.Time));
                float[] result = new float[from.Length];
                for (int i = 0; i < result.Length; i++)
                    result[i] = from[i] + (to[i] - from[i]) * rate;
                return new GraphValueProperty(PropertyName, result);
            }

            return start.Property.Copy();
        }

        public override PropertyBase Copy()
        {
            return new GraphValueProperty(PropertyName, (float[])values.Clone());
        }

        /// <summary>
        /// Takes the other curve's samples under this property's name; other types give null.
        /// </summary>
        public override PropertyBase PasteProperty(PropertyBase property)
        {
            GraphValueProperty gp = property as GraphValueProperty;
            if (gp != null)
                return new GraphValueProperty(PropertyName, (float[])gp.values.Clone());
            return null;
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            List<PropertyBase> list = new List<PropertyBase>();
            for (int i = 0; i < property.Length; i++)
            {
                PropertyBase p = PasteProperty(property[i]);
                if (p != null)
                    list.Add(p);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Equal when both curves have the same samples; the name is not compared.
        /// </summary>
        public override bool Equals(PropertyBase obj)
        {
            GraphValueProperty gp = obj as GraphValueProperty;
            if (gp == null || gp.values.Length != values.Length)
                return false;
            for (int i = 0; i < values.Length; i++)
                if (values[i] != gp.values[i])
                    return false;
            return true;
        }
    }
}
