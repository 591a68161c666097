using System;
using System.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// The lights of the SpotLight effect. It starts with one default light, and every light,
    /// added or initial, is placed relative to the layer size given here.
    /// </summary>
    [Serializable]
    public class SpotLightAddableProperty : AddableProperty
    {
        private static readonly string LightName = "ライト";

        private SizeF layerSize;

        public SpotLightAddableProperty(string name, SizeF layerSize)
            : base(name, new Type[] { typeof(SpotLightPropertySet) }, new string[] { LightName })
        {
            this.layerSize = layerSize;
            SpotLightPropertySet light = new SpotLightPropertySet(LightName, layerSize);
            light.InitializeDefaultProperty();
            Properties = new PropertySetBase[] { light };
        }

        /// <summary>
        /// A new light for this layer size; its defaults are filled in by the caller.
        /// </summary>
        public override PropertySetBase CreateProperty(Type propertyType)
        {
            return new SpotLightPropertySet(LightName, layerSize);
        }
    }
}
