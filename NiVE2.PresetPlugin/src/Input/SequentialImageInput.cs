/*
 * Loads a numbered image sequence as a silent 30 fps video input. Load takes one file, strips its
 * trailing digits to build a filename pattern, and collects consecutive existing files from that
 * number upward. It fills files, count, length and the frame size s, which GetMedaiInfo, GetBounds
 * and GetImage then read, so Load must succeed before those are called. GetImage maps a time to a
 * frame index and decodes that file on each call.
 */
using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using System.Drawing;
using NiVE2.Utils;
using NiVE2.Plugin.Property;
using NiVE2.Utils.Cache;
using System.Drawing.Imaging;
using System.IO;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Input {
	/// <summary>
	/// ファイル名の末尾に連番の数字が入っているイメージを読み込み、30fpsで再生されるビデオとして出力します。
	/// </summary>
	public class SequentialImageInput : InputChild {
		/// <summary>
		/// After a successful Load, holds the number of collected frames; GetImage treats any frame
		/// index at or above it as past the end.
		/// </summary>
		int count;
		string f = "";
		double length;
		Size s = new Size();
		/// <summary>
		/// Full paths of the sequence in frame order, starting with the file passed to Load.
		/// </summary>
		string[] files;

		#region IInput メンバ

		/// <summary>
		/// プラグイン名を取得します。
		/// </summary>
		public override string PluginName { get { return "連番イメージ読み込み"; } }

		/// <summary>
		/// 製作者を取得します。
		/// </summary>
		public override string Author { get { return "sakura"; } }

		/// <summary>
		/// プラグインの情報へのURIを取得します。
		/// </summary>
		public override string InfoLink { get { return ""; } }

		/// <summary>
		/// プラグインの説明を取得します。
		/// </summary>
		public override string Description { get { return "連番イメージをビデオとして読み込みます。"; } }

		/// <summary>
		/// プラグインに対応している形式を取得します。
		/// </summary>
		public override string CorrespondingType { get { return "イメージ(*.bmp,*.gif,*.jpg,*.png,*.tiff)|*.bmp;*.gif;*.jpg;*.png;*.tiff|ビットマップ(*.bmp)|*.bmp|JPEG(*.jpg)|*.jpg|GIF(*.gif)|*.gif|PNG(*.png)|*.png|TIFF(*.tiff)|*.tiff"; } }

		/// <summary>
		/// 読み込むメディアのファイル名を取得します。
		/// </summary>
		public override string FileName { get { return f; } }

		/// <summary>
		/// 内包クラスごとのコードを取得します。内部識別のために用いられます。
		/// </summary>
		public override int ChildCode { get { return 0; } }

		/// <summary>
		/// 拡張子を含まない、読み込むメディアのファイル名を取得します。
		/// </summary>
		public override string MediaName { get { return Path.GetFileNameWithoutExtension(f).TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9'); } }

		/// <summary>
		/// 映像を出力できるかどうかを示す値を取得します。
		/// </summary>
		public override bool HaveVideo { get { return true; } }

		/// <summary>
		/// 音声を出力できるかどうかを示す値を取得します。
		/// </summary>
		public override bool HaveAudio { get { return false; } }

		/// <summary>
		/// イメージを出力できるかどうかを示す値を取得します。
		/// </summary>
		public override bool IsImage { get { return false; } }

		/// <summary>
		/// この入力に含まれるメディアの長さを秒数で取得します。長さがない場合は0を返します。
		/// </summary>
		public override double Length { get { return length; } }

		/// <summary>
		/// <see cref="InputBase"/>の親クラスを取得します。
		/// </summary>
		public override InputBase Parent { get { return this; } }

		/// <summary>
		/// 初期化します。
		/// </summary>
		public override void Initialize() { }

		/// <summary>
		/// ファイルを読み込みます。
		/// </summary>
		/// <param name="file">メディアのパス。</param>
		/// <returns>成功すれば true、失敗すれば false。</returns>
		public override bool Load(string file) {
			// Stored before any check, so FileName reports the argument even when Load returns
			// false.
			f= file;

			string name = Path.GetFileNameWithoutExtension(file);
			int i = 0;
			List<string> lst = new List<string>();
			// Counts the trailing digits of the name: for shot0097 the loop stops at 't' with i =
			// 4, and an all-digit name counts every character.
			for(; i < name.Length && Char.IsDigit(name[name.Length - 1 - i]); i++);

			// A name with no trailing number is rejected as a sequence.
			if(i <= 0) return false;

			int digit = 0;
			// Parsing fails when the digit run is too long for an int, which also rejects the
			// file.
			if(!int.TryParse(name.Substring(name.Length - i, i), out digit)) return false;

			count = digit;

			// Builds a composite format pattern such as dir\shot{0}.png; braces already in the
			// directory, prefix or extension are doubled so String.Format keeps them literal
			// instead of reading them as placeholders.
			name = Path.Combine(Path.GetDirectoryName(file).Replace("{", "{{").Replace("}", "}}"), name.Substring(0,name.Length-i).Replace("{", "{{").Replace("}", "}}")+"{0}"+Path.GetExtension(file).Replace("{", "{{").Replace("}", "}}"));
			// Pads the number to the original width with the d format (97 with i = 4 gives 0097)
			// and walks upward until a file is missing, so lower numbers and anything after a gap
			// are left out; past the width, e.g. 10000, the name simply grows a digit.
			while(File.Exists(String.Format(name, count.ToString("d" + i)))) {
				lst.Add(String.Format(name, count.ToString("d" + i)));
				count++;
			}

			if(lst.Count <= 0) return false;

			// count changes meaning here, from the starting number to the frame count, and the
			// duration assumes 30 frames per second: 60 files give 2.0 seconds.
			files = lst.ToArray();
			count = files.Length;
			length = (double)files.Length / 30;

			// Requests temporary memory from the cache manager before decoding the selected file.
			CacheManager.Manager.DemandTemporalMemory(1024 * 1600 * 3);
			// Frame size comes from the selected file only; GetImage pads or crops later frames
			// whose size differs.
			using(Bitmap i2 = new Bitmap(file)) {
				s = i2.Size;
			}
			return true;
		}

		/// <summary>
		/// メディアのメタ情報を取得します。
		/// </summary>
		/// <returns>メディア情報。</returns>
		public override MediaInfo GetMedaiInfo() {
			return new MediaInfo(length, 30, true, false, false, s);
		}

		/// <summary>
		/// プラグインに固有のプロパティを取得します。
		/// </summary>
		/// <returns>固有プロパティ。</returns>
		public override PropertyBase[] GetDefaultProperty() { return new PropertyBase[0]; }

		/// <summary>
		/// プラグインに固有のユーザーコントロールを取得します。
		/// </summary>
		/// <returns>固有コントロール。</returns>
		public override PropertyEditControlBase[] GetControl() { return new PropertyEditControlBase[0]; }

		/// <summary>
		/// 指定した時間でのロード済み画像のサイズを取得します。
		/// </summary>
		/// <param name="time">時間。</param>
		/// <param name="composition">レイヤーが属すコンポジション。</param>
		/// <param name="property">クラス固有のプロパティアイテムの一覧。</param>
		/// <returns>指定した時間でのロード済み画像のサイズ。</returns>
		public override RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property) {
			// Bounds round the scaled size up, e.g. 641x481 at ResolutionRate 0.5 gives 321x241,
			// the same size GetImage draws at reduced resolution.
			return new RectangleF(0, 0, ((int)Math.Ceiling(s.Width * composition.ResolutionRate)), ((int)Math.Ceiling(s.Height * composition.ResolutionRate)));
		}

		/// <summary>
		/// 指定した時間での画像を取得します。
		/// </summary>
		/// <param name="time">時間。</param>
		/// <param name="composition">レイヤーが属すコンポジション。</param>
		/// <param name="property">クラス固有のプロパティアイテムの一覧。</param>
		/// <returns>ARGBの順で1バイトずつを1ピクセルとする画像。1ピクセル当たりのバイト数は4で固定されています。</returns>
		public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property) {
			NBitmap nb = null;
			// Converts time to a frame index at 30 fps, so 1.0 s gives frame 30;
			// Util.RoundToEvenInt32 does the rounding.
			int n = Utils.Util.RoundToEvenInt32(time * 30);
			// At or beyond the last frame, the else branch returns an empty bitmap of the scaled
			// size instead of reading a file.
			if(n < count) {
				LockTemporalCache lck = new LockTemporalCache(s.Width * s.Height * 4 * 3);
				using(Bitmap i = new Bitmap(files[n])) {
					// At reduced resolution the whole frame is drawn through a scale transform
					// into a 32bpp ARGB bitmap of the ceiling-rounded size, with nearest-neighbour
					// sampling.
					if(composition.ResolutionRate != 1) {
						using(Bitmap tmp = new Bitmap((int)Math.Ceiling(s.Width * composition.ResolutionRate), (int)Math.Ceiling(s.Height * composition.ResolutionRate), PixelFormat.Format32bppArgb)) {
							// Drawing into the pixel rectangle draws at pixel size instead of
							// rescaling by the file's DPI.
							using(Graphics g = Graphics.FromImage(tmp)) {
								g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
								g.ScaleTransform((float)composition.ResolutionRate, (float)composition.ResolutionRate, System.Drawing.Drawing2D.MatrixOrder.Append);
								g.DrawImage(i, new Rectangle(0, 0, i.Width, i.Height));
							}
							nb = new NBitmap(tmp);
						}
					} else {
						// At full resolution the decoded bitmap is used directly only if it is
						// already 32bpp ARGB and the same size as s; otherwise it is drawn at the
						// top-left of a canvas of size s, so a larger frame is cropped and a
						// smaller one leaves transparent margins.
						if(i.PixelFormat != PixelFormat.Format32bppArgb || s.Width != i.Width || s.Height != i.Height) {
							using(Bitmap tmp = new Bitmap(s.Width, s.Height, PixelFormat.Format32bppArgb)) {
								using(Graphics g = Graphics.FromImage(tmp)) {
									g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
									g.DrawImage(i, new Rectangle(0, 0, i.Width, i.Height));
								}
								nb = new NBitmap(tmp);
							}
						} else {
							nb = new NBitmap(i);
						}
					}
				}
				lck.Unlock();
			} else {
				// The blank bitmap uses floor rounding, whereas GetBounds and the drawn branches
				// use ceiling, so a width of 641 at 0.5 gives 320 here.
				CacheManager.Manager.DemandTemporalMemory((int)Math.Floor(s.Width * composition.ResolutionRate) * (int)Math.Floor(s.Height * composition.ResolutionRate) * 4);
				nb = new NBitmap((int)Math.Floor(s.Width * composition.ResolutionRate), (int)Math.Floor(s.Height * composition.ResolutionRate));
			}
			// Every returned bitmap, blank or decoded, is registered with the cache manager as a
			// weak cache entry sized by its data.
			CacheManager.Manager.AddWeakCache(nb, nb.DataSize);
			return nb;
		}

		/// <summary>
		/// オーディオデータを取得します。
		/// </summary>
		/// <param name="time">開始位置</param>
		/// <param name="length">長さ</param>
		/// <param name="composition">出力側のコンポジション。</param>
		/// <returns>オーディオデータ。音声を出力しないため、空の配列。</returns>
		public override byte[] GetAudio(double time, int length, IComposition composition) { return new byte[0]; }

		/// <summary>
		/// 内包しているクラスを含めた<see cref="InputChild"/>の配列を返します。
		/// </summary>
		/// <returns>内包クラスを含めた<see cref="InputChild"/>の配列。</returns>
		public override InputChild[] GetChildInput() {
			return new InputChild[] { this };
		}

		/// <summary>
		/// クラスが内部で保持しているデータを保存するために使用します。
		/// </summary>
		/// <returns>保存するデータ。</returns>
		public override object SaveInnerData() { return null; }

		/// <summary>
		/// <see cref="SaveInnerData"/>で保存したデータを復元するために使用します。
		/// </summary>
		/// <param name="data">復元するデータ。</param>
		public override void LoadInnerData(object data) { }

		/// <summary>
		/// プラグインが使用するすべてのリソースを解放します。
		/// </summary>
		public override void Dispose() { }

		#endregion
	}
}
