/*
 * Renders a time range of a composition frame by frame and saves each frame as a numbered image
 * file. Initialize supplies the composition and SetSetting the file name and range, then
 * StartRendering does all the work, reporting progress and completion through the base class
 * callbacks.
 */
using System;
using System.Drawing;

using NiVE2.Plugin.Interface;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Output {
	public class SequentialImageOutput : OutputBase {

		public override string PluginName { get { return "連番イメージ出力"; } }
		public override string Author { get { return "Example Author"; } }
		public override string InfoLink { get { return ""; } }
		public override string Description { get { return "コンポジションを連番イメージとして書き出します。"; } }

		public override bool CanVideo { get { return true; } }
		public override bool CanAudio { get { return false; } }
		public override bool HaveSettingWindow { get { return false; } }

		public override string CorrespondingType {
			get { return "ビットマップ(*.bmp)|*.bmp|JPEG(*.jpg)|*.jpg|GIF(*.gif)|*.gif|PNG(*.png)|*.png|TIFF(*.tiff)|*.tiff"; }
		}
		public override string DefaultExtension { get { return ".bmp"; } }

		IComposition comp;

		public override void Initialize(IComposition composition) {
			this.comp = composition;
		}

		public override void Setting(IntPtr hwnd) { }

		public override NiVE2.Utils.OutputSetting GetSetting() { return new NiVE2.Utils.OutputSetting(typeof(SequentialImageOutput).FullName, FileName, StartTime, EndTime); }
		public override void SetSetting(NiVE2.Utils.OutputSetting setting) {
			StartTime = setting.StartTime;
			EndTime = setting.EndTime;
			FileName = setting.FileName;
		}

		/// <summary>
		/// The format follows the file's extension by exact lowercase comparison; anything else,
		/// ".jpeg" included, is saved as BMP.
		/// </summary>
		public override void StartRendering() {
			System.Drawing.Imaging.ImageFormat format = null;
			string extention = System.IO.Path.GetExtension(FileName);
			if (".jpg".Equals(extention)) {
				format = System.Drawing.Imaging.ImageFormat.Jpeg;
			} else if (".gif".Equals(extention)) {
				format = System.Drawing.Imaging.ImageFormat.Gif;
			} else if (".png".Equals(extention)) {
				format = System.Drawing.Imaging.ImageFormat.Png;
			} else if (".tiff".Equals(extention)) {
				format = System.Drawing.Imaging.ImageFormat.Tiff;
			} else {
				format = System.Drawing.Imaging.ImageFormat.Bmp;
			}

			// Inserts the frame number between name and extension, e.g. out.png becomes
			// out{0}.png.
			string file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(FileName), System.IO.Path.GetFileNameWithoutExtension(FileName) + "{0}" + System.IO.Path.GetExtension(FileName));
			// Zero-pad width from the frame count: 10 seconds at 30 fps gives 300, log10(300) is
			// about 2.48, rounded up to 3, so files are named out000.png, out001.png and so on.
			string digit = "d" + ((int)Math.Ceiling(Math.Log10(Math.Max(1.0, Math.Ceiling((EndTime - StartTime) * comp.FrameRate))))).ToString();

			double addTime = 1.0 / comp.FrameRate;

			double time = StartTime;

			bool cancel = false;
			bool exceptionOccurred = false;

			LockTemporalCache traceCache = new LockTemporalCache(comp.Size.Width * comp.Size.Height * 4);
			traceCache.Lock();
			try {
				try {
					int count = 0;
					// Time grows by adding one frame period, and rounding to
					// ReferenceData.MinimumTimeDigit keeps the sum's floating-point drift from
					// dropping or adding the last frame; EndTime itself is rendered, and a true
					// result from the progress callback stops the loop.
					while (Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven) <= EndTime && !cancel) {
						NiVE2.Drawing.NBitmap temp = comp.RenderingImage(Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven));
						using (Bitmap b = temp.ToBitmap()) {
							b.Save(String.Format(file, count.ToString(digit)), format);
							cancel = base.OnRenderingProgress(time);
						}
						count++;
						time += addTime;
					}
				} catch {
					// Any exception ends the loop and is reported to OnRenderingComplete as a
					// cancelled render.
					cancel = true;
					exceptionOccurred = true;
				}
			} finally {
				traceCache.Unlock();
			}

			base.OnRenderingComplete(cancel, exceptionOccurred);
		}

		public override void Dispose() {
		}
	}
}
