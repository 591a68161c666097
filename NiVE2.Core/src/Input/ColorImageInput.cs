/*
 * Supplies a still image of one solid colour at a fixed pixel size. Color and size come from the
 * second constructor or from LoadInnerData, and both paths call InitializeImage to fill a base
 * bitmap once. GetImage then returns a fresh copy of that bitmap, scaled by the composition's
 * resolution. SaveInnerData and LoadInnerData round-trip just the colour and size through the
 * private ColorImageData holder. The instance acts as its own parent and its own only child.
 */
using System;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Utils;
using NiVE2.Utils.Cache;

namespace NiVE2.Core.Input
{
	/// <summary>
	/// 単色画像ソースです。
	/// </summary>
	public class ColorImageInput : InputChild
	{
		/// <summary>
		/// ColorImageInput の新しいインスタンスを初期化します。
		/// </summary>
		public ColorImageInput()
		{
		}
		/// <summary>
		/// ColorImageInput の新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="color">色</param>
		/// <param name="size">サイズ</param>
		public ColorImageInput(Color color, Size size)
		{
			// Colour and size must be assigned before InitializeImage, because it reads both to
			// size and fill the bitmap.
			this.c = color;
			this.s = size;
			InitializeImage();
		}

		/// <summary>
		/// This is the only state that SaveInnerData writes out; the pixel buffer is rebuilt from
		/// it on load instead of being stored.
		/// </summary>
		[Serializable]
		private class ColorImageData
		{
			public Color Color = new Color();
			public Size Size = new Size();

			public ColorImageData(Color color, Size size)
			{
				this.Color = color;
				this.Size = size;
			}
		}

		/// <summary>
		/// The image and cache stay null until InitializeImage runs, so an instance made with the
		/// parameterless constructor has no bitmap until LoadInnerData is called.
		/// </summary>
		private NBitmap image;
		private CacheDataList cache;
		private Color c = new Color();
		private Size s = new Size();

		/// <summary>
		/// 色を取得します。
		/// </summary>
		public Color Color
		{
			get { return this.c; }
		}

		/// <summary>
		/// サイズを取得します。
		/// </summary>
		public Size Size
		{
			get { return this.s; }
		}

		/// <summary>
		/// Inputが扱うタイプを取得します。
		/// </summary>
		public override string CorrespondingType
		{
			get { return ""; }
		}

		/// <summary>
		/// ファイル名を取得します。
		/// </summary>
		public override string FileName
		{
			// Built from RGB and size only, with alpha left out. For example, pure red at 640x480
			// gives "[255, 0, 0], [640, 480]".
			get { return "[" + c.R + ", " + this.c.G + ", " + this.c.B + "], [" + s.Width + ", " + s.Height + "]"; }
		}

		/// <summary>
		/// このInputが使用するプラグイン名を取得します。
		/// </summary>
		public override string PluginName
		{
			get { return "ColorImage"; }
		}

		/// <summary>
		/// 製作者を取得します。
		/// </summary>
		public override string Author
		{
			get { return "tanaka"; }
		}

		/// <summary>
		/// リンクを取得します。
		/// </summary>
		public override string InfoLink
		{
			get { return ""; }
		}

		/// <summary>
		/// プラグインに関する説明を取得します。
		/// </summary>
		public override string Description
		{
			// カラーイメージ
			get { return "ColorImageInput"; }
		}

		/// <summary>
		/// このInputが作り出す子の番号を取得します。
		/// </summary>
		public override int ChildCode
		{
			// Child code 1 goes with GetChildInput returning this instance as the single child.
			get { return 1; }
		}

		/// <summary>
		/// メディア名を取得します。
		/// </summary>
		public override string MediaName
		{
			get { return this.FileName; }
		}

		/// <summary>
		/// メディアがビデオを持っているかを示す値を取得します。
		/// </summary>
		public override bool HaveVideo
		{
			get { return false; }
		}

		/// <summary>
		/// メディアがオーディオを持っているかを示す値を取得します。
		/// </summary>
		public override bool HaveAudio
		{
			get { return false; }
		}

		/// <summary>
		/// メディアが画像かを示す値を取得します。
		/// </summary>
		public override bool IsImage
		{
			get { return true; }
		}

		/// <summary>
		/// この入力が作り出すレイヤーの長さを取得します。
		/// </summary>
		public override double Length
		{
			get { return 0; }
		}

        public override InputBase Parent
        {
            // Returns itself because this one object is both the InputBase and its only
            // InputChild.
            get { return this; }
        }

		/// <summary>
		/// プラグインを初期化します。
		/// </summary>
		public override void Initialize()
		{

		}

		/// <summary>
		/// メディアを読み込みます。
		/// </summary>
		/// <param name="file">読み込むファイル名</param>
		/// <returns>メディアの読み込みに成功したかを示す値</returns>
		public override bool Load(string file)
		{
			// 読み込む必要ない
			return true;
		}

