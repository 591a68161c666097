using System;
using NiVE2.Plugin.Interface;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Lens-flare element: a stripe through the light source.
    /// It has only the settings shared by every element.
    /// </summary>
    [Serializable]
    public class StripePropertySet : LensFlarePropertySetBase
    {
        public StripePropertySet(string name)
            : base(name, typeof(StripePropertySet))
        {
        }

        public override PropertyBase Copy()
        {
            StripePropertySet copy = new StripePropertySet(PropertyName);
            CopyBase(copy);
            return copy;
        }
    }
}
