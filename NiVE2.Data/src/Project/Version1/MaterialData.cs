/*
 * Holds a material's property data as stored in the Version1 project format and converts it into
 * NiVE2.Data.Project.MaterialData.
 */
using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Data.Project;

namespace NiVE2.Data.Project.Version1
{
    [Serializable]
    public class MaterialData : ICastAsData
    {
        /// <summary>
        /// 式データ
        /// </summary>
        public ExpressionData Expression = null;

        /// <summary>
        /// プロパティ名対デフォルトプロパティ
        /// </summary>
        public Dictionary<string, PropertyBase> DefaultProperty = null;

        /// <summary>
        /// プロパティ名対キーフレーム
        /// </summary>
        public Dictionary<string, KeyFrame[]> KeyFrame = null;

        /// <summary>
        /// プロパティ名対プロパティタイプ名
        /// </summary>
        public Dictionary<string, string> PropertyType = null;

        /// <summary>
        /// The three dictionaries are assigned, not copied, so the result shares them with data.
        /// Expression is converted and must be non-null. Script starts as a new empty dictionary.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.MaterialData(MaterialData data)
        {
            return new NiVE2.Data.Project.MaterialData()
            {
                DefaultProperty = data.DefaultProperty,
                Expression = (NiVE2.Data.Project.ExpressionData)data.Expression,
                KeyFrame = data.KeyFrame,
                PropertyType = data.PropertyType,
                Script = new Dictionary<string,PropertyScriptData>()
            };
        }

        /// <summary>
        /// Returns the converted material as object through ICastAsData.
        /// </summary>
        public object CastAsData()
        {
            return (NiVE2.Data.Project.MaterialData)this;
        }
    }
}