		/// <summary>
		/// メディアの情報を取得します。
		/// </summary>
		/// <returns>メディアの情報</returns>
		public override MediaInfo GetMedaiInfo()
		{
			return new MediaInfo(0, 1, false, false, true, this.s);
		}

		/// <summary>
		/// このプラグインで使われるプロパティの雛形を取得します。
		/// </summary>
		/// <returns>プロパティの雛形</returns>
		public override PropertyBase[] GetDefaultProperty()
		{
            // 設定できるプロパティはありません
			return new PropertyBase[0];
		}

		/// <summary>
		/// このプラグインで使われるプロパティのコントロールを取得します。
		/// </summary>
		/// <returns>プロパティのコントロール</returns>
		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[0];
		}

		/// <summary>
		/// このプラグインが作り出す子プラグインを取得します。
		/// </summary>
		/// <returns>プラグインの子</returns>
		public override InputChild[] GetChildInput()
		{
			// このInputが出す子プラグイン
			return new InputChild[] { this };
		}

		/// <summary>
		/// Inputの情報を取得します。
		/// </summary>
		/// <returns>Inputの情報</returns>
		public override object SaveInnerData()
		{
            return new ColorImageData(this.c, this.s);
		}

		/// <summary>
		/// Inputの情報を設定します。
		/// </summary>
		/// <param name="data">情報</param>
		public override void LoadInnerData(object data)
		{
            // The cast throws unless data is the ColorImageData that SaveInnerData produced. The
            // stored colour and size then rebuild the filled bitmap.
            ColorImageData d = (ColorImageData)data;
            this.c = d.Color;
            this.s = d.Size;

            InitializeImage();
		}

		/// <summary>
		/// 指定された時間での境界ボックスを取得します。
		/// </summary>
		/// <param name="time">時間</param>
		/// <param name="composition">コンポジションのプロパティ</param>
		/// <returns>境界ボックス</returns>
		public override RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
		{
            // Bounds start at the origin, with each side scaled and rounded up. For example,
            // 101x51 at rate 0.5 gives 50.5→51 and 25.5→26, so 51x26.
            return new RectangleF(new PointF(), new Size((int)Math.Ceiling(this.s.Width * composition.ResolutionRate), (int)Math.Ceiling(this.s.Height * composition.ResolutionRate)));
		}

		/// <summary>
		/// 指定された時間での画像を取得します。
		/// </summary>
		/// <param name="time">時間</param>
		/// <param name="composition">コンポジションのプロパティ</param>
		/// <returns>画像</returns>
		public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
		{
			// Memory is reserved for the full unscaled image before copying. The copy is then
			// registered as a weak cache entry, and the caller gets a new bitmap each call while
			// the base image stays unchanged.
			CacheManager.Manager.DemandTemporalMemory(this.image.DataSize);
			// This uses the same ceiling-rounded dimensions as GetBounds, so the returned image
			// matches the reported bounds.
			NBitmap newImage = this.image.Copy((int)Math.Ceiling(this.s.Width * composition.ResolutionRate), (int)Math.Ceiling(this.s.Height * composition.ResolutionRate));
			CacheManager.Manager.AddWeakCache(newImage, newImage.DataSize);
			return newImage;
		}

		/// <summary>
		/// 指定された時間での音声を取得します。
		/// </summary>
		/// <param name="time">時間</param>
		/// <param name="length">長さ</param>
		/// <param name="composition">コンポジションのプロパティ</param>
		/// <returns>音声</returns>
		public override byte[] GetAudio(double time, int length, IComposition composition)
		{
            // HaveAudio is false, so this input has no audio to return and any request throws.
            throw new NotSupportedException();
		}

		#region IDisposable メンバ

		/// <summary>
		/// プラグインで使用している全てのメモリを開放します。
		/// </summary>
		public override void Dispose()
        {
			// The cache is created together with the image in InitializeImage, so checking the
			// image alone covers both.
			if (this.image != null)
			{
				this.image.Dispose();
				this.cache.Dispose();
			}
		}

        #endregion

        private void InitializeImage()
        {
            this.cache = new CacheDataList();
            // Four bytes per pixel, one per channel; for example, 640x480 reserves 1,228,800
            // bytes.
            CacheManager.Manager.DemandTemporalMemory(this.s.Width * this.s.Height * 4);
            this.image = new NBitmap(this.s.Width, this.s.Height);
            CacheData cache = new CacheData(this.image);
            // The base bitmap is held in a locked entry owned by this input's cache list, since
            // GetImage copies from it on every call.
            cache.LockData();
            this.cache.AddCache(cache);

            byte b = this.c.B;
            byte g = this.c.G;
            byte r = this.c.R;
            byte a = this.c.A;

            byte[] img = this.image.GetData();
            // Each pixel is written in B, G, R, A byte order. For example, red with alpha 128
            // becomes the bytes 0, 0, 255, 128.
            for (int i = 0; i < img.Length; i += 4)
            {
                img[i] = b;
                img[i + 1] = g;
                img[i + 2] = r;
                img[i + 3] = a;
            }
        }
	}
}
