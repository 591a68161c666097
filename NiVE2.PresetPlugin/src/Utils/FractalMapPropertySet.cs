namespace NiVE2.PresetPlugin.Utils
{
    using System;
    using NiVE2.Plugin.Interface;

    /// <summary>
    /// Graph map entry that scales the fractal amount of the spheres along one grid axis by a curve.
    /// </summary>
    [Serializable]
    public class FractalMapPropertySet : GraphMapPropertySetBase
    {
        public FractalMapPropertySet(string name)
            : base(name, typeof(FractalMapPropertySet))
        {
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new FractalMapPropertySet(PropertyName);
        }
    }
}
