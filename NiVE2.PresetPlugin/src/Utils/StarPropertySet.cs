using System;
using NiVE2.Plugin.Interface;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Lens-flare element: a star around the light source.
    /// It has only the settings shared by every element.
    /// </summary>
    [Serializable]
    public class StarPropertySet : LensFlarePropertySetBase
    {
        public StarPropertySet(string name)
            : base(name, typeof(StarPropertySet))
        {
        }

        public override PropertyBase Copy()
        {
            StarPropertySet copy = new StarPropertySet(PropertyName);
            CopyBase(copy);
            return copy;
        }
    }
}
