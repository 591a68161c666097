using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Core.Text
{
    /// <summary>
    /// テキストのセレクタとアニメータの一覧に共通する部分
    /// The list steps between keyframes; a null list stays null.
    /// </summary>
    [Serializable]
    public abstract class TextListPropertyBase : AddablePropertyBase
    {
        private PropertySetBase[] properties;

        protected TextListPropertyBase(string name)
            : base(name)
        {
        }

        /// <summary>
        /// An empty list of the same type and name; Copy fills in the sets.
        /// </summary>
        protected abstract TextListPropertyBase CreateCopyProperty();

        /// <summary>
        /// Value and Properties share one array, which is null until a set is added.
        /// </summary>
        public override object Value
        {
            get { return properties; }
            set { properties = (PropertySetBase[])value; }
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get { return PropertyInterpolationType.None; }
        }

        public override PropertySetBase[] Properties
        {
            get { return properties; }
            set { properties = value; }
        }

        /// <summary>
        /// The last keyframe at or before the time, otherwise the first one.
        /// </summary>
        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            KeyFrame buf = Array.FindLast(keyFrame, x => x.Time <= time);
            if (buf != null) return buf.Property.Copy();
            else return keyFrame[0].Property.Copy();
        }

        /// <summary>
        /// Each set is copied.
        /// </summary>
        public override PropertyBase Copy()
        {
            TextListPropertyBase output = CreateCopyProperty();

            if (properties != null)
            {
                output.Properties = Array.ConvertAll(properties, x => (PropertySetBase)x.Copy());
            }

            return output;
        }

        /// <summary>
        /// Only a list of the same type is taken, as it is.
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
        /// Equal when the types and names match and both lists are null, or have the same length
        /// and equal sets in the same order.
        /// </summary>
        public override bool Equals(PropertyBase obj)
        {
            TextListPropertyBase to = obj as TextListPropertyBase;

            if (to == null || to.GetType() != GetType() || !PropertyName.Equals(to.PropertyName)) return false;
            if (properties == null || to.Properties == null) return properties == null && to.Properties == null;
            if (properties.Length != to.Properties.Length) return false;

            for (int i = 0; i < properties.Length; i++)
            {
                if (!properties[i].Equals(to.Properties[i])) return false;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            return obj is PropertyBase && Equals((PropertyBase)obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
