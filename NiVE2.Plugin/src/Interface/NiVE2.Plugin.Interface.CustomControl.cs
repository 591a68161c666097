namespace NiVE2.Plugin.Interface
{
    /// <summary>
    /// プロパティ設定を反映するコントロールのインターフェースです
    /// </summary>
    public interface IPropertyControlContainer
    {
        /// <summary>
        /// プロパティ値の反映を決定する。
        /// </summary>
        void SetProperty(PropertyBase property, bool makeKeyFrame);
    }
} 
