using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Utils;

namespace NiVE2.Plugin.Interface
{
	//これはprefix、suffixのばらつきがあまりにも目立ったのでここでは「Input」に統一しました
	public abstract class InputChild : InputBase, IGetControl
	{

		/// <summary>
		/// 子のコードを取得。親オブジェクト名＜子＝コード＞（例）AVA＜２＞
		/// X0はAVI。
		/// この数字はコードと呼んでいます。プラグインの実装場所に報告（要求）してください。
		/// </summary>
		public abstract int ChildCode { get; }
		/// <summary>
		/// メディア子オブジェクトの名前を返して下さい
		/// </summary>
		public abstract string MediaName { get; }
		
		/// <summary>
		/// ビデオを保持しているなら、またはビデオ情報が存在しないならtrue
		/// </summary>
		public abstract bool HaveVideo { get; }
		/// <summary>
		/// オーディオを保持しているなら、またはオーディオ情報が存在しないならtrue
		/// </summary>
		public abstract bool HaveAudio { get; }

		/// <summary>
		/// そのメディアの画像かどうか
		/// </summary>
		public abstract bool IsImage { get; }
		/// <summary>
		/// 子メディアの再生時間を返して下さい。デジタル画像の場合は秒間フレーム数1でよろしいかと思います
		/// </summary>
		public abstract double Length { get; }
		/// <summary>
		/// アニメーション場所などに親のフォーム名を出す場合に使われます
		/// </summary>
		public abstract InputBase Parent { get; }


		/// <summary>
		/// 子メディアの情報を返す
		/// </summary>
		public abstract MediaInfo GetMedaiInfo();

		/// <summary>
		/// デフォルトのプロパティを追加してください
		/// </summary>
		public abstract PropertyBase[] GetDefaultProperty();
		/// <summary>
		/// 継承用エディットボックスの配列を返して下さい
		/// </summary>
		public abstract PropertyEditControlBase[] GetControl();

		/// <summary>
		/// RectangleFオブジェクトを返します。座標情報を持ちます。
		/// </summary>
		public abstract RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property);
		
		/// <summary>
		/// そのエフェクトのbitmapを返します。bitmapを渡したらエフェクトが無くなります。
		/// </summary>
		/// <param name="composition">コンポジットで設定された情報</param>
		public abstract NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property);
		/// <summary>
		/// Returns a block of audio starting at time, with length samples long.
		/// </summary>
		public abstract byte[] GetAudio(double time, int length, IComposition composition);
	}
}
