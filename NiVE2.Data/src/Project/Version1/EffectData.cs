/*
 * Holds one effect entry as stored in the Version1 project format and converts it into
 * NiVE2.Data.Project.EffectData. The conversion copies each field, converts Expression through the
 * ExpressionData operator, and gives the result a new, empty Script dictionary.
 */
using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Data.Project;

namespace NiVE2.Data.Project.Version1
{
    [Serializable]
    public class EffectData : ICastAsData
    {
        public int ItemCode = 0;

        public string EffectName = "";

        public string EffectPlugin = "";

        /// <summary>
        /// プラグインの階層
        /// </summary>
        public int Turn = 0;

        /// <summary>
        /// プラグインの有効・無効フラグ
        /// </summary>
        public bool Enable = false;

        /// <summary>
        /// プラグインが保持する内部データ
        /// </summary>
        public object InnerData = null;

        /// <summary>
        /// 式データ
        /// </summary>
        public ExpressionData Expression = null;

        /// <summary>
        /// デフォルトプロパティが入る
        /// </summary>
        public Dictionary<string, PropertyBase> DefaultProperty = null;

        /// <summary>
        /// キーフレームが入る
        /// </summary>
        public Dictionary<string, KeyFrame[]> KeyFrame = null;

        /// <summary>
        /// DefaultProperty and KeyFrame are assigned, not copied, so the result and data share the
        /// same dictionaries. Expression must be non-null because its operator reads its fields.
        /// Script always starts empty, since this type holds no script data.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.EffectData(EffectData data)
        {
            return new NiVE2.Data.Project.EffectData()
            {
                DefaultProperty = data.DefaultProperty,
                EffectName = data.EffectName,
                EffectPlugin = data.EffectPlugin,
                Enable = data.Enable,
                Expression = (NiVE2.Data.Project.ExpressionData)data.Expression,
                InnerData = data.InnerData,
                ItemCode = data.ItemCode,
                KeyFrame = data.KeyFrame,
                Script = new Dictionary<string,PropertyScriptData>(),
                Turn = data.Turn
            };
        }

        public object CastAsData()
        {
            return (NiVE2.Data.Project.EffectData)this;
        }
    }
}
