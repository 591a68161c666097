/*
 * Reads frames from a multi-frame GDI+ bitmap as a fixed 30 frames-per-second sequence. The
 * constructor counts frames on the first frame dimension and keeps the bitmap, plus a 32bpp ARGB
 * canvas when the source uses another format, locked in a cache list. GetFrame turns a time into a
 * frame index, selects that frame on the shared bitmap and wraps it, or the canvas it was drawn
 * into, as an NBitmap, giving a new blank bitmap for out-of-range times.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using NiVE2.Drawing;

using NiVE2.Utils;
using NiVE2.Utils.Cache;

namespace NiVE2.PresetPlugin.Utils {
	class AnimatableImageReader : IDisposable {
		int count;
		double length;
		Bitmap img;
		Bitmap canvas;
		FrameDimension dim;
		CacheDataList cache;

		public AnimatableImageReader(Bitmap image) {
			this.img = image;
			dim = new FrameDimension(image.FrameDimensionsList[0]);
			count = image.GetFrameCount(dim);
			// Duration at 30 frames per second: 45 frames give 1.5 seconds.
			length = (double)count / 30d;
			img.SelectActiveFrame(dim, 0);

			cache = new CacheDataList();
			CacheData data = new CacheData(new BitmapCacheData(image));
			data.LockData();
			cache.AddCache(data);

			if (image.PixelFormat != PixelFormat.Format32bppArgb) {
				canvas = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
				data = new CacheData(new BitmapCacheData(canvas));
				data.LockData();
				cache.AddCache(data);
			}
		}

		public double Length {
			get {
				return length;
			}
		}

		public MediaInfo GetMadiaInfo() {
			return new MediaInfo(length, 30d, true, false, false, img.Size);
		}

		public NBitmap GetFrame(double time) {
			// Rounds half to even: 0.5 s gives frame 15, while 1/60 s gives 0.5 and rounds to 0.
			int t = Util.RoundToEvenInt32(time * 30d);
			NBitmap ret = null;
			CacheManager.Manager.DemandTemporalMemory(img.Width * img.Height * 4);
			if (t > -1 && t < count) {
				img.SelectActiveFrame(dim, t);
				if (canvas != null) {
					// Drawing into the pixel rectangle keeps the frame pixel-for-pixel; a DPI
					// difference would make GDI+ scale an unscaled draw.
					using (Graphics g = Graphics.FromImage(canvas)) {
						g.InterpolationMode = InterpolationMode.NearestNeighbor;
						g.Clear(Color.Transparent);
						g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height));
					}
					ret = new NBitmap(canvas);
				} else {
					ret = new NBitmap(img);
				}
			} else {
				ret = new NBitmap(img.Width, img.Height);
			}
			CacheManager.Manager.AddWeakCache(ret, ret.DataSize);
			return ret;
		}

		public void Dispose() {
			if (img != null) img.Dispose();
			if (canvas != null) canvas.Dispose();
			if (cache != null) cache.Dispose();
		}
	}
}
