/*
 * Holds an ordered list of lens-flare element property sets as a single property. The element
 * types are listed in a static table, and CreateProperty builds a named default instance for a
 * given type. Value and Properties expose the same array. Keyframes are not blended: Interpolation
 * steps to the key in force at the time. Copy gives every element its own copy, and Equals treats
 * two lists as equal when they hold matching elements in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.PresetPlugin.Utils
{
    [Serializable]
    public class LensFlareAddableProperty : AddablePropertyBase
    {
        /// <summary>
        /// Filled once by the static constructor and returned as is by PropertyTypes, so every
        /// instance shares this one array.
        /// </summary>
        private static readonly Type[] types;
        /// <summary>
        /// Null until set through Value or Properties; Copy and Equals both handle the null case.
        /// </summary>
        private PropertySetBase[] properties;

        static LensFlareAddableProperty()
        {
            types = new Type[] { typeof(GlowPropertySet), typeof(DiscPropertySet), typeof(SpikePropertySet), typeof(StarPropertySet), typeof(StripePropertySet), typeof(RingPropertySet), typeof(SingleSpreadPropertySet), typeof(RandomSpreadPropertySet) };
        }

        public LensFlareAddableProperty(string name)
            : base(name)
        {
            
        }

        public override object Value
        {
            get
            {
                return this.properties;
            }
            set
            {
                properties = (PropertySetBase[])value;
            }
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get 
            {
                return PropertyInterpolationType.None;
            }
        }

        public override Type[] PropertyTypes
        {
            get 
            {
                return types;
            }
        }
        
        public override PropertySetBase[] Properties
        {
            get
            {
                return this.properties;
            }
            set
            {
                this.properties = value;
            }
        }

        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            // Takes the last key in array order whose time is at or before the requested time.
            // Before that, it falls back to the first key, so the key array must not be empty. A
            // copy is returned so the caller cannot change the stored key.
            KeyFrame f = Array.FindLast(keyFrame, x => x.Time <= time);
            return f != null ? f.Property.Copy() : keyFrame[0].Property.Copy();
        }

        public override PropertyBase Copy()
        {
            LensFlareAddableProperty temp = new LensFlareAddableProperty(PropertyName);
            if (properties != null)
            {
                PropertySetBase[] value = new PropertySetBase[properties.Length];
                // Each element is replaced by its own Copy() result, so the new list does not
                // share element objects with this one.
                for (int i = 0; i < value.Length; i++) value[i] = (PropertySetBase)properties[i].Copy();
                temp.Properties = value;
            } 
            return temp;
        }

        public override PropertyBase PasteProperty(PropertyBase property)
        {
            // Only another lens-flare list is accepted, as a copy; anything else yields null.
            return property is LensFlareAddableProperty ? property.Copy() : null;
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            List<PropertyBase> list = new List<PropertyBase>();
            // Keeps copies of the lens-flare lists only and drops every other property kind.
            for (int i = 0; i < property.Length; i++) if (property[i] is LensFlareAddableProperty) list.Add(property[i].Copy());
            return list.ToArray();
        }
        
        /// <summary>
        /// Types not listed here, DiscPropertySet among them, fall through to a disc set.
        /// </summary>
        public override PropertySetBase CreateProperty(Type propertyType)
        {
            if (propertyType.Equals(typeof(GlowPropertySet))) return new GlowPropertySet("グロー");
            else if (propertyType.Equals(typeof(SpikePropertySet))) return new SpikePropertySet("スパイク");
            else if (propertyType.Equals(typeof(StarPropertySet))) return new StarPropertySet("スター");
            else if (propertyType.Equals(typeof(StripePropertySet))) return new StripePropertySet("ストライプ");
            else if (propertyType.Equals(typeof(RingPropertySet))) return new RingPropertySet("リング");
            else if (propertyType.Equals(typeof(SingleSpreadPropertySet))) return new SingleSpreadPropertySet("スプレッド");
            else if (propertyType.Equals(typeof(RandomSpreadPropertySet))) return new RandomSpreadPropertySet("ランダムスプレッド");
            return new DiscPropertySet("ディスク");
        }

        public override bool Equals(PropertyBase obj)
        {
            if (obj is LensFlareAddableProperty)
            {
                if (PropertyName.Equals(obj.PropertyName))
                {
                    LensFlareAddableProperty flare = (LensFlareAddableProperty)obj;
                    PropertySetBase[] temp;
                    // Two null lists are equal. A null list against a non-null one, or lists of
                    // different lengths, are not.
                    if (properties == null && flare.Properties == null) return true;
                    else if (properties != null && flare.Properties != null && properties.Length == flare.Properties.Length)
                    {
                        temp = new PropertySetBase[properties.Length];
                        PropertySetBase[] value = flare.Properties;
                        properties.CopyTo(temp, 0);

                        // Order does not matter: each element of the other list must equal a
                        // not-yet-used element of this list, which is then cleared in the scratch
                        // copy so it cannot match twice. Example: [A, B] against [B, A] matches,
                        // while [A, A] against [A, B] fails because B finds no partner.
                        for (int i = 0; i < value.Length; i++)
                        {
                            PropertySetBase set = value[i];
                            bool flag = false;
                            for (int k = 0; k < temp.Length; k++)
                            {
                                if (temp[k] != null && set.Equals(temp[k]))
                                {
                                    temp[k] = null;
                                    flag = true;
                                    break;
                                }
                            }
                            if (!flag) return false;
                        }
                        return true;
                    }
                    else return false;
                }
                else return false;
            }
            else return false;
        }

        /// <summary>
        /// Any PropertyBase goes to the typed overload; any other object is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is PropertyBase && Equals((PropertyBase)obj);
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
