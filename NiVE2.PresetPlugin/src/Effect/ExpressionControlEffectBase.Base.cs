using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Utils;

namespace NiVE2.PresetPlugin.Effect
{
	/// <summary>
	/// Base of the expression controls (スライダ/角度/カラー/ポイント/チェックボックス/フォント/
	/// レイヤー/テキスト制御). A control only holds properties for expressions to read: it keeps
	/// no data of its own and passes images and audio through unchanged. Subclasses give the
	/// name, the properties and their rows.
	/// </summary>
	public abstract class ExpressionControlEffectBase : EffectBase
	{
		public override string Author { get { return "taro"; } }
		public override string InfoLink { get { return ""; } }
		public override string Description { get { return "エクスプレッションから参照する値を保持します。"; } }
		public override string Category { get { return "エクスプレッション制御"; } }
		public override bool IsAudioEffect { get { return false; } }
		public override bool IsVideoEffect { get { return true; } }

		/// <summary>
		/// Nothing to prepare; a subclass that needs the layer overrides this.
		/// </summary>
		public override void Initialize(ILayer layer)
		{
		}

		public override object SaveInnerData()
		{
			return null;
		}

		public override void LoadInnerData(object data)
		{
		}

		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
		{
			return roi;
		}

		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
		{
			return image;
		}

		public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
		{
			return audio;
		}

		public override void Dispose()
		{
		}
	}
}
