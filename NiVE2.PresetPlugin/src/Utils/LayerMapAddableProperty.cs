using System;
using NiVE2.Plugin.Property;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// One layer map of SphereGrid: a list of image, displacement, size, disperse and fractal
    /// entries that read the map layer, starting empty.
    /// </summary>
    [Serializable]
    public class LayerMapAddableProperty : AddableProperty
    {
        public LayerMapAddableProperty(string name)
            : base(name,
                new Type[] { typeof(ImageLayerMapPropertySet), typeof(DisplacementLayerMapPropertySet), typeof(SizeLayerMapPropertySet), typeof(DisperseLayerMapPropertySet), typeof(FractalLayerMapPropertySet) },
                new string[] { "イメージマップ", "ディスプレースメントマップ", "サイズマップ", "拡散マップ", "フラクタルマップ" })
        {
        }
    }
}
