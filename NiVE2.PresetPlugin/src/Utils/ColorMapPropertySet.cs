namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using System.Drawing;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Controls;
    using NiVE2.Plugin.Property;

    /// <summary>
    /// Graph map entry that blends a colour into the spheres along one grid axis, the curve giving
    /// the blend amount (1.0 is the full colour).
    /// </summary>
    [Serializable]
    public class ColorMapPropertySet : GraphMapPropertySetBase
    {
        private static readonly string ColorName = "カラー";

        public ColorMapPropertySet(string name)
            : base(name, typeof(ColorMapPropertySet), ColorName)
        {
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
            base.InitializeDefaultProperty();
            SetProperty(new ColorProperty(ColorName, Color.White));
        }
    }
}
