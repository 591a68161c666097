/*
 * Holds renderer data as stored in the Version2 project format and converts it into
 * NiVE2.Data.Project.RendererData.
 */
using System;
using NiVE2.Utils;
using NiVE2.Data.Project;

namespace NiVE2.Data.Project.Version2
{
    [Serializable]
    public class RendererData : ICastAsData
    {
        public string RendererPlugin = "";

        public RendererSetting Setting = null;

        /// <summary>
        /// The result gets a clone of Setting cast to RendererSetting, so Setting must be non-null
        /// when this runs.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.RendererData(RendererData data)
        {
            return new NiVE2.Data.Project.RendererData()
            {
                RendererPlugin = data.RendererPlugin,
                Setting = (NiVE2.Utils.RendererSetting)data.Setting.Clone()
            };
        }

        public object CastAsData()
        {
            return (NiVE2.Data.Project.RendererData)this;
        }
    }
}
