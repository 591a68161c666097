using System;
using NiVE2.Plugin.Interface;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Lens-flare element: a ring along the flare line.
    /// It has only the settings shared by every element.
    /// </summary>
    [Serializable]
    public class RingPropertySet : LensFlarePropertySetBase
    {
        public RingPropertySet(string name)
            : base(name, typeof(RingPropertySet))
        {
        }

        public override PropertyBase Copy()
        {
            RingPropertySet copy = new RingPropertySet(PropertyName);
            CopyBase(copy);
            return copy;
        }
    }
}
