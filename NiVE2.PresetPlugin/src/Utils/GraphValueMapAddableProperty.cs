using System;
using NiVE2.Plugin.Property;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// The graph maps of SphereGrid: a list of opacity, size, disperse, fractal and colour map
    /// entries, starting empty.
    /// </summary>
    [Serializable]
    public class GraphValueMapAddableProperty : AddableProperty
    {
        public GraphValueMapAddableProperty(string name)
            : base(name,
                new Type[] { typeof(TransparentMapPropertySet), typeof(SizeMapPropertySet), typeof(DisperseMapPropertySet), typeof(FractalMapPropertySet), typeof(ColorMapPropertySet) },
                new string[] { "不透明度マップ", "サイズマップ", "拡散マップ", "フラクタルマップ", "カラーマップ" })
        {
        }
    }
}
