using System;
using System.Collections.ObjectModel;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Interface
{
    /// <summary>
    /// Remoteモジュール間通信用のComponentModuleのパラメータ設定のインターフェースです
    /// </summary>
    public interface IAddablePropertyManager : IPropertyManager
    {
        /// <summary>
        /// 管理されているPropertySetBaseが変更された時に発生します
        /// </summary>
        event EventHandler PropertySetLayoutChanged;

        /// <summary>
        /// 変更時にイベントを発火させない使用中オブジェクトを追加します
        /// </summary>
        void AddSuppressFireEvent(Object obj);

        /// <summary>
        /// 変更時にイベントを発火させない使用中オブジェクトを削除します
        /// </summary>
        void RemoveSuppressFireEvent(Object obj);

        /// <summary>
        /// PropertySetBase[]を取得します
        /// </summary>
        PropertySetBase[] GetPropertySet();

        /// <summary>
        /// PropertySetを追加します
        /// </summary>
        void AddProperty(PropertySetBase property, bool initialize);

        /// <summary>
        /// PropertySetを削除します
        /// </summary>
        void RemoveProperty(PropertySetBase property);

        /// <summary>
        /// PropertySetを削除します
        /// </summary>
        void RemoveProperty(int propertyCode);

        /// <summary>
        /// プロパティの配置を変更します
        /// </summary>
        void TurnChange(int propertyCode, int newTurn);

        /// <summary>
        /// プロパティの配置を変更します
        /// </summary>
        void TurnChange(NiVE2.Utils.ReadOnlyDictionary<int, int> turnDictionary);

        /// <summary>
        /// プロパティの配置を取得します
        /// </summary>
        int GetTurn(int propertyCode);

        /// <summary>
        /// その値のPropertySetを管理している IPropertyManager[] を取得します
        /// </summary>
        IPropertyManager[] GetPropertyManager(PropertySetBase property);

        /// <summary>
        /// PropertySetを独自形式で保存します
        /// </summary>
        object SavePropertySet(int propertyCode);

        /// <summary>
        /// 読み込んだPropertySetを追加します
        /// </summary>
        int LoadPropertySet(Object data);

        /// <summary>
        /// プロパティマネージャーを検索します
        /// </summary>
        IPropertyManager FindManager(int propertyCode, string propertyName);
    }

    /// <summary>
    /// コンポジットを表すインターフェースです
    /// </summary>
    public interface IComposition
    {
        /// <summary>
        /// コード番号を取得します
        /// </summary>
        int ItemCode { get; }

        /// <summary>
        /// レイヤーの数を取得します
        /// </summary>
        int Count { get; }

        /// <summary>
        /// プレビュー時の基準となるモーションブラーのサンプリング数を取得します
        /// </summary>
        int MotionBlurSampling { get; }

        /// <summary>
        /// コンポジションのプレビュー解像度を取得します
        /// </summary>
        double ResolutionRate { get; }

        /// <summary>
        /// コンポジションの長さを取得します
        /// </summary>
        double Length { get; }

        /// <summary>
        /// コンポジットのフレームレートを取得します
        /// </summary>
        double FrameRate { get; }

        /// <summary>
        /// シャッター角度を取得します
        /// </summary>
        double ShutterAngle { get; }

        /// <summary>
        /// シャッターフェーズを取得します
        /// </summary>
        double ShutterPhase { get; }

        /// <summary>
        /// フレームレートを保証するかを取得します
        /// </summary>
        bool KeepFrameRate { get; }

        /// <summary>
        /// モーションブラーを使用できるかを取得します
        /// </summary>
        bool EnableMotionBlur { get; }

        /// <summary>
        /// フレームブレンディングを使用できるかを取得します
        /// </summary>
        bool EnableFrameBlend { get; }

        /// <summary>
        /// コンポジットのラスタバッファのサイズを取得します
        /// </summary>
        System.Drawing.Size Size { get; }

        /// <summary>
        /// コンポジションの設定値を取得します
        /// </summary>
        NiVE2.Utils.CompositionSetting Setting { get; }

        /// <summary>
        /// コンポジションの状態を取得します
        /// </summary>
        CompositionState State { get; }

        /// <summary>
        /// コンポジットが規定方法で変更されたときに発生します
        /// </summary>
        event EventHandler CompositionStateChanged;

        /// <summary>
        /// レイヤーが追加・削除されたときに発生します
        /// </summary>
        event EventHandler LayerCountChanged;

        /// <summary>
        /// 階層に所属する全てのレイヤーを取得します
        /// </summary>
        ILayer[] GetLayer();

        /// <summary>
        /// カメラを取得します
        /// コンポジットにカメラが含まれるかどうかは保証しません
        /// </summary>
        [Obsolete("GetActiveCamera(double time)を使用してください")]
        ILayer GetActiveCamera();

        /// <summary>
        /// アクティブなカメラを取得します
        /// コンポジットにカメラが含まれるかどうかは保証しません
        /// </summary>
        ILayer GetActiveCamera(double time);

        /// <summary>
        /// カメラのデフォルト設定を取得します
        /// </summary>
        NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> GetDefaultCameraProperty();

        /// <summary>
        /// Zoomの値からfovを算出します
        /// </summary>
        double GetFieldOfView(double zoom);

        /// <summary>
        /// Zoomの値からfovを算出します
        /// </summary>
        double GetFieldOfView(double zoom, bool vertical);

        /// <summary>
        /// モーションブラー計算用のtimeを取得します
        /// </summary>
        double GetSampleTime(double time, int sample);

        /// <summary>
        /// コンポジション内の時間範囲に適用するレイヤデータを計算します
        /// </summary>
        Roi GetRoi(ILayer layer, double time, LayerPropertyContainer property);

        /// <summary>
        /// レイヤーにエフェクトを適用した画像情報を生成します
        /// </summary>
        EffectedNBitmap GetEffectedImage(ILayer layer, double time, LayerPropertyContainer property);

        /// <summary>
        /// レイヤをまとめた画像を生成します
        /// </summary>
        NBitmap RenderingImage(double time);

        /// <summary>
        /// 音声情報を合成します
        /// </summary>
        byte[] RenderingAudio(double time, double length);

        /// <summary>
        /// 音声をプロジェクト上に音声が存在するかの状態を返します
        /// </summary>
        bool CheckAudio();
    }

    /// <summary>
    /// エフェクト情報を取得するインターフェースです
    /// </summary>
    public interface IEffect
    {
        /// <summary>
        /// コード番号を取得します
        /// </summary>
        int ItemCode { get; }

        /// <summary>
        /// 項目の名前を取得します
        /// </summary>
        string ItemName { get; }

        /// <summary>
        /// エフェクトの名前を取得します
        /// </summary>
        string EffectName { get; }

        /// <summary>
        /// エフェクトの適応状態を取得します
        /// </summary>
        bool EnableEffect { get; }

        /// <summary>
        /// プレビュー以外でのみエフェクトの適応を許可するかを取得します
        /// </summary>
        bool SimulationEffect { get; }
    }

    /// <summary>
    /// 一定時間の情報を PropertyControlCollection に反映させるインターフェースです
    /// </summary>
    public interface IGetControl
    {
        /// <summary>
        /// レイヤプロパティを操作するためのコントロールを返します
        /// </summary>
        PropertyEditControlBase[] GetControl();
    }

    /// <summary>
    /// レイヤーを表すインターフェースです
    /// </summary>
    public interface ILayer
    {
        /// <summary>
        /// レイヤーのコード番号を取得します
        /// </summary>
        int ItemCode { get; }
        
        /// <summary>
        /// レイヤーの所属している順序を取得します
        /// レイヤー上ではなく実体を抽象化したものへの順序であるために、
        /// 一時的なレイヤーが存在することで順序が密とは限りません
        /// </summary>
        int Turn { get; }

        /// <summary>
        /// レイヤーの項目名を取得します
        /// </summary>
        string ItemName { get; }

        /// <summary>
        /// コンポジットへ追加する前に指定したファイルの名前を取得します。
        /// </summary>
        string BaseItemName { get; }

        /// <summary>
        /// レイヤーのプレビュー解像度を取得します
        /// </summary>
        double ResolutionRate { get; }

        /// <summary>
        /// インポイント
        /// </summary>
        double InPoint { get; }

        /// <summary>
        /// アウトポイント
        /// </summary>
        double OutPoint { get; }

        /// <summary>
        /// ポジション
        /// レイヤーのタイム基準において計算を行うための値です
        /// </summary>
        double Position { get; }

        /// <summary>
        /// 現在のレイヤーの再生時間
        /// </summary>
        double Duration { get; }

        /// <summary>
        /// レイヤーの本来の長さを取得します
        /// </summary>
        double Length { get; }

        /// <summary>
        /// 逆方向への再生を許可するかどうかを取得します
        /// </summary>
        bool EnableReverse { get; }

        /// <summary>
        /// レイヤーを表示するかどうかを取得します。
        /// </summary>
        bool EnableVideo { get; }

        /// <summary>
        /// 音声を再生するかどうかを取得します。
        /// </summary>
        bool EnableAudio { get; }

        /// <summary>
        /// 持っているレイヤーがビデオ情報を持っているかを取得します
        /// </summary>
        bool HaveVideo { get; }

        /// <summary>
        /// 持っているレイヤーが音声情報を持っているかを取得します
        /// </summary>
        bool HaveAudio { get; }

        /// <summary>
        /// 静止画のみを持っているかどうかを取得します
        /// </summary>
        bool IsImage { get; }
        /// <summary>
        /// 特殊な描写が必要かどうかを取得します
        /// </summary>
        bool IsSpecialItem { get; }

        /// <summary>
        /// レイヤーにモーションブラーを使用するかどうかを取得します。
        /// </summary>
        bool EnableMotionBlur { get; }

        /// <summary>
        /// 高画質で表示するかどうかを取得します
        /// </summary>
        bool EnableHighRenderingQuality { get; }

        /// <summary>
        /// レイヤーを2.5次元として扱うかどうかを取得します
        /// </summary>
        bool Enable3D { get; }

        /// <summary>
        /// Whether effects are applied on this layer.
        /// </summary>
        bool EnableEffect { get; }

        /// <summary>
        /// Whether the layer has effects that apply only outside preview.
        /// </summary>
        bool HaveSimulationEffect { get; }

        /// <summary>
        /// Kind of special drawing the layer needs when IsSpecialItem is true.
        /// </summary>
        SpecialItemType SpecialItemType { get; }

        FrameBlendMode FrameBlendMode { get; }
        /// <summary>
        /// Composition that owns this layer.
        /// </summary>
        IComposition Composition { get; }
        NiVE2.Utils.CompositionSetting CompositionSetting { get; }

        /// <summary>
        /// Layer this one is parented to, used for GetParentMatrix3D and GetParentMatrix2D.
        /// </summary>
        ILayer ParentLayer { get; }

        /// <summary>
        /// Type of the layer's input source.
        /// </summary>
        Type GetInputType();

        /// <summary>
        /// レイヤー上のエフェクトのパラメータを取得します
        /// </summary>
        NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> GetEffectProperty(EffectBase effect, double time);

        /// <summary>
        /// レイヤーの拡張プロパティを取得します
        /// </summary>
        NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> GetRendererItemProperty(double time);

        /// <summary>
        /// ライトのプロパティを取得します。
        /// </summary>
        NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> GetLightProperty(double time);

        /// <summary>
        /// レイヤーの標準プロパティを取得します
        /// </summary>
        NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> GetLayerProperty(double time);

        /// <summary>
        /// レイヤの親要素から算出されるワールド行列を取得します
        /// </summary>
        Matrix4D GetParentMatrix3D();

        /// <summary>
        /// レイヤの親要素から算出されるワールド行列を取得します。
        /// 取得された行列は親レイヤ配下で完結している行列になり、
        /// コンポジションに配置されているレイヤポジションの移動を引き継がない。
        /// </summary>
        Matrix3D GetParentMatrix2D();

        /// <summary>
        /// エフェクト情報を取得します。
        /// </summary>
        IEffect[] GetEffect();

        /// <summary>
        /// 画像の境界を取得します
        /// </summary>
        System.Drawing.RectangleF GetImageBounds(double time);

        /// <summary>
        /// レイヤのエフェクト前のソース画像を取得します。
        /// 出力方式が対応していない場合には例外が発生します。
        /// </summary>
        NBitmap GetSourceImage(double time);

        /// <summary>
        /// レイヤの音声情報を取得します。
        /// 出力方式が対応していない場合には例外が発生します。
        /// </summary>
        byte[] GetSourceAudio(double time, double length);

        /// <summary>
        /// ローカル時間からコンポジット内の時間に変換します
        /// </summary>
        double ToWorldTime(double local);

        /// <summary>
        /// コンポジット内の時間からローカル時間に変換します
        /// </summary>
        double ToLocalTime(double world);

        /// <summary>
        /// 指定されたタイミングで使用できるかをチェックします
        /// </summary>
        bool IsActive(double time);

        /// <summary>
        /// 指定されたタイミングでの入力物とインプットの情報の比較を行います
        /// </summary>
        bool CheckInputProperty(double time, double compare);
    }
}
