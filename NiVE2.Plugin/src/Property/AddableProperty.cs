using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Property
{
    /// <summary>
    /// A list of property sets that can be added to. The kinds it offers, and the name a new set
    /// of each kind gets, are taken from the sets it starts with; a new set is built through the
    /// kind's (string name) constructor. Subclasses name their kinds themselves.
    /// </summary>
    [Serializable]
    public class AddableProperty : AddablePropertyBase
    {
        private Type[] types;
        private string[] names;
        private PropertySetBase[] properties;

        /// <summary>
        /// Starts with the given sets; each distinct set type becomes a kind, named after the first
        /// set of that type.
        /// </summary>
        public AddableProperty(string name, PropertySetBase[] properties)
            : base(name)
        {
            List<Type> t = new List<Type>();
            List<string> n = new List<string>();
            foreach (PropertySetBase p in properties)
            {
                if (!t.Contains(p.GetType()))
                {
                    t.Add(p.GetType());
                    n.Add(p.PropertyName);
                }
            }
            this.types = t.ToArray();
            this.names = n.ToArray();
            this.properties = properties;
        }

        /// <summary>
        /// Offers the given kinds, a new set of types[i] being named names[i], and starts empty.
        /// </summary>
        protected AddableProperty(string name, Type[] types, string[] names)
            : base(name)
        {
            this.types = types;
            this.names = names;
            this.properties = new PropertySetBase[0];
        }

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
            get { return types; }
        }

        public override PropertySetBase[] Properties
        {
            get { return properties; }
            set { properties = value; }
        }

        /// <summary>
        /// A new, not yet initialised set of the given kind; the caller fills in its defaults.
        /// </summary>
        public override PropertySetBase CreateProperty(Type propertyType)
        {
            return (PropertySetBase)Activator.CreateInstance(propertyType, names[Array.IndexOf(types, propertyType)]);
        }

        /// <summary>
        /// Holds the last keyframe at or before time, or the first one before it.
        /// </summary>
        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            KeyFrame find = Array.FindLast(keyFrame, x => x.Time <= time);
            return (find ?? keyFrame[0]).Property.Copy();
        }

        /// <summary>
        /// A copy of the same runtime type with every set copied; a null list stays null.
        /// </summary>
        public override PropertyBase Copy()
        {
            AddableProperty copy = (AddableProperty)MemberwiseClone();
            if (properties != null)
                copy.properties = Array.ConvertAll(properties, x => (PropertySetBase)x.Copy());
            return copy;
        }

        /// <summary>
        /// Only a list of exactly this type is accepted; anything else yields null.
        /// </summary>
        public override PropertyBase PasteProperty(PropertyBase property)
        {
            return property.GetType() == GetType() ? property.Copy() : null;
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            List<PropertyBase> list = new List<PropertyBase>();
            for (int i = 0; i < property.Length; i++)
                if (property[i].GetType() == GetType())
                    list.Add(property[i].Copy());
            return list.ToArray();
        }

        /// <summary>
        /// Equal when the other is of the same type and name and holds equal sets in the same
        /// order; two null lists are equal.
        /// </summary>
        public override bool Equals(PropertyBase obj)
        {
            AddableProperty ap = obj as AddableProperty;
            if (ap == null || ap.GetType() != GetType() || !PropertyName.Equals(ap.PropertyName))
                return false;
            if (properties == null || ap.properties == null)
                return properties == ap.properties;
            if (properties.Length != ap.properties.Length)
                return false;
            for (int i = 0; i < properties.Length; i++)
                if (!properties[i].Equals(ap.properties[i]))
                    return false;
            return true;
        }
    }
}
