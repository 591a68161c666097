using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Core.Text
{
    /// <summary>
    /// テキストのセレクタを保持するプロパティ
    /// NiVE2.Core.TextAddableProperty.ConvertProperty()の変換先です。
    /// </summary>
    [Serializable]
    public class TextAddableProperty : AddablePropertyBase
    {
        private static readonly Type[] propertyTypes;

        private PropertySetBase[] properties;

        static TextAddableProperty()
        {
            // Only one addable type, the text selector.
            propertyTypes = new Type[] { typeof(TextSelectorProperty) };
        }

        public TextAddableProperty(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Value and Properties share one array, which is null until a selector is set.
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

        public override Type[] PropertyTypes
        {
            get { return propertyTypes; }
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
        /// Each selector is copied; a null list stays null.
        /// </summary>
        public override PropertyBase Copy()
        {
            TextAddableProperty output = new TextAddableProperty(PropertyName);

            if (properties != null)
            {
                PropertySetBase[] buf = new PropertySetBase[properties.Length];

                for (int i = 0; i < buf.Length; i++)
                {
                    buf[i] = (PropertySetBase)properties[i].Copy();
                }

                output.Properties = buf;
            }

            return output;
        }

        public override PropertyBase PasteProperty(PropertyBase property)
        {
            if (property is TextAddableProperty) return property;
            else return null;
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            List<PropertyBase> output = new List<PropertyBase>();

            for (int i = 0; i < property.Length; i++)
            {
                if (property[i] is TextAddableProperty) output.Add(property[i]);
            }

            return output.ToArray();
        }

        public override PropertySetBase CreateProperty(Type propertyType)
        {
            return new TextSelectorProperty("セレクタ");
        }

        /// <summary>
        /// Equal when the names match and both lists are null, or have the same length and equal
        /// selectors in the same order.
        /// </summary>
        public override bool Equals(PropertyBase obj)
        {
            TextAddableProperty to = obj as TextAddableProperty;

            if (to == null || !PropertyName.Equals(to.PropertyName)) return false;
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
            return obj is TextAddableProperty && Equals((PropertyBase)obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
