using NiVE2.CodeDom.Expression;
using NiVE2.Plugin.Interface;

namespace NiVE2.Core
{
    /// <summary>
    /// プロパティ全体のプロパティコンテナを実装しています。
    /// </summary>
    internal interface IExpressionPropertyContainer
    {
        /// <summary>
        /// 指定されたAddableエクスプレッションからAddablePropertyを取得します。
        /// </summary>
        /// <param name="identify">AddableExpression</param>
        /// <param name="manager">AddablePropertyManager</param>
        /// <returns>Addableプロパティ</returns>
        PropertyBase GetAddableProperty(IExpressionItem identify,AddablePropertyManager manager);
    }
}
