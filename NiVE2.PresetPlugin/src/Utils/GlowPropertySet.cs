using System;
using NiVE2.Plugin.Interface;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Lens-flare element: a glow around the light source.
    /// It has only the settings shared by every element.
    /// </summary>
    [Serializable]
    public class GlowPropertySet : LensFlarePropertySetBase
    {
        public GlowPropertySet(string name)
            : base(name, typeof(GlowPropertySet))
        {
        }

        public override PropertyBase Copy()
        {
            GlowPropertySet copy = new GlowPropertySet(PropertyName);
            CopyBase(copy);
            return copy;
        }
    }
}
