using System;
using System.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Property;

namespace NiVE2.Core.Text
{
    /// <summary>
    /// 選ばれた文字を移動するアニメータ
    /// </summary>
    [Serializable]
    public class PositionAnimatorPropertySet : PropertySetBase
    {
        private VertexProperty p;

        public PositionAnimatorPropertySet(string name)
            : base(name)
        {
        }

        public override object Value
        {
            get { return new PropertyBase[] { p }; }
            set { p = (VertexProperty)((PropertyBase[])value)[0]; }
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get { return PropertyInterpolationType.None; }
        }

        public override PropertyBase[] Properties
        {
            get { return new PropertyBase[] { p }; }
            set { p = (VertexProperty)value[0]; }
        }

        public VertexProperty Position
        {
            get { return p; }
            set { p = value; }
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] {
                new VertexPropertyEditControl("位置", 1, VertexPropertyEditControlType.PointFOrSizeF)
            };
        }

        public override void InitializeDefaultProperty()
        {
            p = new VertexProperty("位置", new PointF(0f, 0f), float.MaxValue, float.MinValue);
        }

        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            KeyFrame buf = Array.FindLast(keyFrame, x => x.Time <= time);
            if (buf != null) return buf.Property.Copy();
            else return keyFrame[0].Property.Copy();
        }

        public override PropertyBase Copy()
        {
            return new PositionAnimatorPropertySet(PropertyName)
            {
                Position = (VertexProperty)p.Copy()
            };
        }

        public override PropertyBase PasteProperty(PropertyBase property)
        {
            if (property is PositionAnimatorPropertySet) return property;
            else return null;
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            return Array.FindAll(property, x => x is PositionAnimatorPropertySet);
        }

        public override bool Equals(PropertyBase obj)
        {
            return obj is PositionAnimatorPropertySet && p.Equals(((PositionAnimatorPropertySet)obj).Position);
        }

        public override bool Equals(object obj)
        {
            return obj is PositionAnimatorPropertySet && Equals((PropertyBase)obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return p.ToString();
        }
    }

    /// <summary>
    /// 選ばれた文字の色を変えるアニメータ
    /// </summary>
    [Serializable]
    public class TextColorAnimatorPropertySet : PropertySetBase
    {
        private ColorProperty p;

        public TextColorAnimatorPropertySet(string name)
            : base(name)
        {
        }

        public override object Value
        {
            get { return new PropertyBase[] { p }; }
            set { p = (ColorProperty)((PropertyBase[])value)[0]; }
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get { return PropertyInterpolationType.None; }
        }

        public override PropertyBase[] Properties
        {
            get { return new PropertyBase[] { p }; }
            set { p = (ColorProperty)value[0]; }
        }

        public ColorProperty TextColor
        {
            get { return p; }
            set { p = value; }
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] { new ColorPropertyEditControl("文字色") };
        }

        public override void InitializeDefaultProperty()
        {
            p = new ColorProperty("文字色", Color.Black);
        }

        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            KeyFrame buf = Array.FindLast(keyFrame, x => x.Time <= time);
            if (buf != null) return buf.Property.Copy();
            else return keyFrame[0].Property.Copy();
        }

        public override PropertyBase Copy()
        {
            return new TextColorAnimatorPropertySet(PropertyName)
            {
                TextColor = (ColorProperty)p.Copy()
            };
        }

        public override PropertyBase PasteProperty(PropertyBase property)
        {
            if (property is TextColorAnimatorPropertySet) return property;
            else return null;
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            return Array.FindAll(property, x => x is TextColorAnimatorPropertySet);
        }

        public override bool Equals(PropertyBase obj)
        {
            return obj is TextColorAnimatorPropertySet && p.Equals(((TextColorAnimatorPropertySet)obj).TextColor);
        }

        public override bool Equals(object obj)
        {
            return obj is TextColorAnimatorPropertySet && Equals((PropertyBase)obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return p.ToString();
        }
    }
}
