namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using NiVE2.Plugin.Interface;

    /// <summary>
    /// Graph map entry that scales the disperse amount of the spheres along one grid axis by a curve.
    /// </summary>
    [Serializable]
    public class DisperseMapPropertySet : GraphMapPropertySetBase
    {
        public DisperseMapPropertySet(string name)
            : base(name, typeof(DisperseMapPropertySet))
        {
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new DisperseMapPropertySet(PropertyName);
        }
    }
}
