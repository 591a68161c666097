using System;
using NiVE2.Plugin.Interface;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Lens-flare element: randomly spread spots along the flare line.
    /// It has only the settings shared by every element.
    /// </summary>
    [Serializable]
    public class RandomSpreadPropertySet : LensFlarePropertySetBase
    {
        public RandomSpreadPropertySet(string name)
            : base(name, typeof(RandomSpreadPropertySet))
        {
        }

        public override PropertyBase Copy()
        {
            RandomSpreadPropertySet copy = new RandomSpreadPropertySet(PropertyName);
            CopyBase(copy);
            return copy;
        }
    }
}
