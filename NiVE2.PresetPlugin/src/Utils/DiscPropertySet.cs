using System;
using NiVE2.Plugin.Interface;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Lens-flare element: a disc along the flare line.
    /// It has only the settings shared by every element.
    /// </summary>
    [Serializable]
    public class DiscPropertySet : LensFlarePropertySetBase
    {
        public DiscPropertySet(string name)
            : base(name, typeof(DiscPropertySet))
        {
        }

        public override PropertyBase Copy()
        {
            DiscPropertySet copy = new DiscPropertySet(PropertyName);
            CopyBase(copy);
            return copy;
        }
    }
}
