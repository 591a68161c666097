namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Controls;
    using NiVE2.Plugin.Property;

    /// <summary>
    /// Graph map entry that scales the opacity of the spheres along one grid axis by a curve.
    /// MapDirection picks the axis: 0 none, 1 X, 2 Y, 3 Z.
    /// </summary>
    [Serializable]
    public class TransparentMapPropertySet : PluginPropertySetBase
    {
        private static readonly string MapDirectionName = "マップ方向";
        private static readonly string GraphValueName = "グラフ";

        public TransparentMapPropertySet(string name)
            : base(name, new string[] { MapDirectionName, GraphValueName }, typeof(TransparentMapPropertySet))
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

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new TransparentMapPropertySet(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new SelectablePropertyEditControl(MapDirectionName),
                new GraphValuePropertyEditControl(GraphValueName)
            };
        }

        /// <summary>
        /// Starts with no axis, like the map directions of the layer maps, and a flat curve at
        /// 1.0.
        /// </summary>
        public override void InitializeDefaultProperty()
        {
            SetProperty(new SelectableProperty(MapDirectionName, 0, "なし", "X", "Y", "Z"));
            SetProperty(new GraphValueProperty(GraphValueName));
        }
    }
}
