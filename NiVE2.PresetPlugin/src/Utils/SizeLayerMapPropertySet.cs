/*
 * Holds one selectable source setting for a size layer map, stored in the base class under the
 * name ソース. InitializeDefaultProperty sets the choice to index 0 over ChannelData.UseChannel.
 * GetControl builds the matching selector under the same name.
 */
namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Controls;
    using NiVE2.Plugin.Property;
    using NiVE2.Utils;

    [Serializable]
    public class SizeLayerMapPropertySet : PluginPropertySetBase
    {
        private static readonly string SourceName = "ソース";

        public SizeLayerMapPropertySet(string name)
            : base(name, new string[] { SourceName }, typeof(SizeLayerMapPropertySet))
        {   
        }

        /// <summary>
        /// The cast holds only while the stored entry is a SelectableProperty, as the default and
        /// the setter provide.
        /// </summary>
        public SelectableProperty Source
        {
            get { return (SelectableProperty)GetProperty(SourceName); }
            set { SetProperty(value); }
        }

        protected override NiVE2.Plugin.Interface.PluginPropertySetBase CreateCopyProperty()
        {
            return new SizeLayerMapPropertySet(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]{
                new SelectablePropertyEditControl( SourceName)
            };
        }

        public override void InitializeDefaultProperty()
        {
            SetProperty(new SelectableProperty(SourceName, 0, ChannelData.UseChannel));
        }
    }
}
