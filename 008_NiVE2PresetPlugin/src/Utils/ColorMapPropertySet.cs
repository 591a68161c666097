namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using System.Drawing;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Controls;
    using NiVE2.Plugin.Property;

    /// <summary>
    /// Graph map entry that blends a colour into the spheres along one grid axis, the curve giving
    /// the blend amount (1.0 is the full colour). MapDirection picks the axis: 0 none, 1 X, 2 Y,
    /// 3 Z.
    /// </summary>
    [Serializable]
    public class ColorMapPropertySet : PluginPropertySetBase
    {
        private static readonly string MapDirectionName = "マップ方向";
        private static readonly string GraphValueName = "グラフ";
        private static readonly string ColorName = "カラー";

        public ColorMapPropertySet(string name)
            : base(name, new string[] { MapDirectionName, GraphValueName, ColorName }, typeof(ColorMapPropertySet))
        {
        }

        public SelectableProperty MapDirection
        {
            get { return (SelectableProperty)GetProperty(MapDirectionName); }
            set { SetProperty(value); }
        }

        public GraphValueProperty GraphValue
        {
            get { return (GraphValueProperty)GetProperty(GraphValueName); }
            set { SetProperty(value); }
        }

        /// <summary>
        /// The colour of the ColorProperty keyed by ColorName.
        /// </summary>
        public Color Color
        {
            get { return ((ColorProperty)GetProperty(ColorName)).Color; }
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new ColorMapPropertySet(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new SelectablePropertyEditControl(MapDirectionName),
                new GraphValuePropertyEditControl(GraphValueName),
                new ColorPropertyEditControl(ColorName)
            };
        }

        /// <summary>
        /// Starts with no axis, a flat curve at 1.0 and white.
        /// </summary>
        public override void InitializeDefaultProperty()
        {
            SetProperty(new SelectableProperty(MapDirectionName, 0, "なし", "X", "Y", "Z"));
            SetProperty(new GraphValueProperty(GraphValueName));
            SetProperty(new ColorProperty(ColorName, Color.White));
        }
    }
}
