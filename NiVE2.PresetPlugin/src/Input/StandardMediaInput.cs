/*
 * Opens one media file as a single input: still images, multi-frame images, DirectShow video and
 * audio, and NVV files each get their own reader field, and Load decides which one, or which pair
 * for video with sound, is filled. The other members dispatch on whichever field is non-null,
 * mostly in the order image, animated image, NVV, video, audio, so normally one source answers
 * each request. Initialize must run first, because it creates the lock object that guards every
 * decoder read and takes the reference wave format used to convert audio. Dispose releases every
 * reader that was created.
 */
using System;

using System.Drawing;
using System.Windows.Forms;

using System.IO;

using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Utils;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Utils.Cache;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Input {
	public class StandardMediaInput : InputChild {

		/// <summary>
		/// Set by Load before any loader runs, so it keeps the file name even when loading fails.
		/// </summary>
		string path = "";

		/// <summary>
		/// These lists are searched by plain, case-sensitive substring matching in Load, so an
		/// extension such as ".JPG" matches none of them and falls through to the branch that tries
		/// every loader.
		/// </summary>
		string imageExtention = "*.bmp;*.gif;*.jpg;*.png;*.tiff;*.emf";
		string videoExtention = "*.avi;*.wmv;*.mpg";
		string audioExtention = "*.wav;*.mp3;*.wma";
		

		public override string PluginName {
			get { return "StandardMediaInput"; }
		}

		public override string Author {
			get { return "Example Author"; }
		}

		public override string InfoLink {
			get { return ""; }
		}

		public override string Description {
			get { return "標準の入力プラグインです。"; }
		}

		public override string CorrespondingType {
			get { return "サポートされたメディア(*.avi,*.wmv,*.mpg,*.nvv,*.wav,*.mp3,*.wma,*.bmp,*.gif,*.jpg,*.png,*.tiff,*.emf)|*.avi;*.wmv;*.mpg;*.nvv;*.wav;*.mp3;*.wma;*.bmp;*.gif;*.jpg;*.png;*.tiff;*.emf|ビデオ(*.avi,*.wmv,*.mpg,*.nvv)|*.avi;*.wmv;*.mpg;*.nvv|オーディオ(*.wav,*.mp3,*.wma)|*.wav;*.mp3;*.wma|イメージ(*.bmp,*.gif,*.jpg,*.png,*.tiff,*.emf)|*.bmp;*.gif;*.jpg;*.png;*.tiff;*.emf|AVI(*.avi)|*.avi|WMV(*.wmv)|*.wmv|MPEG(*.mpg)|*.mpg|NiVE Video File(.nvv)|*.nvv|Wave(*.wav)|*.wav|WMA(*.wma)|*.wma|MP3(*.mp3)|*.mp3|ビットマップ(*.bmp)|*.bmp|GIF(*.gif)|*.gif|JPEG(*.jpg)|*.jpg|PNG(*.png)|*.png|TIFF(*.tiff)|*.tiff|拡張メタファイル(*.emf)|*.emf|すべてのファイル(*.*)|*.*"; }
		}

		public override string FileName { get { return path; } }

		public override bool LoadSettingPrevLoad { get { return true; } }

		public override int ChildCode { get { return 0; } }

		public override string MediaName { get { return System.IO.Path.GetFileNameWithoutExtension(path); } }

		/// <summary>
		/// The animated-image reader counts as video here, while a single still image reports
		/// through IsImage instead; video with sound fills both videoManager and audioManager.
		/// </summary>
		public override bool HaveVideo { get { return videoManager != null || nvvReader != null || aniImgReader != null; } }
		public override bool HaveAudio { get { return audioManager != null || (nvvReader != null && nvvReader.HaveAudio); } }

		public override bool IsImage { get { return image != null; } }

		/// <summary>
		/// A still image has length 0; otherwise the first loaded reader in this order supplies the
		/// length.
		/// </summary>
		public override double Length {
			get {
				if (image != null) {
					return 0;
				} else if (aniImgReader != null) {
					return aniImgReader.Length;
				} else if (nvvReader != null) {
					return nvvReader.Length;
				} else if (videoManager != null) {
					return videoManager.Length;
				} else if (audioManager != null) {
					return audioManager.Length;
				} else {
					return 0;
				}
			}
		}

		public override InputBase Parent { get { return this; } }

		object sync;

		public override void Initialize() {
			this.sync = new object();
			// GetAudio later sizes its buffers from this format's nSamplesPerSec and nBlockAlign.
			this.reference = ReferenceData.WaveFormat;
		}

		/// <summary>
		/// A missing file returns false without changing path; otherwise path is set first and the
		/// result is that of the chosen loader.
		/// </summary>
		public override bool Load(string file) {
			if (System.IO.File.Exists(file)) {
				string ex = System.IO.Path.GetExtension(file);
				path = file;
				if (imageExtention.Contains(ex)) {
					return this.LoadImage(file);
				} else if (videoExtention.Contains(ex) || audioExtention.Contains(ex)) {
					return this.LoadDirectShowMedia(file);
				} else if ("*.nvv".Contains(ex)) {
					return this.LoadNvv(file);
				} else {
					// 区別が付かない場合、読み取れる物を全て取得
					return LoadImage(file) || LoadDirectShowMedia(file) || LoadNvv(file);
				}
			} else {
				return false;
			}
		}
		public override InputChild[] GetChildInput() {
			return new InputChild[] { this };
		}

		/// <summary>
		/// The ARGB choice only concerns DirectShow video, so nothing is saved for other media.
		/// </summary>
		public override object SaveInnerData() {
			if (videoManager != null) {
				return argbMode;
			} else {
				return null;
			}
		}
		/// <summary>
		/// Setting setArgbMode makes LoadDirectShowMedia apply the stored choice instead of asking
		/// the user, provided this runs before Load.
		/// </summary>
		public override void LoadInnerData(object data) {
			if (data != null) {
				argbMode = (bool)data;
				setArgbMode = true;
			}
		}

		/// <summary>
		/// Unlike Length, video is checked before the animated image here; audio-only media get
		/// zero frame rate and an empty size.
		/// </summary>
		public override MediaInfo GetMedaiInfo() {
			if (image != null) {
				return new MediaInfo(0, 0, false, false, true, image.Size);
			} else if (nvvReader != null) {
				return nvvReader.GetMediaInfo();
			} else if (videoManager != null) {
				return new MediaInfo(videoManager.Length, videoManager.FrameRate, true, audioManager != null, false, videoManager.VideoSize);
			} else if (aniImgReader != null) {
				return aniImgReader.GetMadiaInfo();
			} else {
				return new MediaInfo(audioManager.Length, 0, false, true, false, new Size(0,0));
			}
		}

		WAVEFORMATEX reference = new WAVEFORMATEX();

		Size size = new Size(0, 0);


		public override PropertyBase[] GetDefaultProperty() {
			return new PropertyBase[0];
		}

		public override PropertyEditControlBase[] GetControl() {
			return new PropertyEditControlBase[0];
		}

		/// <summary>
		/// size is set only by the still image, video and NVV loaders, so audio-only media and
		/// animated images get a 1x1 rectangle; otherwise the size is scaled by the resolution rate
		/// and rounded up, e.g. 1920x1080 at rate 0.5 gives 960x540.
		/// </summary>
		public override RectangleF GetBounds(double time, IComposition composition, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property) {
			if (size.Height > 0 && size.Width > 0) {
				return new RectangleF(0, 0, Util.Ceiling(size.Width * composition.ResolutionRate), Util.Ceiling(size.Height * composition.ResolutionRate));
			} else {
				return new RectangleF(0, 0, 1, 1);
			}
		}

		/// <summary>
		/// Fetches a frame from the loaded source at full size and, when the resolution rate is not
		/// 1, redraws it scaled into a new bitmap.
		/// </summary>
		public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property) {
			NBitmap img = null;
			if (image != null) {
				// Every new bitmap follows this pattern: memory is demanded first at 4 bytes per
				// pixel, and the result is registered as a weak cache entry afterwards.
				CacheManager.Manager.DemandTemporalMemory(size.Width * size.Height * 4);
				// Working on a copy keeps the stored image alive, since the scaling step below
				// disposes img.
				img = image.Copy();
				CacheManager.Manager.AddWeakCache(img, img.DataSize);
			} else if (nvvReader != null) {
				lock (sync) {
					img = nvvReader.GetFrame(time);
				}
			} else if (videoManager != null) {
				// Times at or past the end of the video get an empty bitmap already at the scaled
				// size, returned early so it is not scaled a second time.
				if (time < videoManager.Length) {
					lock (sync) {
						img = videoManager.GetImage(time);
					}
				} else {
					int width = Util.Ceiling(size.Width * composition.ResolutionRate);
					int height = Util.Ceiling(size.Height * composition.ResolutionRate);
					CacheManager.Manager.DemandTemporalMemory(width * height * 4);
					img = new NBitmap(width, height);
					CacheManager.Manager.AddWeakCache(img, img.DataSize);
					return img;
				}
			} else if (aniImgReader != null) {
				lock (sync) {
					img = aniImgReader.GetFrame(time);
				}
			} else {
				// With no picture source at all, a 1x1 bitmap is returned.
				return new NBitmap(1, 1);
			}
			

			if (composition.ResolutionRate != 1.0) {
				int width = (int)Math.Ceiling(img.Width * composition.ResolutionRate);
				int height = (int)Math.Ceiling(img.Height * composition.ResolutionRate);
				CacheManager.Manager.DemandTemporalMemory(width * height * 4);
				NBitmap n = new NBitmap(width, height);
				CacheManager.Manager.AddWeakCache(n, n.DataSize);
				BlendableGraphics g = new BlendableGraphics(n);
				Matrix3D matrix = new Matrix3D();
				
				// Replace mode writes the scaled pixels over the new target instead of mixing with
				// it.
				g.BlendMethod = 1; // Replace
				matrix.Scale((float)composition.ResolutionRate, (float)composition.ResolutionRate);
				g.Interpolation = true;

				g.Transform = matrix;

				g.DrawImage(img, new PointF(0f, 0f));
				// The full-size frame is released once the scaled one exists.
				img.Dispose();
				img = n;
			}
			return img;
		}


		/// <summary>
		/// setArgbMode records that argbMode already holds a decision, whether from saved data or
		/// from the user's answer.
		/// </summary>
		bool setArgbMode = false;
		bool argbMode = false;

		NBitmap image = null;
		DirectShowManager videoManager = null;
		DirectShowManager audioManager = null;
		NVVReader nvvReader = null;
		AnimatableImageReader aniImgReader = null;

		/// <summary>
		/// NVV audio is returned as the reader gives it. DirectShow audio is read at the source
		/// rate and converted to 16-bit stereo only when channels, rate or bit depth differ from
		/// ReferenceData.WaveFormat; with no audio, a zero-filled buffer of length reference blocks
		/// is returned.
		/// </summary>
		public override byte[] GetAudio(double time, int length, IComposition composition) {
			if (nvvReader != null) {
				lock (sync) {
					return nvvReader.GetAudio(time, length);
				}
			} else {
				if (audioManager != null) {
					WAVEFORMATEX info = audioManager.AudioInfo;
					// Source samples covering the requested span: e.g. 1000 reference samples from
					// a source at half the reference rate gives 500; rounding up keeps the read
					// from coming up short.
					int elength = Util.Ceiling(info.nSamplesPerSec * ((double)length / reference.nSamplesPerSec));
					byte[] ret = null;
					lock (sync) {
						// The byte count is samples times the source block size.
						ret = audioManager.GetAudio(time, elength * info.nBlockAlign);
					}
					if (info.nChannels != ReferenceData.WaveFormat.nChannels ||
						info.nSamplesPerSec != ReferenceData.WaveFormat.nSamplesPerSec ||
						info.wBitsPerSample != ReferenceData.WaveFormat.wBitsPerSample) {
						// 書式が標準と違っていた場合の補正
						CacheManager.Manager.DemandTemporalMemory(elength * 4);
						// One 16-bit value per source sample per channel; mono input is written
						// into both.
						short[] left = new short[elength];
						short[] right = new short[elength];
						CacheManager.Manager.AddWeakCache(left, left.Length * sizeof(short));
						CacheManager.Manager.AddWeakCache(right, right.Length * sizeof(short));
						if (info.nChannels == 1) {
							if (info.wBitsPerSample == 8) {
								for (int i = 0, j = 0; i < left.Length; i++, j++) {
									// An 8-bit sample is unsigned 0..255; it is re-centred
									// and scaled to 16 bits.
									left[i] = right[i] = (short)((ret[j] - 128) << 8);
								}
							} else {
								for (int i = 0, j = 0; i < left.Length; i++, j += 2) {
									// 16-bit samples are little-endian, low byte first.
									left[i] = right[i] = (short)((ret[j + 1] << 8) | ret[j]);
								}
							}
						} else {
							if (info.wBitsPerSample == 8) {
								for (int i = 0, j = 0; i < left.Length; i++, j += 2) {
									left[i] = (short)((ret[j] - 128) << 8);
									right[i] = (short)((ret[j + 1] - 128) << 8);
								}
							} else {
								for (int i = 0, j = 0; i < left.Length; i++, j += 4) {
									left[i] = (short)((ret[j + 1] << 8) | ret[j]);
									right[i] = (short)((ret[j + 3] << 8) | ret[j + 2]);
								}
							}
						}
						// Both channels go with the source rate to ReferenceData.Resampling before
						// packing.
						left = ReferenceData.Resampling(left, (int)info.nSamplesPerSec);
						right = ReferenceData.Resampling(right, (int)info.nSamplesPerSec);

						CacheManager.Manager.DemandTemporalMemory(length * reference.nBlockAlign);
						byte[] tar = new byte[length * reference.nBlockAlign];
						CacheManager.Manager.AddWeakCache(tar, tar.Length);

						// Packs interleaved little-endian 16-bit left and right values, 4 bytes
						// per frame; if the resampled arrays are shorter than tar, the remaining
						// bytes stay zero.
						for (int i = 0, j = 0; j < tar.Length && i < left.Length && i < right.Length; i++, j += 4) {
							tar[j] = (byte)(left[i] & 0xff);
							tar[j + 1] = (byte)(left[i] >> 8);
							tar[j + 2] = (byte)(right[i] & 0xff);
							tar[j + 3] = (byte)(right[i] >> 8);
						}
						return tar;
					} else {
						return ret;
					}
				} else {
					CacheManager.Manager.DemandTemporalMemory(length * reference.nBlockAlign);
					byte[] ret = new byte[length * reference.nBlockAlign];
					CacheManager.Manager.AddWeakCache(ret, ret.Length);
					return ret;
				}
			}
		}

		public override void Dispose() {
			if (image != null) {
				image.Dispose();
			}
			if (videoManager != null) {
				videoManager.Dispose();
			}
			if (audioManager != null) {
				audioManager.Dispose();
			}
			if (nvvReader != null) {
				nvvReader.Dispose();
			}
			if (aniImgReader != null) {
				aniImgReader.Dispose();
			}
		}

		/// <summary>
		/// Demands memory for at least a 1280x960 32-bit image or the file size, whichever is
		/// larger. Multi-frame files go to AnimatableImageReader, single frames are converted to
		/// 32bpp ARGB and stored as image, and any exception returns false.
		/// </summary>
		private bool LoadImage(string file) {
			Bitmap tar = null;
			LockTemporalCache cache = null;
			try {
				System.IO.FileInfo info = new System.IO.FileInfo(file);
				CacheManager.Manager.DemandTemporalMemory(Math.Max(4 * 1280 * 960, info.Length));
				tar = new Bitmap(file);

				if (tar.FrameDimensionsList.Length > 0 && tar.GetFrameCount(new System.Drawing.Imaging.FrameDimension(tar.FrameDimensionsList[0])) > 1) {
					this.aniImgReader = new AnimatableImageReader(tar);
					// Clearing tar hands the bitmap to the reader, so the finally block does not
					// dispose it.
					tar = null;
					return true;
				}

				// Kept locked while the conversion runs, at 8 bytes per pixel.
				cache = new LockTemporalCache(tar.Width * tar.Height * 8);
				cache.Lock();

				if (tar.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb) {
					Bitmap t = new Bitmap(tar.Width, tar.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					// Drawing into the pixel rectangle copies pixels one-to-one whatever the two
					// resolutions are (a new bitmap has none under libgdiplus, so they cannot be matched).
					using (Graphics g = Graphics.FromImage(t)) {
						g.DrawImage(tar, new Rectangle(0, 0, tar.Width, tar.Height));
					}
					tar.Dispose();
					tar = t;
				}

				// size is what GetBounds and GetImage later scale.
				image = new NBitmap(tar);
				size = image.Size;

				tar.Dispose();
				cache.Unlock();

				CacheManager.Manager.AddWeakCache(image, image.DataSize);

				return true;
			} catch {
				try {
					if (this.aniImgReader != null) {
						aniImgReader.Dispose();
					}
				} catch { }
				return false;
			} finally {
				try {
					if (tar != null) {
						tar.Dispose();
					}
					if (cache != null) {
						cache.Unlock();
					}
				} catch { }
			}
		}

		/// <summary>
		/// Opens the file once; if it has video, a second manager is loaded for the sound, so
		/// picture and sound come from separate managers. Audio with more than two channels, more
		/// than 16 bits, or failing audio-only mode is dropped. Returns true if either stream is
		/// usable.
		/// </summary>
		private bool LoadDirectShowMedia(string file) {
			DirectShowManager m = new DirectShowManager();
			try {
				if (m.Load(file, true, true)) {
					if (m.HaveVideo) {
						videoManager = m;
						if (videoManager.HaveAudio) {
							m = new DirectShowManager();
							if (m.Load(file, false, true)) {
								audioManager = m;
								if (audioManager.AudioInfo.nChannels > 2 || audioManager.AudioInfo.wBitsPerSample > 16 || !audioManager.SetAudioOnlyMode()) {
									// 3チャンネル以上または16ビットを超えるものは扱えないので切る
									audioManager.Dispose();
									audioManager = null;
								}
							} else {
								m.Dispose();
							}
						}
						// If video-only mode fails, the file still loads as sound alone when the
						// audio manager survived.
						if (!videoManager.SetVideoOnlyMode()) {
							videoManager.Dispose();
							videoManager = null;
							if (audioManager == null) {
								// 映像も音声も取れなかった場合
								return false;
							}
						} else {
							size = videoManager.VideoSize;
							if (setArgbMode) {
								videoManager.ArgbMode = argbMode;
							} else {
								// Only video the manager flags as possibly ARGB prompts the user;
								// the answer is kept so it is not asked again.
								if (videoManager.PossibilityArgb) {
									argbMode = MessageBox.Show("カラーが32bitのAVIが読み込まれました。これをARGB32bitとして扱いますか?", "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes;
								} else {
									argbMode = false;
								}
								videoManager.ArgbMode = this.argbMode;
								setArgbMode = true;
							}
						}
						return true;
					} else {
						// Without video, the same manager becomes the audio source.
						audioManager = m;
						if (audioManager.AudioInfo.nChannels > 2 || audioManager.AudioInfo.wBitsPerSample > 16 || !audioManager.SetAudioOnlyMode()) {
							// 3チャンネル以上または16ビットを超えるものは扱えないので切る
							audioManager.Dispose();
							return false;
						}
						return true;
					}
				} else {
					m.Dispose();
					return false;
				}
			} catch {
				m.Dispose();
				return false;
			}
		}

		/// <summary>
		/// On failure the reader is disposed and the fields are left unchanged.
		/// </summary>
		private bool LoadNvv(string file) {
			NVVReader reader = new NVVReader();
			if (reader.LoadFile(file)) {
				this.nvvReader = reader;
				this.size = nvvReader.Size;
				return true;
			} else {
				reader.Dispose();
				return false;
			}
		}

	}
}
