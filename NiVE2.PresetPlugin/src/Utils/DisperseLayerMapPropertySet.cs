/*
 * Holds one selectable source setting for a layer map, stored in the base class under a single
 * name. The constructor, the accessor, the edit control and the default all share that name.
 * InitializeDefaultProperty creates the choice at index 0 over ChannelData.UseChannel.
 */
namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Controls;
    using NiVE2.Plugin.Property;
    using NiVE2.Utils;
    
    [Serializable]
    public class DisperseLayerMapPropertySet : PluginPropertySetBase
    {
        private static readonly string SourceName = "ソース";

        public DisperseLayerMapPropertySet(string name)
            : base(name, new string[] { SourceName}, typeof(DisperseLayerMapPropertySet))
        {
        }

        /// <summary>
        /// The cast holds only while the entry under SourceName is a SelectableProperty, as
        /// InitializeDefaultProperty and the setter put there.
        /// </summary>
        public SelectableProperty Source
        {
            get { return (SelectableProperty)GetProperty(SourceName); }
            set { SetProperty(value); }
        }

        protected override NiVE2.Plugin.Interface.PluginPropertySetBase CreateCopyProperty()
        {
            return new DisperseLayerMapPropertySet(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new SelectablePropertyEditControl( SourceName)
            };
        }

        public override void InitializeDefaultProperty()
        {
            SetProperty(new SelectableProperty(SourceName, 0, ChannelData.UseChannel));
        }
    }
}
