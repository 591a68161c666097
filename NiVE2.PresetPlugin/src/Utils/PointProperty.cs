using System;
using System.Collections.Generic;
using System.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// A colour stop: a colour placed at a position between Min and Max. Value is the position;
    /// keyframes blend both the colour and the position.
    /// </summary>
    [Serializable]
    public class PointProperty : PropertyBase
    {
        private Color color;
        private double position;
        private double max;
        private double min;

        /// <summary>
        /// The position is stored as given and not clamped here.
        /// </summary>
        public PointProperty(string name, Color color, double position, double max, double min)
            : base(name)
        {
            this.color = color;
            this.position = position;
            this.max = max;
            this.min = min;
        }

        public Color Color
        {
            get { return color; }
            set { color = value; }
        }

        /// <summary>
        /// Clamped to Min and Max when set.
        /// </summary>
        public double Position
        {
            get { return position; }
            set { position = Math.Max(Math.Min(value, max), min); }
        }

        public double Max
        {
            get { return max; }
        }

        public double Min
        {
            get { return min; }
        }

        public override object Value
        {
            get { return position; }
            set { Position = (double)value; }
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get { return PropertyInterpolationType.Fixed | PropertyInterpolationType.Liner; }
        }

        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            int index = Array.FindLastIndex(keyFrame, x => x.Time <= time);
            if (index < 0)
                return keyFrame[0].Property.Copy();

            KeyFrame start = keyFrame[index];
            if (index < keyFrame.Length - 1 && start.Type == PropertyInterpolationType.Liner)
            {
                KeyFrame end = keyFrame[index + 1];
                PointProperty s = (PointProperty)start.Property;
                PointProperty e = (PointProperty)end.Property;
                return new PointProperty(PropertyName,
                    ValueInterpolationMethod.Linear(start.Time, s.color, end.Time, e.color, time),
                    ValueInterpolationMethod.Linear(start.Time, s.position, end.Time, e.position, time),
                    max, min);
            }

            return start.Property.Copy();
        }

        public override PropertyBase Copy()
        {
            return new PointProperty(PropertyName, color, position, max, min);
        }

        /// <summary>
        /// Takes the other stop's colour and position, the position clamped to this property's
        /// range; other types give null.
        /// </summary>
        public override PropertyBase PasteProperty(PropertyBase property)
        {
            PointProperty pp = property as PointProperty;
            if (pp != null)
                return new PointProperty(PropertyName, pp.color, Math.Max(Math.Min(pp.position, max), min), max, min);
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
        /// Compares the ARGB value of the colour and the position; the name and range are ignored.
        /// </summary>
        public override bool Equals(PropertyBase obj)
        {
            PointProperty pp = obj as PointProperty;
            return pp != null && pp.color.ToArgb() == color.ToArgb() && pp.position == position;
        }
    }
}
