using System;
using NiVE2.Plugin.Interface;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Lens-flare element: a single spread along the flare line.
    /// It has only the settings shared by every element.
    /// </summary>
    [Serializable]
    public class SingleSpreadPropertySet : LensFlarePropertySetBase
    {
        public SingleSpreadPropertySet(string name)
            : base(name, typeof(SingleSpreadPropertySet))
        {
        }

        public override PropertyBase Copy()
        {
            SingleSpreadPropertySet copy = new SingleSpreadPropertySet(PropertyName);
            CopyBase(copy);
            return copy;
        }
    }
}
