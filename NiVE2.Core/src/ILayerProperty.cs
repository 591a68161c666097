using System;
using NiVE2.Data.Project;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

namespace NiVE2.Core
{
    /// <summary>
    /// レイヤーのプロパティです。
    /// </summary>
    public interface ILayerProperty : IDisposable
    {
        /// <summary>
        /// Layerの処理が行われる順番を取得または設定します。
        /// </summary>
        int Turn { get; set; }

        /// <summary>
        /// アイテムのコードを取得します。
        /// </summary>
        int ItemCode { get; }

        /// <summary>
        /// 自分がもつレイヤー数を取得します。
        /// </summary>
        int Count { get; }

        /// <summary>
        /// 解像度を取得します。
        /// </summary>
        double ResolutionRate { get; }

        /// <summary>
        /// 長さを取得します。
        /// </summary>
        double Length { get; }

        /// <summary>
        /// 位置を取得または設定します。
        /// </summary>
        double Position { get; set; }

        /// <summary>
        /// 開始時間を取得または設定します。
        /// </summary>
        double InPoint { get; set; }

        /// <summary>
        /// 終了時間を取得または設定します。
        /// </summary>
        double OutPoint { get; set; }

        /// <summary>
        /// 継続時間を取得または設定します。
        /// </summary>
        double Duration { get; set; }

        /// <summary>
        /// 親から行列が設定されたときの時間を取得します。
        /// </summary>
        double ParentMatrixSetTime { get; }

        /// <summary>
        /// 逆再生を使用するかを示す値を取得または設定します。
        /// </summary>
        bool EnableReverse { get; set; }

        /// <summary>
        /// ビデオを使用するかを示す値を取得または設定します。
        /// </summary>
        bool EnableVideo { get; set; }

        /// <summary>
        /// オーディオを使用するかを示す値を取得または設定します。
        /// </summary>
        bool EnableAudio { get; set; }

        /// <summary>
        /// 動画ブラーを使用するかを示す値を取得または設定します。
        /// </summary>
        bool EnableMotionBlur { get; set; }

        /// <summary>
        /// ハイレンダリングクオリティを使用するかを示す値を取得または設定します。
        /// </summary>
        bool EnableHighRenderingQuality { get; set; }

        /// <summary>
        /// レイヤーを３Dにするかを示す値を取得または設定します。
        /// </summary>
        bool Enable3D { get; set; }

        /// <summary>
        /// レイヤーのエフェクトを使用するかを示す値を取得または設定します。
        /// </summary>
        bool EnableEffect { get; set; }

        /// <summary>
        /// 材質とレイヤーのExpressionを使用するかを示す値を取得または設定します。
        /// </summary>
        bool EnableLayerExpression { get; set; }

        /// <summary>
        /// 材質とInputのExpressionを使用するかを示す値を取得または設定します。
        /// </summary>
        bool EnableInputExpression { get; set; }

        /// <summary>
        /// Shyを使用するかを示す値を取得または設定します。
        /// </summary>
        bool Shy { get; set; }

        /// <summary>
        /// レイヤーが画像情報を持っているかを示す値を取得します。
        /// </summary>
        bool HaveVideo { get; }

        /// <summary>
        /// レイヤーが音声情報を持っているかを示す値を取得します。
        /// </summary>
        bool HaveAudio { get; }

        /// <summary>
        /// レイヤーが画像かを示す値を取得します。
        /// </summary>
        bool IsImage { get; }

        /// <summary>
        /// レイヤーが特殊なアイテムかを示す値を取得します。
        /// </summary>
        bool IsSpecialItem { get; }

        /// <summary>
        /// レイヤー名を取得または設定します。
        /// </summary>
        string ItemName { get; set; }

        /// <summary>
        /// ベースのアイテム名を取得します。
        /// </summary>
        string BaseItemName { get; }

