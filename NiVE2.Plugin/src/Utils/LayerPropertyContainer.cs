/*
 * Records one layer's state at a single time: effect property containers keyed by integer and
 * layer properties keyed by name. Two instances are equal when both dictionaries contain the same
 * keys and matching entries.
 */
using System;
using System.Collections.Generic;

namespace NiVE2.Plugin.Utils
{
    public class LayerPropertyContainer
    {
        private double t;
        private NiVE2.Utils.ReadOnlyDictionary<int, EffectPropertyContainer> eProperty;
        private NiVE2.Utils.ReadOnlyDictionary<string, Interface.PropertyBase> lProperty;

        public LayerPropertyContainer(NiVE2.Utils.ReadOnlyDictionary<int, EffectPropertyContainer> effect, Interface.PropertyBase[] layer, double time)
        {
            t = time;
            eProperty = effect;

            Dictionary<string, Interface.PropertyBase> d = new Dictionary<string, Interface.PropertyBase>();
            for (int i = 0; i < layer.Length; i++)
            {
                // A duplicate PropertyName makes Dictionary.Add throw ArgumentException.
                d.Add(layer[i].PropertyName, layer[i]);
            }

            lProperty = new NiVE2.Utils.ReadOnlyDictionary<string, Interface.PropertyBase>(d);
        }

        public double Time
        {
            get { return t; }
        }

        public NiVE2.Utils.ReadOnlyDictionary<int, EffectPropertyContainer> EffectProperty
        {
            get { return eProperty; }
        }
        public NiVE2.Utils.ReadOnlyDictionary<string, Interface.PropertyBase> LayerProperty
        {
            get { return lProperty; }
        }

        /// <summary>
        /// Time is not compared, so snapshots taken at different times with identical properties
        /// are equal.
        /// </summary>
        public bool Equals(LayerPropertyContainer obj)
        {
            if ((eProperty.Count == obj.EffectProperty.Count) && (lProperty.Count == obj.LayerProperty.Count))
            {
                int i;

                int[] eke = new int[eProperty.Count];
                this.eProperty.Keys.CopyTo(eke, 0);
                // Effect containers are compared with EffectPropertyContainer.Equals, which checks
                // each of their properties.
                for (i = 0; i < eke.Length; i++)
                {
                    if (obj.EffectProperty.ContainsKey(eke[i]) == false)
                        return false;

                    if (obj.EffectProperty[eke[i]].Equals(this.eProperty[eke[i]]) == false)
                        return false;
                }

                string[] lke = new string[lProperty.Count];
                this.lProperty.Keys.CopyTo(lke, 0);
                for (i = 0; i < lke.Length; i++)
                {
                    if (obj.LayerProperty.ContainsKey(lke[i]) == false)
                        return false;

                    if (obj.LayerProperty[lke[i]].Equals(this.lProperty[lke[i]]) == false)
                        return false;
                }

                return true;
            }
            else
                return false;
        }
        public override bool Equals(object obj)
        {
            if (obj is LayerPropertyContainer)
                return this.Equals((LayerPropertyContainer)obj);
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
