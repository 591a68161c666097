using System;
using System.Drawing;
using NiVE2.Data.Project;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

namespace NiVE2.Core
{
	/// <summary>
	/// レイヤーを持つアイテムのプロパティです。
	/// </summary>
	public interface ICompositionProperty : IDisposable
	{
		/// <summary>
		/// アイテムのコードを取得します。
		/// </summary>
		int ItemCode { get; }

		/// <summary>
		/// 子の数を取得します。
		/// </summary>
		int Count { get; }

		/// <summary>
		/// 動画ブラーのサンプリング数を取得します。
		/// </summary>
		int MotionBlurSampling { get; }

		/// <summary>
		/// 動画ブラーが有効かを示す値を取得または設定します。
		/// </summary>
		bool EnableMotionBlur { get; set; }

		/// <summary>
		/// フレームブレンドが有効かを示す値を取得または設定します。
		/// </summary>
		bool EnableFrameBlend { get; set; }

		/// <summary>
		/// Shyが有効かを示す値を取得または設定します。
		/// </summary>
		bool EnableShy { get; set; }

		/// <summary>
		/// フレームレートを保持するかを示す値を取得します。
		/// </summary>
		bool KeepFrameRate { get; }

		/// <summary>
		/// 解像度を取得または設定します。
		/// </summary>
		double ResolutionRate { get; set; }

		/// <summary>
		/// 長さを取得します。
		/// </summary>
		double Length { get; }

		/// <summary>
		/// フレームレートを取得します。
		/// </summary>
		double FrameRate { get; }

		/// <summary>
		/// シャッター角度を取得します。
		/// </summary>
		double ShutterAngle { get; }

		/// <summary>
		/// シャッターの位相を取得します。
		/// </summary>
		double ShutterPhase { get; }

		/// <summary>
		/// コンポジション名を取得します。
		/// </summary>
		string ItemName { get; }

		/// <summary>
		/// サイズを取得します。
		/// </summary>
		Size Size { get; }

		/// <summary>
		/// コンポジションの設定を取得または設定します。
		/// </summary>
		CompositionSetting Setting { get; set; }

		/// <summary>
		/// 現在の再生状態を取得または設定します。
		/// </summary>
		CompositionState State { get; set; }

		/// <summary>
		/// プロパティの値が変わったときに発生します。
		/// </summary>
		event EventHandler CompositionPropertyChanged;

		/// <summary>
		/// プロパティの状態が変わったときに発生します。
		/// </summary>
		event EventHandler CompositionStateChanged;

		/// <summary>
		/// キャッシュをクリアしたときに発生します。
		/// </summary>
		event EventHandler CacheCleared;

		/// <summary>
		/// レイヤーを取得します。
		/// </summary>
		/// <returns>任意のレイヤー</returns>
		ILayerProperty[] GetLayerProperty();

		/// <summary>
		/// カメラを作成し追加します。
		/// </summary>
		/// <returns>作成したカメラ</returns>
		ILayerProperty AddCamera();

		/// <summary>
		/// テキストレイヤーを作成し追加します。
		/// </summary>
		/// <returns>作成したテキストレイヤー</returns>
		ILayerProperty AddText();

		/// <summary>
		/// シェイプレイヤーを作成し追加します。
		/// </summary>
		/// <returns>作成したシェイプレイヤー</returns>
		ILayerProperty AddShape();

		/// <summary>
		/// 空オブジェクトを作成し追加します。
		/// </summary>
		/// <returns>作成したNullオブジェクト</returns>
		ILayerProperty AddNullObject();

		/// <summary>
		/// ライトレイヤーを作成し追加します。
		/// </summary>
		/// <returns>作成したライトレイヤー</returns>
		ILayerProperty AddLight();

		/// <summary>
		/// レイヤーのソースを変更します。
		/// </summary>
		/// <param name="layer">ソースを変更するレイヤー</param>
		/// <param name="input">使用するInput</param>
		/// <param name="sourceName">ソース名</param>
		/// <returns>再作成されたレイヤー</returns>
		ILayerProperty ChangeInput(ILayerProperty layer, InputChild input, string sourceName);

		/// <summary>
		/// レイヤーを作成し追加します。
		/// </summary>
		/// <param name="input">使用するInput</param>
		/// <param name="sourceName">ソース名</param>
		/// <returns>作成したレイヤー</returns>
		ILayerProperty AddLayer(InputChild input, string sourceName);

		/// <summary>
		/// レイヤーを追加します。
		/// </summary>
		/// <param name="layer">追加するレイヤー</param>
		/// <returns>追加したレイヤー</returns>
		/// <exception cref="ArgumentNullException">layer が 空参照なので、例外が発生しました。</exception>
		/// <exception cref="InvalidOperationException">layer が自身にある、又は、この操作を実行できませんでした。</exception>
		ILayerProperty AddLayer(ILayerProperty layer);

		/// <summary>
		/// 複数のレイヤーを追加します。
		/// </summary>
		/// <param name="layer">追加するレイヤー</param>
		/// <returns>追加したレイヤー</returns>
		/// <exception cref="ArgumentNullException">layer が 空参照なので、例外が発生しました。</exception>
		/// <exception cref="InvalidOperationException">layer が自身にある、又は、この操作を実行できませんでした。</exception>
		ILayerProperty[] AddLayerRange(ILayerProperty[] layer);

		/// <summary>
		/// レイヤーを削除します。
		/// </summary>
		/// <param name="code">削除するレイヤーのコード</param>
		/// <exception cref="ArgumentException">code が自分の直属でありません。</exception>
		void RemoveLayer(int code);