        /// <summary>
        /// 特別なレイヤーのタイプを取得します。
        /// </summary>
        SpecialItemType SpecialItemType { get; }

        /// <summary>
        /// フレームブレンドのモードを取得または設定します。
        /// </summary>
        FrameBlendMode FrameBlendMode { get; set; }

        /// <summary>
        /// レイヤーが使用しているInputを取得します。
        /// </summary>
        InputChild Input { get; }

        /// <summary>
        /// 所属しているコンポジションのプロパティを取得します。
        /// </summary>
        ICompositionProperty CompositionProperty { get; }

        /// <summary>
        /// 親を取得または設定します。
        /// </summary>
        ILayerProperty Parent { get; set; }

        /// <summary>
        /// 使用の切り替えを設定します。
        /// </summary>
        LayerSwitch Switch { get; set; }

        /// <summary>
        /// インプットの材質のExpressionを取得します。
        /// </summary>
        Expression InputMaterialExpression { get; }

        /// <summary>
        /// レイヤーの材質のExpressionを取得します。
        /// </summary>
        Expression LayerMaterialExpression { get; }

        /// <summary>
        /// 親から影響を受けるExpressionを行けるために親が持つプロパティです。
        /// </summary>
        ReadOnlyDictionary<string, PropertyBase> ParentProperty { get; }

        /// <summary>
        /// インプットの材質のプロパティ一覧を取得します。
        /// </summary>
        /// <returns>プロパティ一覧</returns>
        IPropertyManager[] GetInputMaterialManager();

        /// <summary>
        /// レイヤーの材質のプロパティ一覧を取得します。
        /// </summary>
        /// <returns>プロパティ一覧</returns>
        IPropertyManager[] GetLayerMaterialManager();

        /// <summary>
        /// インプットの材質のプロパティのコントロールを取得します。
        /// </summary>
        /// <returns>プロパティのコントロール</returns>
        PropertyEditControlBase[] GetInputMaterialControl();

        /// <summary>
        /// レイヤーの材質のプロパティのコントロールを取得します。
        /// </summary>
        /// <returns>プロパティのコントロール</returns>
        PropertyEditControlBase[] GetLayerMaterialControl();

        /// <summary>
        /// 子を取得します。
        /// </summary>
        /// <returns>任意の子</returns>
        ILayerProperty[] GetChildren();

        /// <summary>
        /// エフェクト一覧を取得します。
        /// </summary>
        /// <returns>任意のエフェクト</returns>
        IEffectProperty[] GetEffectProperty();

        /// <summary>
        /// エフェクトを作成し追加します。
        /// </summary>
        /// <param name="effect">使用するエフェクト</param>
        /// <returns>作成したエフェクト</returns>
        IEffectProperty AddEffect(Type effect);

        /// <summary>
        /// エフェクトのインスタンスを追加します。
        /// </summary>
        /// <param name="effect">追加するエフェクト</param>
        /// <returns>追加したエフェクト</returns>
        /// <exception cref="ArgumentNullException">effect が空参照なので、例外が発生しました。</exception>
        /// <exception cref="InvalidOperationException">layer が別のレイヤーにあったので、この操作を実行できませんでした。</exception>
        IEffectProperty AddEffect(IEffectProperty effect);

        /// <summary>
        /// エフェクトのインスタンスを複数追加します。
        /// </summary>
        /// <param name="effect">追加するエフェクト</param>
        /// <returns>追加したエフェクト</returns>
        /// <exception cref="ArgumentNullException">effect が空参照なので、例外が発生しました。</exception>
        /// <exception cref="InvalidOperationException">layer が別のレイヤーにあったので、この操作を実行できませんでした。</exception>
        IEffectProperty[] AddEffectRange(IEffectProperty[] effect);

        /// <summary>
        /// エフェクトを削除します。
        /// </summary>
        /// <param name="code">削除するエフェクトのコード</param>
        /// <exception cref="ArgumentException">指定された code が自分に直属していなかったので、例外が発生しました。</exception>
        void RemoveEffect(int code);

