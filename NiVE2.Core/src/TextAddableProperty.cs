/*
 * Defines the addable text property, whose value is an array of selector property sets, plus a
 * fixed ranking of five text animator set types. Only TextSelectorProperty can be added, and
 * CreateProperty builds a new one whatever type it is asked for. Interpolation steps from keyframe
 * to keyframe instead of blending. ConvertProperty rebuilds the value as the TextAddableProperty
 * of the NiVE2.Core.Text namespace.
 */
using System;
using System.Collections.Generic;

using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Core.Text;

namespace NiVE2.Core {
    static class TextPropertyPriority {

        /// <summary>
        /// Maps each animator set type to its rank, from anchor point at 0 up to text color at 4.
        /// It is filled once by the static constructor and not written afterwards.
        /// </summary>
        private static Dictionary<Type, int> priority;

        static TextPropertyPriority() {
            priority = new Dictionary<Type, int>();
            priority.Add(typeof(AnchorPointAnimatorPropertySet), 0);
            priority.Add(typeof(ScaleAnimatorPropertySet), 1);
            priority.Add(typeof(RadianAnimatorPropertySet), 2);
            priority.Add(typeof(PositionAnimatorPropertySet), 3);
            priority.Add(typeof(TextColorAnimatorPropertySet), 4);
        }

        /// <summary>
        /// Any type outside the five ranked ones makes the indexer throw KeyNotFoundException.
        /// </summary>
        public static int GetPriority(Type property) {
            return priority[property];
        }

        /// <summary>
        /// Looks up the runtime type, so a subclass of a ranked type is not ranked and throws.
        /// </summary>
        public static int GetPriority(PropertySetBase property) {
            return priority[property.GetType()];
        }

    }

    [Serializable]
    public class TextAddableProperty : AddablePropertyBase {

        private static Type[] propertyTypes;

        private PropertySetBase[] properties;

        static TextAddableProperty() {
            propertyTypes = new Type[] { typeof(TextSelectorProperty) };
        }

        public TextAddableProperty(string name)
            : base(name) {
        }

        public override object Value {
            get {
                return this.properties;
            }
            set {
                // The cast throws InvalidCastException when the value is not a PropertySetBase
                // array; null is accepted.
                this.properties = (PropertySetBase[])value;
            }
        }

        public override PropertyInterpolationType SupportInterpolationType {
            get {
                return PropertyInterpolationType.None;
            }
        }

        public override Type[] PropertyTypes {
            get {
                return propertyTypes;
            }
        }

        public override PropertySetBase[] Properties {
            get {
                return this.properties;
            }
            set {
                this.properties = value;
            }
        }

        public override PropertyBase Interpolation( KeyFrame[] keyFrame, double time )
        {
            // Picks the last keyframe in array order whose time is at or before the requested
            // time, and falls back to the first when none is; the result is always a copy.
            // Example: with keyframes at 0, 2 and 5, time 3 gives the one at 2 and time -1 gives
            // the one at 0. An empty array makes the fallback throw IndexOutOfRangeException.
            KeyFrame knot = Array.FindLast(keyFrame, delegate(KeyFrame x) { return x.Time <= time; });
            if (knot != null)
            {
                return knot.Property.Copy();
            }
            return keyFrame[0].Property.Copy();
        }

        public override PropertyBase Copy()
        {
            TextAddableProperty p = new TextAddableProperty(base.PropertyName);
            // A null selector array stays null in the copy; otherwise each set is replaced by the
            // result of its own Copy in a new array.
            if (this.properties != null)
            {
                PropertySetBase[] selector = new PropertySetBase[this.properties.Length];
                for (int i = 0; i < selector.Length; i++)
                {
                    selector[i]
                        = (PropertySetBase)((PropertyBase)this.properties[i]).Copy();
                }
                p.Properties = selector;
            }
            return p;
        }

        public override PropertyBase PasteProperty(PropertyBase property)
        {
            // Returns the given instance itself, not a copy, when it is a TextAddableProperty, and
            // null for any other property.
            return property is TextAddableProperty ? (TextAddableProperty)property : null;
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            // Keeps only the TextAddableProperty entries, in their original order; the result may
            // be empty.
            List<PropertyBase> pl = new List<PropertyBase>();
            for (int i = 0; i < property.Length; i++)
            {
                if (property[i] is TextAddableProperty)
                {
                    pl.Add(property[i]);
                }
            }
            return pl.ToArray();
        }

        public override PropertySetBase CreateProperty(Type propertyType)
        {
            // The requested type is ignored, since TextSelectorProperty is the only type
            // PropertyTypes lists.
            return new TextSelectorProperty("セレクタ");
        }

        public override bool Equals(PropertyBase obj)
        {
            // Equality needs a TextAddableProperty with the same PropertyName. Two null selector
            // arrays count as equal, while one null array or differing lengths count as unequal.
            if (obj is TextAddableProperty)
            {
                if (PropertyName.Equals(obj.PropertyName))
                {
                    TextAddableProperty to = (TextAddableProperty)obj;
                    if (this.properties == null && to.Properties == null)
                    {
                        return true;
                    }
                    if (this.properties != null && to.Properties != null
                        && this.properties.Length == to.Properties.Length)
                    {
                        PropertySetBase[] fromBuffer = new PropertySetBase[this.properties.Length];
                        PropertySetBase[] toBuffer = to.Properties;
                        properties.CopyTo(fromBuffer, 0);
                        bool isOK = true;
                        for (int i = 0; i < toBuffer.Length; i++)
                        {
                            PropertySetBase toP = toBuffer[i];
                            for (int j = 0; j < fromBuffer.Length; j++)
                            {
                                if (fromBuffer[i] != null)
                                {
                                    if (toP.Equals(fromBuffer[i]))
                                    {
                                        fromBuffer[i] = null;
                                        break;
                                    }
                                    {
                                        isOK = false;
                                        break;
                                    }
                                }
                            }
                            if (!isOK)
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                    {
                        return false;
                    }
                }
                return false;
            }
            return false;
        }

        public override bool Equals(Object obj)
        {
            return obj is TextAddableProperty && this.Equals((PropertyBase)obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return base.ToString();
        }

        public NiVE2.Core.Text.TextAddableProperty ConvertProperty() {
            // The fully qualified name is needed because inside NiVE2.Core the plain name
            // TextAddableProperty resolves to this class, not to the one imported from
            // NiVE2.Core.Text. Each selector is converted through
            // TextSelectorProperty.ConvertProperty, so an element of another type makes the cast
            // throw.
            NiVE2.Core.Text.TextAddableProperty nProperty = new NiVE2.Core.Text.TextAddableProperty( base.PropertyName );
            if( this.properties != null ) {
                nProperty.Properties = Array.ConvertAll(this.properties, delegate(PropertySetBase x) {
                    return ((TextSelectorProperty)x).ConvertProperty();
                });
            }
            return nProperty;
        }
    }
}
