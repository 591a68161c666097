/*
 * Stands in for an input whose source file cannot be found, so a project can still open and render
 * without it. Plugin metadata comes from Project.InputInfo when the saved plugin is still loaded,
 * and from fixed fallback text otherwise. Initialize must run before GetImage, because it creates
 * the font and string format that the drawing uses. Video requests return a blue gradient frame
 * sized to the composition, showing "File Not Found" and the file name. Audio requests return
 * zero-filled buffers, and both results are registered with CacheManager as weak cache entries.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Drawing.Drawing2D;

using NiVE2.Plugin.Interface;

using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Drawing;
using NiVE2.Data.Project;

namespace NiVE2.Core.Input {
	/// <summary>
	/// ファイルが存在しないファイル
	/// </summary>
	public class UnknownFileInput : InputChild {
		/// <summary>
		/// The saved entry this placeholder represents; its PluginName keys the metadata lookups,
		/// and its FileName and InnerData are reported back unchanged.
		/// </summary>
		private InputData	inputData;
		private int			code;
		private bool		video;
		private bool		audio;
		private bool		image;

		/// <summary>
		/// Set only by Initialize when video or image is true; otherwise both stay null, which is
		/// why Dispose checks them.
		/// </summary>
		private StringFormat	format;
		private Font			font;
		

		internal UnknownFileInput(InputData data, int childCode, bool haveVideo, bool haveAudio, bool isImage) {
			inputData	= data;
			code		= childCode;
			video		= haveVideo;
			audio		= haveAudio;
			image		= isImage;
		}

		#region property


		public override string PluginName {
			get { 
				// Project.InputInfo holds metadata captured by Project's static plugin scan, keyed
				// by the plugin type's full name; when that plugin is not loaded, the raw key
				// itself is shown as the name.
				if(Project.InputInfo.ContainsKey(inputData.PluginName)) {
					return Project.InputInfo[inputData.PluginName].PluginName;
				}
				
				return inputData.PluginName;
			}
		}

		public override string Author {
			get { 
				if(Project.InputInfo.ContainsKey(inputData.PluginName)) {
					return Project.InputInfo[inputData.PluginName].Author;
				}

				return "UnknownFile";
			}
		}

		public override string InfoLink {
			get {
				if(Project.InputInfo.ContainsKey(inputData.PluginName)) {
					return Project.InputInfo[inputData.PluginName].InfoLink;
				}

				return "";
			}
		}

		public override string Description {
			get {
				if(Project.InputInfo.ContainsKey(inputData.PluginName)) {
					return Project.InputInfo[inputData.PluginName].Description;
				}

				return "UnknownFile";
			}
		}

		public override string CorrespondingType {
			get { return ""; }
		}

		public override string FileName {
			get { return inputData.FileName; }
		}

		public override int ChildCode {
			get { return code; }
		}

		public override string MediaName {
			get { return Path.GetFileNameWithoutExtension(inputData.FileName); }
		}

		public override bool HaveVideo {
			get { return video; }
		}

		public override bool HaveAudio {
			get { return audio; }
		}

		public override bool IsImage {
			get { return image; }
		}

		/// <summary>
		/// Returns 1 whether or not image is set.
		/// </summary>
		public override double Length {
			get { 
				if(image) {
					return 1;
				}
				return 1d;
			}
		}

		public override InputBase Parent {
			// The placeholder is its own parent and, through GetChildInput, its only child, so
			// callers that walk parent and child inputs find a single node.
			get { return this; }
		}


		public string	PluginTypeName {
			get { return inputData.PluginName; }
		}

		#endregion

		#region member

		/// <summary>
		/// 初期化
		/// </summary>
		public override void Initialize() {
			if(video || image) {
				// LineLimit lays out only lines that fit completely inside the layout rectangle,
				// so a long file name is cut at a line boundary rather than shown half-clipped.
				format	= new StringFormat(StringFormatFlags.LineLimit);
				format.Trimming	= StringTrimming.None;
				font	= new Font("MS UI Gothic", 24, FontStyle.Regular, GraphicsUnit.Point, 128);
			}
		}

		public override bool Load(string file) {
			return true;
		}

		public override InputChild[] GetChildInput() {
			return new InputChild[] { this };
		}

		/// <summary>
		/// Hands back the stored inner data unchanged so that saving keeps the missing plugin's
		/// data; LoadInnerData ignores what it is given.
		/// </summary>
		public override object SaveInnerData() {
			return inputData.InnerData;
		}

		public override void LoadInnerData(object data) {
		}

		public override MediaInfo GetMedaiInfo() {
			// Image inputs report (0, 0) and others (1, 30); both report a 1×1 size, the same
			// flags given to the constructor.
			if(image) {
				return new MediaInfo(0, 0, video, audio, image, new System.Drawing.Size(1, 1));
			}

			return new MediaInfo(1, 30, video, audio, image, new System.Drawing.Size(1, 1));
		}

		/// <summary>
		/// プラグインとしての既定のプロパティ
		/// </summary>
		/// <returns>プロパティ郡</returns>
		public override PropertyBase[] GetDefaultProperty() {
			return new PropertyBase[0];
		}

		public override PropertyEditControlBase[] GetControl() {
			return new PropertyEditControlBase[0];
		}

		/// <summary>
		/// プラグインが映像を返すとき、映像出力範囲が外部の広がりを持つ場合、
		/// 本来必要とされる範囲を返す。
		/// 一見返したものがわかり難い場合でも、保持プロパティからどのように
		/// 描画を変更するか推測出来るようなものであること。
		/// 描画状態が変わらない場合はnullを返すもの。
		/// </summary>
		/// <param name="prop">プロパティ</param>
		/// <returns>描画範囲の変更がある場合はその計算済み矩形</returns>
		public override RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property) {
			// Covers the whole composition at the current resolution without rounding; for a width
			// of 1001 at rate 0.5 this gives 500.5, while GetImage rounds the same width up to
			// 501.
			return new RectangleF(0, 0, composition.Size.Width * (float)composition.ResolutionRate, composition.Size.Height * (float)composition.ResolutionRate);
		}

		/// <summary>
		/// 映像を返す。
		/// このメソッドで返されたNBitmapは通常キャッシュする。
		/// 返却時、保持していたNBitmapをDisposeするかの判断は使用側が行うためDisposeしない。
		/// </summary>
		/// <param name="renderTime">描画を行う時間</param>
		/// <returns>描画結果のビットマップ</returns>
		public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property) {
			NBitmap			nb	= null;

			Size	size	= composition.Size;
			// Scales the composition size by the resolution rate and rounds up; for example,
			// 1920×1080 at rate 0.5 gives 960×540, and 1001 at 0.5 gives 501.
			size			= new Size((int)System.Math.Ceiling(size.Width * composition.ResolutionRate), (int)System.Math.Ceiling(size.Height * composition.ResolutionRate));
	
			// Reserves twice the 4-byte-per-pixel size of the frame while the bitmap and the
			// NBitmap are built; for 960×540 that is 4,147,200 bytes.
			LockTemporalCache	cache	= new LockTemporalCache(size.Width * size.Height * 4 * 2);
			cache.Lock();

			using(Bitmap bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb)) {
				using(Graphics g = Graphics.FromImage(bmp)) {
					LinearGradientBrush	brush	= new LinearGradientBrush(new Rectangle(new Point(), size), Color.Blue, Color.DodgerBlue, LinearGradientMode.ForwardDiagonal);
					try {
						g.TextRenderingHint	= TextRenderingHint.AntiAlias;
						g.SmoothingMode		= SmoothingMode.HighQuality;
						g.PixelOffsetMode	= PixelOffsetMode.HighQuality;
						g.FillRectangle(brush, new Rectangle(new Point(), size));
						// Both transforms use Append, so the 20,50 offset is applied first and
						// then scaled; at rate 0.5 the text starts at pixel (10, 25).
						g.TranslateTransform(20, 50, MatrixOrder.Append);
						g.ScaleTransform((float)composition.ResolutionRate, (float)composition.ResolutionRate, MatrixOrder.Append);
						// The layout box is measured in unscaled units to match the scale
						// transform; for a width of 960 at rate 0.5 it is 960/0.5 − 20 = 1900
						// wide, so the text wraps as it would at full size.
						g.DrawString("File Not Found:\r\n" + Path.GetFileName(inputData.FileName), font, Brushes.White, new RectangleF(0, 0, size.Width / (float)composition.ResolutionRate - 20, size.Height / (float)composition.ResolutionRate - 50), format);
					} finally {
						if(brush != null) brush.Dispose();
					}
				}

				// The NBitmap is built before the using block disposes bmp.
				nb	= new NBitmap(bmp);
			}

			cache.Unlock();

			CacheManager.Manager.AddWeakCache(nb, nb.DataSize);

			return nb;
		}


		/// <summary>
		/// 音声を返す。
		/// このメソッドで返されたバイト配列は通常キャッシュする。
		/// </summary>
		/// <param name="renderTime">音声を描画する時間</param>
		/// <returns>音声のバイト配列</returns>
		public override byte[] GetAudio(double time, int length, IComposition composition) {
			//0を埋めておく
			CacheManager.Manager.DemandTemporalMemory(length * ReferenceData.WaveFormat.nBlockAlign);

			// A new byte array is zero-filled, which is silence; the size is samples times block
			// align, so 1000 samples with a block align of 4 gives 4000 bytes.
			byte[]	data	= new byte[length * ReferenceData.WaveFormat.nBlockAlign];

			CacheManager.Manager.AddWeakCache(data, data.Length);

			return data;
		}
		#endregion

		#region IDisposable メンバ

		public override void Dispose() {
			// Null checks are needed because Initialize creates these objects only for video or
			// image inputs.
			if(format != null) format.Dispose();
			if(font != null) font.Dispose();

		}

		#endregion
	}
}
