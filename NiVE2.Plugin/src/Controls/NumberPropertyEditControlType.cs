using System;
using System.Windows.Forms;

namespace NiVE2.Plugin.Controls
{
    using NiVE2.Drawing;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Utils;

    /// <summary>
    /// 数値を入力するためのコントロールの挙動を決定する値です
    /// </summary>
    [Serializable]
    public enum NumberPropertyEditControlType
    {
        /// <summary>
        /// 整数
        /// </summary>
        Int,
        /// <summary>
        /// 小数点を含む
        /// </summary>
        Double,
    }
}
