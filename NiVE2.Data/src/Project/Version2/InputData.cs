/*
 * Holds an input entry as stored in the Version2 project format and converts it into
 * NiVE2.Data.Project.InputData, copying file name, relative path, plugin name and inner data.
 */
using System;
using NiVE2.Data.Project;

namespace NiVE2.Data.Project.Version2
{
    [Serializable]
    public class InputData : ICastAsData
    {
        /// <summary>
        /// プラグインの内部データ
        /// </summary>
        public object InnerData = null;

        /// <summary>
        /// ファイル名
        /// </summary>
        public string FileName = "";

        /// <summary>
        /// 相対パス
        /// </summary>
        public string RelativePath = "";

        /// <summary>
        /// プラグイン名
        /// </summary>
        public string PluginName = "";

        /// <summary>
        /// InnerData is passed as the same reference, so both objects refer to one plugin data
        /// object. data must be non-null.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.InputData(InputData data)
        {
            return new NiVE2.Data.Project.InputData()
            {
                FileName = data.FileName,
                InnerData = data.InnerData,
                PluginName = data.PluginName,
                RelativePath = data.RelativePath
            };
        }

        public object CastAsData()
        {
            return (NiVE2.Data.Project.InputData)this;
        }
    }
}
