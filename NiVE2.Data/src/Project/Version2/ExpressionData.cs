/*
 * Holds an expression entry as stored in the Version2 project format and converts it into
 * NiVE2.Data.Project.ExpressionData by copying its five fields.
 */
using System;
using NiVE2.Data.Project;

namespace NiVE2.Data.Project.Version2
{
    [Serializable]
    public class ExpressionData : ICastAsData
    {
        /// <summary>
        /// 式項目の有効・無効ステータス
        /// </summary>
        public bool Enable = false;

        /// <summary>
        /// 式項目のコード
        /// </summary>
        public string MainCode = "";

        /// <summary>
        /// レンダラーメソッド
        /// </summary>
        public string Method = "";

        /// <summary>
        /// 名前空間
        /// </summary>
        public string UseNamespase = "";

        /// <summary>
        /// 参照アセンブリ
        /// </summary>
        public string ReferenceAssembly = "";

        /// <summary>
        /// Every field is read straight from data, so data must be non-null. The values are copied
        /// by name into a new object.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.ExpressionData(ExpressionData data)
        {
            return new NiVE2.Data.Project.ExpressionData()
            {
                Enable = data.Enable,
                MainCode = data.MainCode,
                Method = data.Method,
                ReferenceAssembly = data.ReferenceAssembly,
                UseNamespase = data.UseNamespase
            };
        }

        /// <summary>
        /// Returns the converted expression as object through ICastAsData.
        /// </summary>
        public object CastAsData()
        {
            return (NiVE2.Data.Project.ExpressionData)this;
        }
    }
}
