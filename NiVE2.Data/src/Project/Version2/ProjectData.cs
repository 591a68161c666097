/*
 * Holds a whole project as stored in the Version2 project format and converts it into
 * NiVE2.Data.Project.ProjectData. Compositions and inputs are converted one element at a time
 * through their own operators, which carry the conversion down through layers, effects and
 * materials. ProjectCode and UIData are copied directly.
 */
using System;
using NiVE2.Data.Project;

namespace NiVE2.Data.Project.Version2
{
    [Serializable]
    public class ProjectData : ICastAsData
    {
        /// <summary>
        /// プロジェクトの識別コード
        /// </summary>
        public long ProjectCode = 0;

        /// <summary>
        /// コンポジションデータ
        /// </summary>
        public CompositionData[] Composition = null;

        /// <summary>
        /// インプットデータ
        /// </summary>
        public InputData[] Input = null;

        /// <summary>
        /// UIの保存データ
        /// </summary>
        public DataBox UIData = null;
        
        public static explicit operator NiVE2.Data.Project.ProjectData(ProjectData data)
        {
            NiVE2.Data.Project.ProjectData result = new NiVE2.Data.Project.ProjectData();

            // When an array is null it is skipped and the result keeps its initial value.
            // Otherwise the result gets a new array of equal length, with element i converted from
            // element i.
            if (data.Composition != null)
            {
                result.Composition = new NiVE2.Data.Project.CompositionData[data.Composition.Length];
                for (int i = 0; i < data.Composition.Length; i++)
                {
                    result.Composition[i] = (NiVE2.Data.Project.CompositionData)data.Composition[i];
                }

            }

            if (data.Input != null)
            {
                result.Input = new NiVE2.Data.Project.InputData[data.Input.Length];
                for (int i = 0; i < data.Input.Length; i++)
                {
                    result.Input[i] = (NiVE2.Data.Project.InputData)data.Input[i];
                }

            }

            result.ProjectCode = data.ProjectCode;

            // UIData is assigned without any conversion.
            result.UIData = data.UIData;

            return result;
        }

        public object CastAsData()
        {
            return (NiVE2.Data.Project.ProjectData)this;
        }

        
    }
}
