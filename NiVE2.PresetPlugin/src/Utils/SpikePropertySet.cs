using System;
using NiVE2.Plugin.Interface;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Lens-flare element: spikes radiating from the light source.
    /// It has only the settings shared by every element.
    /// </summary>
    [Serializable]
    public class SpikePropertySet : LensFlarePropertySetBase
    {
        public SpikePropertySet(string name)
            : base(name, typeof(SpikePropertySet))
        {
        }

        public override PropertyBase Copy()
        {
            SpikePropertySet copy = new SpikePropertySet(PropertyName);
            CopyBase(copy);
            return copy;
        }
    }
}
