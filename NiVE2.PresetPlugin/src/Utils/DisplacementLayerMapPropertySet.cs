/*
 * Bundles three source-and-amount pairs for X, Y and Z displacement in a layer map. Each pair is a
 * selectable source over ChannelData.UseChannel plus a numeric amount. All six are stored in the
 * base class under the names listed in the constructor. The same names drive the typed accessors,
 * the edit controls (built in the same X, Y, Z order) and InitializeDefaultProperty.
 */
namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Controls;
    using NiVE2.Plugin.Property;
    using NiVE2.Utils;

    [Serializable]
    public class DisplacementLayerMapPropertySet : PluginPropertySetBase
    {
        /// <summary>
        /// Property keys. Each must be spelled the same in the constructor list, the accessors, the
        /// controls and the defaults, or a lookup by name will not match.
        /// </summary>
        private static readonly string XSourceName = "Xソース";
        private static readonly string XMoveName = "X移動量";

        private static readonly string YSourceName = "Yソース";
        private static readonly string YMoveName = "Y移動量";

        private static readonly string ZSourceName = "Zソース";
        private static readonly string ZMoveName = "Z移動量";

        public DisplacementLayerMapPropertySet(string name)
            : base(name, new string[] { XSourceName, XMoveName, YSourceName, YMoveName, ZSourceName, ZMoveName }, typeof(DisplacementLayerMapPropertySet))
        {
        }

        /// <summary>
        /// Each typed accessor casts the stored entry, so it relies on InitializeDefaultProperty or
        /// a setter having put the matching property type under that name.
        /// </summary>
        public SelectableProperty XSource
        {
            get { return (SelectableProperty)GetProperty(XSourceName); }
            set { SetProperty(value); }
        }

        public SelectableProperty YSource
        {
            get { return (SelectableProperty)GetProperty(YSourceName); }
            set { SetProperty(value); }
        }

        public SelectableProperty ZSource
        {
            get { return (SelectableProperty)GetProperty(ZSourceName); }
            set { SetProperty(value); }
        }

        public NumberProperty XMove
        {
            get { return (NumberProperty)GetProperty(XMoveName); }
            set { SetProperty(value); }
        }

        public NumberProperty YMove
        {
            get { return (NumberProperty)GetProperty(YMoveName); }
            set { SetProperty(value); }
        }

        public NumberProperty ZMove
        {
            get { return (NumberProperty)GetProperty(ZMoveName); }
            set { SetProperty(value); }
        }

        /// <summary>
        /// Returns a fresh set of this type that carries the same property name.
        /// </summary>
        protected override NiVE2.Plugin.Interface.PluginPropertySetBase CreateCopyProperty()
        {
            return new DisplacementLayerMapPropertySet(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new SelectablePropertyEditControl( XSourceName ),
                new NumberPropertyEditControl( XMoveName, 1d, NumberPropertyEditControlType.Double ),
                new SelectablePropertyEditControl( YSourceName ),
                new NumberPropertyEditControl( YMoveName, 1d, NumberPropertyEditControlType.Double ),
                new SelectablePropertyEditControl( ZSourceName ),
                new NumberPropertyEditControl( ZMoveName, 1d, NumberPropertyEditControlType.Double )
            };
        }

        /// <summary>
        /// The defaults are set in the same order as the names passed to the base constructor.
        /// </summary>
        public override void InitializeDefaultProperty()
        {
            SetProperty(new SelectableProperty(XSourceName, 0, ChannelData.UseChannel));
            // Amounts start at 0 with double.MaxValue and double.MinValue as limits, so they are
            // in effect unbounded in both directions.
            SetProperty(new NumberProperty(XMoveName, 0d, double.MaxValue, double.MinValue));
            SetProperty(new SelectableProperty(YSourceName, 0, ChannelData.UseChannel));
            SetProperty(new NumberProperty(YMoveName, 0d, double.MaxValue, double.MinValue));
            SetProperty(new SelectableProperty(ZSourceName, 0, ChannelData.UseChannel));
            SetProperty(new NumberProperty(ZMoveName, 0d, double.MaxValue, double.MinValue));

        }
    }
}
