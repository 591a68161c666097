namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using System.Drawing;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Controls;
    using NiVE2.Plugin.Property;

    /// <summary>
    /// One light of the SpotLight effect: a cone from Position, raised by Height above the layer,
    /// towards Target on the layer. Angle is the cone angle in degrees, Softness the soft part of
    /// the cone and Power the strength, both in percent. With Constant the light is not weakened
    /// where it meets the layer at a slant. Positions are in layer pixels at full resolution.
    /// </summary>
    [Serializable]
    public class SpotLightPropertySet : PluginPropertySetBase
    {
        private static readonly string PositionName = "位置";
        private static readonly string HeightName = "高さ";
        private static readonly string TargetName = "目標点";
        private static readonly string AngleName = "円錐頂角";
        private static readonly string SoftnessName = "円錐ぼかし";
        private static readonly string ColorName = "カラー";
        private static readonly string PowerName = "強度";
        private static readonly string ConstantName = "角度による減衰なし";

        /// <summary>
        /// Size of the layer the light is placed on; only the defaults use it.
        /// </summary>
        private SizeF layerSize;

        public SpotLightPropertySet(string name, SizeF layerSize)
            : base(name, new string[] { PositionName, HeightName, TargetName, AngleName, SoftnessName, ColorName, PowerName, ConstantName }, typeof(SpotLightPropertySet))
        {
            this.layerSize = layerSize;
        }

        public VertexProperty Position
        {
            get { return (VertexProperty)GetProperty(PositionName); }
        }

        public NumberProperty Height
        {
            get { return (NumberProperty)GetProperty(HeightName); }
        }

        public VertexProperty Target
        {
            get { return (VertexProperty)GetProperty(TargetName); }
        }

        public NumberProperty Angle
        {
            get { return (NumberProperty)GetProperty(AngleName); }
        }

        public NumberProperty Softness
        {
            get { return (NumberProperty)GetProperty(SoftnessName); }
        }

        /// <summary>
        /// The colour of the ColorProperty keyed by ColorName.
        /// </summary>
        public Color Color
        {
            get { return ((ColorProperty)GetProperty(ColorName)).Color; }
        }

        public NumberProperty Power
        {
            get { return (NumberProperty)GetProperty(PowerName); }
        }

        public BooleanProperty Constant
        {
            get { return (BooleanProperty)GetProperty(ConstantName); }
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new SpotLightPropertySet(PropertyName, layerSize);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new VertexPropertyEditControl(PositionName, 1, VertexPropertyEditControlType.PointFOrSizeF),
                new NumberPropertyEditControl(HeightName, 1, NumberPropertyEditControlType.Double),
                new VertexPropertyEditControl(TargetName, 1, VertexPropertyEditControlType.PointFOrSizeF),
                new NumberPropertyEditControl(AngleName, 1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl(SoftnessName, 1, NumberPropertyEditControlType.Double),
                new ColorPropertyEditControl(ColorName),
                new NumberPropertyEditControl(PowerName, 1, NumberPropertyEditControlType.Double),
                new BooleanPropertyEditControl(ConstantName)
            };
        }

        /// <summary>
        /// A white light straight above the centre of the layer, pointing down at it from half
        /// the longer side, with a 30 degree cone, half of it soft, at full strength.
        /// </summary>
        public override void InitializeDefaultProperty()
        {
            PointF center = new PointF(layerSize.Width * 0.5f, layerSize.Height * 0.5f);
            SetProperty(new VertexProperty(PositionName, center, double.MaxValue, double.MinValue));
            SetProperty(new NumberProperty(HeightName, Math.Max(layerSize.Width, layerSize.Height) * 0.5, double.MaxValue, 0));
            SetProperty(new VertexProperty(TargetName, center, double.MaxValue, double.MinValue));
            SetProperty(new NumberProperty(AngleName, 30, 180, 0));
            SetProperty(new NumberProperty(SoftnessName, 50, 100, 0));
            SetProperty(new ColorProperty(ColorName, Color.White));
            SetProperty(new NumberProperty(PowerName, 100, double.MaxValue, 0));
            SetProperty(new BooleanProperty(ConstantName, false));
        }
    }
}
