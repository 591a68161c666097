using NiVE2.Drawing;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

namespace NiVE2.Plugin.Interface
{
	/// <summary>
	/// Effect plug-in; IsAudioEffect and IsVideoEffect decide whether ProcessingAudio or
	/// ProcessingImage is used.
	/// </summary>
	public abstract class EffectBase : PluginBase, IGetControl
	{
		/// <summary>
		/// エフェクトフォルダ内のサブフォルダ名を取得
		/// </summary>
		public abstract string Category { get; }
		/// <summary>
		/// 音声エフェクトならtrue
		/// </summary>
		public abstract bool IsAudioEffect { get; }
		/// <summary>
		/// 映像エフェクトならtrue
		/// </summary>
		public abstract bool IsVideoEffect { get; }

		/// <summary>
		/// 初期化する際の処理。ここで描画デバイスやDirectSoundの生成など重い処理を呼ぶとスレッドがデッドロックします。
		/// </summary>
		public abstract void Initialize(ILayer layer);
		/// <summary>
		/// 前データと一緒に保存する必要がある情報を保存します
		/// </summary>
		public abstract object SaveInnerData();
		/// <summary>
		/// 前データと一緒に保存した情報を復元します
		/// </summary>
		public abstract void LoadInnerData(object data);

		/// <summary>
		/// エフェクトのデフォルトプロパティを追加します
		/// </summary>
		public abstract PropertyBase[] GetDefaultProperty();
		/// <summary>
		/// エフェクトのエディットボックス
		/// </summary>
		public abstract PropertyEditControlBase[] GetControl();

		/// <summary>
		/// エフェクトによってROI領域が変更された際にROIを返す。
		/// </summary>
		/// <returns>変更されていない場合はroiを返す</returns>
		public abstract Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time);
		/// <summary>
		/// 映像エフェクトなら適応する
		/// </summary>
		public abstract NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time);
		/// <summary>
		/// 音声エフェクトなら適応する。左チャンネル → 右チャンネルの順番に格納されている配列が渡されます。
		/// </summary>
		/// <param name="property">オブジェクトが複数あった場合前オブジェクトのエフェクトで使用したプロパティが渡されます。</param>
		public abstract byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time);
	}
}
