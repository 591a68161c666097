/*
 * Holds a working set of properties for expression evaluation in one composition: each layer's own
 * properties and each of its effects' properties, taken from LayerPropertyContainer objects keyed
 * by layer item code. Each public method first resolves the requested item. An IEffect is found
 * through its parent layer and its own item code, any other item is taken as the layer itself, and
 * the layer must belong to the same composition reference. Reads return copies, SetProperty
 * replaces entries of matching name and type, and ToReadOnlyDictionary rebuilds containers from
 * the current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiVE2.CodeDom.Expression;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

namespace NiVE2.Core
{
    class LayerExpressionPropertyContainer : ExpressionPropertyContainer, IExpressionPropertyContainer
    {
        /// <summary>
        /// Working copy of one layer's data: layer properties by name, one EffectPropertyDictionary
        /// per effect keyed by effect item code, and the container's time.
        /// </summary>
        class LayerPropertyDictionary
        {
            Dictionary<int, EffectPropertyDictionary> ep;
            Dictionary<string, PropertyBase> lp;
            /// <summary>
            /// Never consulted by lookups; it is only carried through Copy and written back by
            /// GetContainer, so the rebuilt container keeps its time.
            /// </summary>
            double time;

            /// <summary>
            /// Fills new dictionaries from the container, so SetProperty here never alters the
            /// container's own collections; each effect gets its own EffectPropertyDictionary.
            /// </summary>
            public LayerPropertyDictionary(LayerPropertyContainer container)
            {
                ep = new Dictionary<int, EffectPropertyDictionary>();
                lp = new Dictionary<string, PropertyBase>();
                foreach (int c in container.EffectProperty.Keys)
                {
                    ep.Add(c, new EffectPropertyDictionary(container.EffectProperty[c]));
                }
                foreach (string c in container.LayerProperty.Keys)
                {
                    lp.Add(c, container.LayerProperty[c]);
                }

                time = container.Time;
            }
            /// <summary>
            /// Adopts the given dictionaries as they are; only Copy uses this constructor, after it
            /// has built fresh dictionaries.
            /// </summary>
            private LayerPropertyDictionary(Dictionary<int, EffectPropertyDictionary> effect, Dictionary<string, PropertyBase> property, double time)
            {
                ep = effect;
                lp = property;
                this.time = time;
            }

            public bool ContainsEffect(int code)
            {
                return ep.ContainsKey(code);
            }
            /// <summary>
            /// Returns the stored instance, not a copy, so a SetProperty made through it changes
            /// this layer's state; returns null when the code is unknown.
            /// </summary>
            public LayerExpressionPropertyContainer.EffectPropertyDictionary GetEffectPropertyDictionary(int code)
            {
                if (ep.ContainsKey(code))
                {
                    return ep[code];
                }
                else
                {
                    return null;
                }
            }
            public bool Contains(string name)
            {
                return lp.ContainsKey(name);
            }
            public string[] GetPropertyNames()
            {
                string[] result = new string[lp.Count];
                lp.Keys.CopyTo(result, 0);
                return result;
            }
            /// <summary>
            /// Hands back a Copy, so the caller can change the result without affecting the stored
            /// value.
            /// </summary>
            public PropertyBase GetProperty(string propertyName)
            {
                if (lp.ContainsKey(propertyName))
                {
                    return lp[propertyName].Copy();
                }
                else
                {
                    return null;
                }
            }
            /// <summary>
            /// The copy here is made by the manager's StrictCopy rather than by PropertyBase.Copy.
            /// </summary>
            public PropertyBase GetAddableProperty(AddablePropertyManager manager)
            {
                if (lp.ContainsKey(manager.PropertyName))
                {
                    return manager.StrictCopy(lp[manager.PropertyName]);
                }
                else
                {
                    return null;
                }
            }
            public PropertyBase[] GetProperties()
            {
                PropertyBase[] result = new PropertyBase[lp.Count];
                int count = 0;
                foreach (PropertyBase pB in lp.Values)
                {
                    result[count] = pB.Copy();
                    count++;
                }
                return result;
            }
            /// <summary>
            /// GetType().Equals demands the exact runtime type, so a subclass or other type under
            /// an existing name, or any unknown name, is ignored silently; no names are ever added.
            /// </summary>
            public void SetProperty(PropertyBase property)
            {
                if (lp.ContainsKey(property.PropertyName) && property.GetType().Equals(lp[property.PropertyName].GetType()))
                {
                    lp[property.PropertyName] = property;
                }
            }
            /// <summary>
            /// Rebuilds a LayerPropertyContainer from the current state, including replacements
            /// made by SetProperty; the layer property array follows the dictionary's enumeration
            /// order.
            /// </summary>
            public LayerPropertyContainer GetContainer()
            {
                Dictionary<int, EffectPropertyContainer> eP = new Dictionary<int, EffectPropertyContainer>();
                foreach (int c in ep.Keys)
                {
                    eP.Add(c, ep[c].GetContainer());
                }

                PropertyBase[] l = new PropertyBase[lp.Count];
                lp.Values.CopyTo(l, 0);

                return new LayerPropertyContainer(new ReadOnlyDictionary<int, EffectPropertyContainer>(eP), l, time);
            }
            
            /// <summary>
            /// Builds new dictionaries at both levels, so a SetProperty on the copy does not show
            /// in this instance. Both still point at the same property objects until one of them is
            /// replaced.
            /// </summary>
            public LayerPropertyDictionary Copy()
            {
                Dictionary<int, EffectPropertyDictionary> effectP = new Dictionary<int, LayerExpressionPropertyContainer.EffectPropertyDictionary>();
                Dictionary<string, PropertyBase> layerP = new Dictionary<string, PropertyBase>();

                foreach (int c in ep.Keys)
                {
                    effectP.Add(c, ep[c].Copy());
                }
                foreach (PropertyBase c in lp.Values)
                {
                    // Keyed by PropertyName rather than by the old key; Add throws
                    // ArgumentException if two properties share a name.
                    layerP.Add(c.PropertyName, c);
                }
                return new LayerPropertyDictionary(effectP, layerP, time);
            }
        }
        /// <summary>
        /// Working copy of one effect's properties, keyed by name, with the same copy-on-read and
        /// exact-type replacement rules as the layer level.
        /// </summary>
        class EffectPropertyDictionary
        {
            private Dictionary<string, PropertyBase> p;
            public EffectPropertyDictionary(EffectPropertyContainer container)
            {
                // Copies the container's Property map into a new dictionary, so replacements here
                // leave the container's map unchanged.
                p = new Dictionary<string, PropertyBase>(container.Property);
            }
            private EffectPropertyDictionary(Dictionary<string, PropertyBase> property)
            {
                p = property;
            }
            public bool Contains(string name)
            {
                return p.ContainsKey(name);
            }
            public string[] GetPropertyNames()
            {
                string[] result = new string[p.Count];
                p.Keys.CopyTo(result, 0);
                return result;
            }
            public PropertyBase GetProperty(string propertyName)
            {
                if (p.ContainsKey(propertyName))
                {
                    return p[propertyName].Copy();
                }
                else
                {
                    return null;
                }
            }
            public PropertyBase GetAddableProperty(AddablePropertyManager manager)
            {
                if (p.ContainsKey(manager.PropertyName))
                {
                    return manager.StrictCopy(p[manager.PropertyName]);
                }
                else
                {
                    return null;
                }
            }
            public PropertyBase[] GetProperties()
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
            public void SetProperty(PropertyBase property)
            {
                if (p.ContainsKey(property.PropertyName) && property.GetType().Equals(p[property.PropertyName].GetType()))
                {
                    p[property.PropertyName] = property;
                }
            }
            /// <summary>
            /// Built from the current dictionary, so the result reflects every replacement made so
            /// far.
            /// </summary>
            public EffectPropertyContainer GetContainer()
            {
                return new EffectPropertyContainer(new ReadOnlyDictionary<string, PropertyBase>(p));
            }
            /// <summary>
            /// New dictionary re-keyed by PropertyName, sharing the property objects with this
            /// instance.
            /// </summary>
            public EffectPropertyDictionary Copy()
            {
                Dictionary<string, PropertyBase> pD = new Dictionary<string, PropertyBase>();
                foreach (PropertyBase pB in p.Values)
                {
                    pD.Add(pB.PropertyName, pB);
                }
                return new EffectPropertyDictionary(pD);
            }
        }

        /// <summary>
        /// Compared by reference against each layer's Composition; layers from any other
        /// composition get null or are ignored.
        /// </summary>
        IComposition comp;
        /// <summary>
        /// Maps a layer item code to that layer's working data.
        /// </summary>
        Dictionary<int, LayerPropertyDictionary> ld;

        /// <summary>
        /// Builds a working LayerPropertyDictionary for every entry in the given map; the map
        /// itself is not kept.
        /// </summary>
        public LayerExpressionPropertyContainer(IComposition composition, IDictionary<int, LayerPropertyContainer> property)
        {
            comp = composition;
            ld = new Dictionary<int, LayerPropertyDictionary>();
            foreach (int c in property.Keys)
            {
                ld.Add(c, new LayerPropertyDictionary(property[c]));
            }
        }
        /// <summary>
        /// Adopts an already copied map; only Copy uses this constructor.
        /// </summary>
        private LayerExpressionPropertyContainer(IComposition composition, Dictionary<int, LayerPropertyDictionary> property)
        {
            comp = composition;
            ld = property;
        }

        /// <summary>
        /// Example: an effect with item code 3 on a layer with item code 5 is resolved as ld[5] and
        /// then its effect 3, while a layer with item code 5 reads ld[5] directly. Null is returned
        /// when the composition differs or when either code is absent.
        /// </summary>
        public override string[] GetPropertyNames(IExpressionItem identify)
        {
            if (identify is IEffect)
            {
                // ParentItem is cast to ILayer, so an effect whose parent is not a layer throws
                // InvalidCastException.
                ILayer l = (ILayer)identify.ParentItem;
                if (l.Composition == comp && ld.ContainsKey(l.ItemCode) && ld[l.ItemCode].ContainsEffect(identify.ItemCode))
                {
                    return ld[l.ItemCode].GetEffectPropertyDictionary(identify.ItemCode).GetPropertyNames();
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Any item that is not an IEffect must be an ILayer, or this cast throws
                // InvalidCastException.
                ILayer l = (ILayer)identify;
                if (l.Composition == comp && ld.ContainsKey(l.ItemCode))
                {
                    return ld[l.ItemCode].GetPropertyNames();
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Routes the same way as GetPropertyNames and returns copies of every stored property of
        /// the layer or effect, or null when it cannot be found.
        /// </summary>
        public override PropertyBase[] GetProperties(IExpressionItem identify)
        {
            if (identify is IEffect)
            {
                ILayer l = (ILayer)identify.ParentItem;
                if (l.Composition == comp && ld.ContainsKey(l.ItemCode) && ld[l.ItemCode].ContainsEffect(identify.ItemCode))
                {
                    return ld[l.ItemCode].GetEffectPropertyDictionary(identify.ItemCode).GetProperties();
                }
                else
                {
                    return null;
                }
            }
            else
            {
                ILayer l = (ILayer)identify;
                if (l.Composition == comp && ld.ContainsKey(l.ItemCode))
                {
                    return ld[l.ItemCode].GetProperties();
                }
                else
                {
                    return null;
                }
            }
        }
        public override PropertyBase GetProperty(IExpressionItem identify, string propertyName)
        {
            if (identify is IEffect)
            {
                ILayer l = (ILayer)identify.ParentItem;
                // The name check here, as in the layer branch, makes a missing property return
                // null, just as a missing layer or effect does.
                if (l.Composition == comp && ld.ContainsKey(l.ItemCode) && ld[l.ItemCode].ContainsEffect(identify.ItemCode) && ld[l.ItemCode].GetEffectPropertyDictionary(identify.ItemCode).Contains(propertyName))
                {
                    return ld[l.ItemCode].GetEffectPropertyDictionary(identify.ItemCode).GetProperty(propertyName);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                ILayer l = (ILayer)identify;
                if (l.Composition == comp && ld.ContainsKey(l.ItemCode) && ld[l.ItemCode].Contains(propertyName))
                {
                    return ld[l.ItemCode].GetProperty(propertyName);
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// An unknown composition, layer or effect drops the property silently; the name and type
        /// check happens inside the dictionary that receives it.
        /// </summary>
        public override void SetProperty(IExpressionItem identify, PropertyBase property)
        {
            if (identify is IEffect)
            {
                ILayer l = (ILayer)identify.ParentItem;
                if (l.Composition == comp && ld.ContainsKey(l.ItemCode) && ld[l.ItemCode].ContainsEffect(identify.ItemCode))
                {
                    ld[l.ItemCode].GetEffectPropertyDictionary(identify.ItemCode).SetProperty(property);
                }
            }
            else
            {
                ILayer l = (ILayer)identify;
                if (l.Composition == comp && ld.ContainsKey(l.ItemCode))
                {
                    ld[l.ItemCode].SetProperty(property);
                }
            }
        }
        /// <summary>
        /// Each layer is copied through LayerPropertyDictionary.Copy, so the result can be changed
        /// by SetProperty without affecting this container.
        /// </summary>
        public override ExpressionPropertyContainer Copy()
        {
            Dictionary<int, LayerPropertyDictionary> l = new Dictionary<int,LayerPropertyDictionary>();
            foreach (int c in ld.Keys)
            {
                l.Add(c, ld[c].Copy());
            }
            return new LayerExpressionPropertyContainer(comp, l);
        }
        /// <summary>
        /// Rebuilds a LayerPropertyContainer for every layer on each call, reflecting SetProperty
        /// replacements and keeping each layer's time.
        /// </summary>
        public ReadOnlyDictionary<int, LayerPropertyContainer> ToReadOnlyDictionary()
        {
            Dictionary<int, LayerPropertyContainer> l = new Dictionary<int,LayerPropertyContainer>();
            foreach (int c in ld.Keys)
            {
                l.Add(c, ld[c].GetContainer());
            }
            return new ReadOnlyDictionary<int, LayerPropertyContainer>(l);
        }

        /// <summary>
        /// Routes the same way as GetProperty, but the returned copy comes from the manager's
        /// StrictCopy.
        /// </summary>
        public PropertyBase GetAddableProperty(IExpressionItem identify, AddablePropertyManager manager)
        {
            if (identify is IEffect)
            {
                ILayer l = (ILayer)identify.ParentItem;
                if (l.Composition == comp && ld.ContainsKey(l.ItemCode) && ld[l.ItemCode].ContainsEffect(identify.ItemCode) && ld[l.ItemCode].GetEffectPropertyDictionary(identify.ItemCode).Contains(manager.PropertyName))
                {
                    return ld[l.ItemCode].GetEffectPropertyDictionary(identify.ItemCode).GetAddableProperty(manager);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                ILayer l = (ILayer)identify;
                if (l.Composition == comp && ld.ContainsKey(l.ItemCode) && ld[l.ItemCode].Contains(manager.PropertyName))
                {
                    return ld[l.ItemCode].GetAddableProperty(manager);
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
