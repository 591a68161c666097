namespace NiVE2.CodeDom.Automation
{
    /// <summary>
    /// オートメーション機能のインターフェイスです
    /// </summary>
    public interface IAutomation
    {
        /// <summary>
        /// 指定されたオートメーションマネージャを使用して、オートメーション機能を実行します。
        /// </summary>
        void Execute(IAutomationManager manager);
    }
}
