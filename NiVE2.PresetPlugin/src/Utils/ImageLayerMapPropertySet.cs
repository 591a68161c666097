namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Controls;
    using NiVE2.Plugin.Property;

    /// <summary>
    /// Layer map entry that copies the map layer's pixels onto the spheres. ApplyChannel picks
    /// what is copied: 0 nothing, 1 colour and alpha, 2 colour only, 3 alpha only.
    /// </summary>
    [Serializable]
    public class ImageLayerMapPropertySet : PluginPropertySetBase
    {
        private static readonly string ApplyChannelName = "適用チャンネル";

        public ImageLayerMapPropertySet(string name)
            : base(name, new string[] { ApplyChannelName }, typeof(ImageLayerMapPropertySet))
        {
        }

        public SelectableProperty ApplyChannel
        {
            get { return (SelectableProperty)GetProperty(ApplyChannelName); }
            set { SetProperty(value); }
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new ImageLayerMapPropertySet(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new SelectablePropertyEditControl(ApplyChannelName)
            };
        }

        /// <summary>
        /// Starts by copying colour and alpha, so a new entry shows the layer at once.
        /// </summary>
        public override void InitializeDefaultProperty()
        {
            SetProperty(new SelectableProperty(ApplyChannelName, 1, "なし", "カラーとアルファ", "カラー", "アルファ"));
        }
    }
}
