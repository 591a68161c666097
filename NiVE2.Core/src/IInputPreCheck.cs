namespace NiVE2.Core
{
    /// <summary>
    /// 入力に対しての適用前のチェックを行うインターフェースです。
    /// </summary>
    internal interface IInputPreCheck
    {
        /// <summary>
        /// 入力に適用を行う前にチェックする値はあるかどうかを取得します。
        /// </summary>
        /// <param name="time">時間</param>
        /// <returns>入力効果を適用するかどうか</returns>
        bool CheckInputProperty(double time);
    }
}