		/// <summary>
		/// レイヤーを削除します。
		/// </summary>
		/// <param name="layer">削除するレイヤー</param>
		/// <exception cref="ArgumentNullException">layer が 空参照なので、例外が発生しました。</exception>
		/// <exception cref="ArgumentException">layer が自分の直属でありません。</exception>
		void RemoveLayer(ILayerProperty layer);

		/// <summary>
		/// 複数のレイヤーを削除します。
		/// </summary>
		/// <param name="layer">削除するレイヤー</param>
		/// <exception cref="ArgumentNullException">layer が 空参照なので、例外が発生しました。</exception>
		/// <exception cref="ArgumentException">layer に自分でないレイヤーが含まれていました。</exception>
		void RemoveLayerRange(ILayerProperty[] layer);

		/// <summary>
		/// 音声が存在するかを示す値を取得します。
		/// </summary>
		/// <returns>音声の存在を示す値</returns>
		bool CheckAudio();

		/// <summary>
		/// レイヤーを使用するかを示す値を取得します。
		/// </summary>
		/// <returns>レイヤーを使用するかを示す値</returns>
		LayerSwitch GetSupport();
		
		/// <summary>
		/// Inputを使用しているレイヤーを取得します。
		/// </summary>
		/// <param name="input">レイヤーで使用しているInput</param>
		/// <returns>inputを使用しているレイヤー</returns>
		ILayerProperty[] FindInput(InputChild input);

		/// <summary>
		/// レイヤーを取得します。
		/// </summary>
		/// <param name="code">取得するアイテムのコード</param>
		/// <returns>条件に合うアイテムか、存在しない場合は空参照</returns>
		/// <exception cref="ArgumentException">code</exception>
		ILayerProperty FindLayer(int code);

		/// <summary>
		/// 指定した時間での画像を取得します。
		/// </summary>
		/// <param name="time">時間</param>
		/// <returns>コンポジションの画像</returns>
		NBitmap RenderingImage(double time);

		/// <summary>
		/// 指定した時間での長さ分の音声を取得します。
		/// </summary>
		/// <param name="time">時間</param>
		/// <param name="length">長さ</param>
		/// <returns>コンポジションの音声</returns>
		byte[] RenderingAudio(double time, double length);

		/// <summary>
		/// レイヤーの順番を変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤー</param>
		/// <param name="newTurn">新しい順番</param>
		void TurnChange(ILayerProperty layer, int newTurn);

		/// <summary>
		/// 指定した時間で指定したレイヤーの境界を描画したBitmapを取得します。
		/// </summary>
		/// <param name="image">ベースにする画像</param>
		/// <param name="selected">境界線を描画するレイヤー</param>
		/// <param name="time">時間</param>
		/// <param name="color">線の色</param>
		/// <returns>レイヤーの境界が描かれた画像</returns>
		NBitmap RenderingBoundingBox(NBitmap image, ILayerProperty selected, double time, System.Drawing.Color color);

		/// <summary>
		/// このコンポジションにあるレイヤーを前後関係を考慮して整列させます。
		/// </summary>
		void SortLayer();

		/// <summary>
		/// 情報を保存します。
		/// </summary>
		/// <returns>保存した情報</returns>
		CompositionData SaveData();

		/// <summary>
		/// 情報を設定します。
		/// </summary>
		/// <param name="data">保存してあった情報</param>
		void LoadData(CompositionData data);

		/// <summary>
		/// この Composition のレンダラー設定を取得します。
		/// </summary>
		/// <returns>設定</returns>
		RendererSetting GetRendererSetting();

		/// <summary>
		/// この Composition にレンダラー設定をします。
		/// </summary>
		/// <param name="setting">設定</param>
		void SetRendererSetting(RendererSetting setting);

		/// <summary>
		/// このコンポジションのレンダラー設定のウィンドウを表示します。
		/// </summary>
		/// <returns>キャンセルがおされたかどうかのフラグ</returns>
		bool ShowRendererSettingWindow();

		/// <summary>
		/// 指定されたレイヤーの複製を作成します。
		/// </summary>
		/// <param name="layer">複製するレイヤー</param>
		/// <returns>作成された複製</returns>
		LayerData[] CopyLayer(ILayerProperty[] layer);

		/// <summary>
		/// 指定されたレイヤーを切り取ります。
		/// </summary>
		/// <param name="layer">切り取るレイヤー</param>
		/// <returns>作成された複製</returns>
		LayerData[] CutLayer(ILayerProperty[] layer);

		/// <summary>
		/// 指定された複製を基に貼り付けます。
		/// </summary>
		/// <param name="data">基にする複製</param>
		/// <returns>作成されたレイヤー</returns>
		ILayerProperty[] PasteLayer(LayerData[] data);

		/// <summary>
		/// レンダラーにキャッシュされている時間一覧を取得します。
		/// </summary>
		/// <returns>キャッシュされている時間一覧</returns>
		double[] GetCachedTime();

		/// <summary>
		/// 指定した時間でのカメラ行列を取得します。
		/// </summary>
		/// <param name="time">時間</param>
		/// <returns>カメラ行列</returns>
		Matrix4D GetCameraMatrix(double time);

		/// <summary>
		/// 指定した座標と時間でのレイヤーを取得します。
		/// </summary>
		/// <param name="time">時間</param>
		/// <param name="x">X座標</param>
		/// <param name="y">Y座標</param>
		/// <returns>レイヤー</returns>
		ILayerProperty PickLayer(float x, float y, double time);
	}
}
