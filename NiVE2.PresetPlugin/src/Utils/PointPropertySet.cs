namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using System.Drawing;
    using NiVE2.Plugin.Interface;

    /// <summary>
    /// One colour stop of a colour map: a single PointProperty keyed by PositionName.
    /// </summary>
    [Serializable]
    public class PointPropertySet : PluginPropertySetBase
    {
        private static readonly string PositionName = "位置";

        public PointPropertySet(string name)
            : base(name, new string[] { PositionName }, typeof(PointPropertySet))
        {
        }

        public PointProperty Position
        {
            get { return (PointProperty)GetProperty(PositionName); }
            set { SetProperty(value); }
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new PointPropertySet(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] { new PointPropertyEditControl(PositionName, 1) };
        }

        /// <summary>
        /// A white stop at 0, with the same effectively unbounded range as the default stops of
        /// ColorRemapPropertySet.
        /// </summary>
        public override void InitializeDefaultProperty()
        {
            SetProperty(new PointProperty(PositionName, Color.White, 0, float.MaxValue, float.MinValue));
        }
    }
}
