/*
 * Groups an effect's properties into a read-only dictionary keyed by property name. Equality means
 * both containers have the same key set and each property matches by its own Equals.
 */
using System;
using System.Collections.Generic;

namespace NiVE2.Plugin.Utils
{
    public class EffectPropertyContainer
    {
        NiVE2.Utils.ReadOnlyDictionary<string, Interface.PropertyBase> eProperty;

        public EffectPropertyContainer(NiVE2.Utils.ReadOnlyDictionary<string, Interface.PropertyBase> property)
        {
            this.eProperty = property;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if two properties share a PropertyName.
        /// </summary>
        public EffectPropertyContainer(Interface.PropertyBase[] property)
        {
            Dictionary<string, Interface.PropertyBase> d = new Dictionary<string, Interface.PropertyBase>();
            for (int i = 0; i < property.Length; i++)
            {
                d.Add(property[i].PropertyName, property[i]);
            }

            eProperty = new NiVE2.Utils.ReadOnlyDictionary<string, Interface.PropertyBase>(d);
        }

        public NiVE2.Utils.ReadOnlyDictionary<string, Interface.PropertyBase> Property
        {
            get { return eProperty; }
        }

        public bool Contains(string propertyName)
        {
            return eProperty.ContainsKey(propertyName);
        }

        /// <summary>
        /// Matching counts plus every key of this container being present in the other means both
        /// have the same key set; each pair is then compared with the property's Equals.
        /// </summary>
        public bool Equals(EffectPropertyContainer obj)
        {
            if (this.eProperty.Count == obj.Property.Count)
            {
                string[] ke = new string[eProperty.Count];
                this.eProperty.Keys.CopyTo(ke, 0);
                for(int i = 0; i < ke.Length; i++)
                {
                    if (obj.Contains(ke[i]) == false)
                        return false;

                    if (obj.Property[ke[i]].Equals(this.eProperty[ke[i]]) == false)
                        return false;
                }

                return true;
            }
            else
                return false;
        }
        public override bool Equals(object obj)
        {
            if (obj is EffectPropertyContainer)
                return this.Equals((EffectPropertyContainer)obj);
            else
                return false;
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
