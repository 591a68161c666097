namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Controls;
    using NiVE2.Plugin.Property;

    /// <summary>
    /// Graph map entry that changes one quantity of the spheres along one grid axis by a curve.
    /// MapDirection picks the axis: 0 none, 1 X, 2 Y, 3 Z.
    /// </summary>
    [Serializable]
    public abstract class GraphMapPropertySetBase : PluginPropertySetBase
    {
        protected static readonly string MapDirectionName = "マップ方向";
        protected static readonly string GraphValueName = "グラフ";

        protected GraphMapPropertySetBase(string name, Type type, params string[] propertyNames)
            : base(name, Concat(new string[] { MapDirectionName, GraphValueName }, propertyNames), type)
        {
        }

        private static string[] Concat(string[] a, string[] b)
        {
            string[] all = new string[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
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