        /// <summary>
        /// エフェクトを削除します。
        /// </summary>
        /// <param name="effect">削除するエフェクト</param>
        /// <exception cref="ArgumentNullException">effect が空参照なので、例外が発生しました。</exception>
        /// <exception cref="ArgumentException">effect に自分でないエフェクトが含まれていました。</exception>
        void RemoveEffect(IEffectProperty effect);

        /// <summary>
        /// 複数のエフェクトを削除します。
        /// </summary>
        /// <param name="effect">削除するエフェクト</param>
        /// <exception cref="ArgumentNullException">effect が空参照なので、例外が発生しました。</exception>
        /// <exception cref="ArgumentException">effect に自分でないエフェクトが含まれていました。</exception>
        void RemoveEffectRange(IEffectProperty[] effect);

        /// <summary>
        /// 指定したアイテムが親かを示す値を取得します。
        /// </summary>
        /// <param name="child">指定したアイテム</param>
        /// <returns>親かを示す値</returns>
        bool CheckParent(ILayerProperty child);

        /// <summary>
        /// 現在フォーカスがあたっている場所を移動させます。
        /// </summary>
        /// <param name="move">移動させる量</param>
        void MoveSlip(double move);

        /// <summary>
        /// Effectを新しい番番に変更します。
        /// </summary>
        /// <param name="effect">順を変えるEffect</param>
        /// <param name="newTurn">新しい番</param>
        void TurnChange(IEffectProperty effect, int newTurn);

        /// <summary>
        /// 指定された条件に合致するEffectを取得します。
        /// </summary>
        /// <param name="code">Effectのコード</param>
        /// <returns>合致したEffect</returns>
        IEffectProperty FindEffect(int code);

        /// <summary>
        /// このレイヤーが持つEffect整列させます。
        /// </summary>
        void SortEffect();

        /// <summary>
        /// 情報を保存します。
        /// </summary>
        /// <returns>保存した情報</returns>
        LayerData SaveData();

        /// <summary>
        /// 情報を設定します。
        /// </summary>
        /// <param name="data">保存してあった情報</param>
        void LoadData(LayerData data);

        /// <summary>
        /// 親が変更された時間を記録します。
        /// </summary>
        /// <param name="time">時間</param>
        void SetParentSetTime(double time);

        /// <summary>
        /// 親が変更された時間と親のプロパティを設定します.
        /// </summary>
        /// <param name="time">時間</param>
        /// <param name="property">親のプロパティ</param>
        void SetParentSetTime(double time, ReadOnlyDictionary<string,PropertyBase> property);

        /// <summary>
        /// 指定されたエフェクトの複製を作成します。
        /// </summary>
        /// <param name="effect">複製するエフェクト</param>
        /// <returns>作成された複製</returns>
        EffectData[] CopyEffect(IEffectProperty[] effect);

        /// <summary>
        /// 指定されたエフェクトを切り取ります。
        /// </summary>
        /// <param name="effect">切り取るエフェクト</param>
        /// <returns>作成された複製</returns>
        EffectData[] CutEffect(IEffectProperty[] effect);

        /// <summary>
        /// 指定された複製を基に貼り付けます。
        /// </summary>
        /// <param name="data">基にする複製</param>
        /// <returns>作成されたエフェクト</returns>
        IEffectProperty[] PasteEffect(EffectData[] data);

        /// <summary>
        /// コンポジション時間からローカル時間に変換する。
        /// </summary>
        /// <param name="world">コンポジション時間</param>
        /// <returns>ローカル時間</returns>
        double ToLocalTime(double world);

        /// <summary>
        /// ローカル時間からコンポジション時間に変換する。
        /// </summary>
        /// <param name="local">ローカル時間</param>
        /// <returns>コンポジション時間</returns>
        double ToWorldTime(double local);
    }
}
