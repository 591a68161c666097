namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using NiVE2.Plugin.Interface;

    /// <summary>
    /// Graph map entry that scales the radius of the spheres along one grid axis by a curve.
    /// </summary>
    [Serializable]
    public class SizeMapPropertySet : GraphMapPropertySetBase
    {
        public SizeMapPropertySet(string name)
            : base(name, typeof(SizeMapPropertySet))
        {
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new SizeMapPropertySet(PropertyName);
        }
    }
}
