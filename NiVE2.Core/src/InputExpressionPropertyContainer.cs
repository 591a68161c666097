/*
 * Exposes one layer's properties, keyed by name, to expression evaluation. Every lookup first
 * checks that the requested item is the same layer reference the container was built for, and
 * otherwise returns null or does nothing. Readers get copies of the stored properties, and
 * SetProperty is the only way to change what is stored. ToReadOnlyDictionary hands the current set
 * back out.
 */
using System;
using System.Collections.Generic;
using NiVE2.CodeDom.Expression;
using NiVE2.Plugin.Interface;
using NiVE2.Utils;

namespace NiVE2.Core
{
    class InputExpressionPropertyContainer : ExpressionPropertyContainer, IExpressionPropertyContainer
    {
        ILayer l;
        Dictionary<string, PropertyBase> p;

        public InputExpressionPropertyContainer(ILayer layer, IDictionary<string, PropertyBase> property)
        {
            l = layer;
            // Copies the caller's dictionary so that later SetProperty calls replace entries here
            // without touching the caller's collection; the property objects themselves are
            // shared.
            p = new Dictionary<string, PropertyBase>(property);
        }
        /// <summary>
        /// Adopts the given dictionary without copying it; only Copy uses this constructor, after
        /// building a fresh dictionary.
        /// </summary>
        private InputExpressionPropertyContainer(ILayer layer, Dictionary<string, PropertyBase> property)
        {
            l = layer;
            p = property;
        }

        public override string[] GetPropertyNames(IExpressionItem identify)
        {
            // Reference comparison between the two interface values, so a different layer object
            // gets null even if it describes the same layer.
            if (identify == l)
            {
                string[] result = new string[p.Count];
                p.Keys.CopyTo(result, 0);
                return result;
            }
            else
            {
                return null;
            }
        }
        public override PropertyBase[] GetProperties(IExpressionItem identify)
        {
            if (identify == l)
            {
                PropertyBase[] result = new PropertyBase[p.Count];
                int count = 0;
                foreach (PropertyBase pB in p.Values)
                {
                    result[count] = pB.Copy();
                    count++;
                }
                return result;
            }
            else
            {
                return null;
            }
        }
        public override PropertyBase GetProperty(IExpressionItem identify, string propertyName)
        {
            if (identify == l && p.ContainsKey(propertyName))
            {
                return p[propertyName].Copy();
            }
            else
            {
                return null;
            }
        }
        public override void SetProperty(IExpressionItem identify, PropertyBase property)
        {
            // Only replaces an existing entry whose stored value has exactly the same runtime
            // type. An unknown name or a different type, even a subclass, is dropped with no
            // error, so no new names can ever be added.
            if (identify == l && p.ContainsKey(property.PropertyName) && property.GetType().Equals(p[property.PropertyName].GetType()))
            {
                p[property.PropertyName] = property;
            }
        }
        public override ExpressionPropertyContainer Copy()
        {
            // Re-keys each property by its PropertyName; Dictionary.Add throws ArgumentException
            // if two stored properties share a name.
            Dictionary<string, PropertyBase> l = new Dictionary<string, PropertyBase>();
            foreach (PropertyBase pB in p.Values)
            {
                l.Add(pB.PropertyName, pB);
            }
            return new InputExpressionPropertyContainer(this.l, l);
        }

        public ReadOnlyDictionary<string, PropertyBase> ToReadOnlyDictionary()
        {
            return new ReadOnlyDictionary<string, PropertyBase>(p);
        }

        public PropertyBase GetAddableProperty(IExpressionItem identify, AddablePropertyManager manager)
        {
            if (identify == l && p.ContainsKey(manager.PropertyName))
            {
                return manager.StrictCopy(p[manager.PropertyName]);
            }
            else
            {
                return null;
            }
        }
    }
}
