using System;
using System.ComponentModel;

namespace NiVE2.Plugin.Interface
{
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Utils;
    using NiVE2.Utils;

    /// <summary>
    /// エフェクト・レンダラ等が使用するプロパティを管理するクラスのインターフェースです。
    /// </summary>
    public interface IPropertyManager
    {
        /// <summary>
        /// コレクションに含まれるKeyFrameの数を取得します
        /// </summary>
        int Count { get; }

        /// <summary>
        /// スクリプトが使用可能かどうかを取得します
        /// </summary>
        bool CanUseScript { get; }

        /// <summary>
        /// プレビュー時にスクリプトを使用するかどうかを取得・設定します
        /// </summary>
        bool EnablePropertyScript { get; set; }

        /// <summary>
        /// プロパティ名を取得します
        /// </summary>
        string PropertyName { get; }

        /// <summary>
        /// 指定したインデックス上のKeyFrameを取得・設定します。
        /// </summary>
        KeyFrame this[int index] { get; set; }

        /// <summary>
        /// デフォルトプロパティを取得・設定します
        /// </summary>
        PropertyBase DefaultProperty { get; set; }

        /// <summary>
        /// キーフレーム作成フラグを取得・設定します。有効な間、プロパティの編集はキーフレームになります
        /// </summary>
        bool MakeKeyFrame { get; set; }

        /// <summary>
        /// プロパティスクリプトプログラムを取得します
        /// </summary>
        IPropertyScriptManager ScriptManager { get; }

        /// <summary>
        /// KeyFrameを追加します
        /// </summary>
        /// <param name="frame">追加するキーフレームです</param>
        void Add(KeyFrame frame);

        /// <summary>
        /// KeyFrameを削除します
        /// </summary>
        void Remove(double time);

        /// <summary>
        /// KeyFrameを削除します
        /// </summary>
        void Remove(KeyFrame frame);

        /// <summary>
        /// KeyFrameを整理します
        /// </summary>
        void Sort();

        /// <summary>
        /// スクリプトコードを取得します
        /// </summary>
        string GetScript();

        /// <summary>
        /// スクリプトコードを設定します
        /// </summary>
        void SetScript(string scriptCode);

        /// <summary>
        /// KeyFrameの復元処理を開始する時に呼び出される
        /// </summary>
        void StartLoad();

        /// <summary>
        /// KeyFrameの復元処理を終了した時に呼び出される
        /// </summary>
        void EndLoad();

        /// <summary>
        /// KeyFrameの値を変更した際に呼び出すメソッド
        /// </summary>
        void ChangeKeyFrameValue();

        /// <summary>
        /// KeyFrame[]を返します
        /// </summary>
        KeyFrame[] GetKeyFrames();

        /// <summary>
        /// 指定した位置のプロパティを取得する
        /// </summary>
        /// <param name="time">取得する位置の時間</param>
        PropertyBase GetProperty(double time);

        /// <summary>
        /// 指定された条件に対応する要素を検索
        /// </summary>
        KeyFrame Find(Predicate<KeyFrame> match);

        /// <summary>
        /// 指定された条件に対応する要素を検索(後ろから)
        /// </summary>
        KeyFrame FindLast(Predicate<KeyFrame> match);

        /// <summary>
        /// 一致する時間のインデックスの取得
        /// </summary>
        /// <param name="time">取得する値の時間</param>
        int IndexOf(double time);

        /// <summary>
        /// KeyFrame配列を設定します
        /// </summary>
        void SetKeyFrames(KeyFrame[] key);

        /// <summary>
        /// コントロールを追加します
        /// </summary>
        void AddControl(PropertyEditControlBase control);

        /// <summary>
        /// コントロールを削除します
        /// </summary>
        void RemoveControl(PropertyEditControlBase control);

        /// <summary>
        /// KeyFrameをクリアします。
        /// </summary>
        void ClearKeyFrame();

        /// <summary>
        /// PropertyManagerに反映するプロパティをデフォルトに戻します
        /// </summary>
        void ResetProperty();

        /// <summary>
        /// 指定した時間のプロパティを反映します
        /// </summary>
        void ChangeProperty(double time);
    }
}
