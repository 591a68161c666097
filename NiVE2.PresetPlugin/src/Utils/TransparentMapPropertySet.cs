namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using NiVE2.Plugin.Interface;

    /// <summary>
    /// Graph map entry that scales the opacity of the spheres along one grid axis by a curve.
    /// </summary>
    [Serializable]
    public class TransparentMapPropertySet : GraphMapPropertySetBase
    {
        public TransparentMapPropertySet(string name)
            : base(name, typeof(TransparentMapPropertySet))
        {
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new TransparentMapPropertySet(PropertyName);
        }
    }
}
