/*
 * Builds a DirectShow filter graph for one media file and reads video frames or audio blocks from
 * it at given times. Video goes through a sample grabber set to RGB32 and audio through one set to
 * PCM, and each branch ends in a null renderer. Load must run first. Then SetVideoOnlyMode or
 * SetAudioOnlyMode drops the other stream and attaches a sampler, and only after that can GetImage
 * or GetAudio be called. Each fetch seeks with SetTime, runs the graph and waits in WaitToReady
 * until the sampler's SampleComplete handler, or a stall or end-of-stream check, pauses it. The
 * shared lockFlag field keeps seeks and pauses from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;

using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;

using Size		= System.Drawing.Size;
using NBitmap	= NiVE2.Drawing.NBitmap;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	///  DirectShowの各種ファイルのデコード処理等を管理するクラス
	/// </summary>
	internal class DirectShowManager : IDisposable
	{
		/// <summary>
		/// The value named StateIntermediate is counted in WaitToReady. CantCue is accepted by both
		/// GetState and WaitToReady as if the state change had finished.
		/// </summary>
		private const uint StateIntermediate	= 262711u;
		private const uint CantCue				= 262760u;

		/// <summary>
		/// Load sets these when a grabber connected with a usable format. Each Only-mode method
		/// clears the other one, and SetTime picks the video or the audio sampler from video.
		/// </summary>
		private bool video;
		private bool audio;
		/// <summary>
		/// Busy flag around seeks and pauses. SetTime spins while it is set, and the pauses in
		/// WaitToReady and Sampler_SampleComplete are skipped while it is set.
		/// </summary>
		private bool lockFlag;
		/// <summary>
		/// True when positions are in frames (TimeFormat.Frame) rather than 100-ns media time.
		/// SetTime and WaitToReady convert seconds according to it.
		/// </summary>
		private bool supportFrame;
		/// <summary>
		/// Set in Load only for ".avi" files whose relevant input connection is 32 bits per pixel.
		/// ArgbMode can never be true without it.
		/// </summary>
		private bool possibilityArgb;
		private bool argb;
		/// <summary>
		/// rate is frames per second from the video format; length is the duration in seconds from
		/// mediaSeeking.
		/// </summary>
		private double rate;
		private double length;
		private Size size = new Size();
		private VIDEOINFOHEADER videoInfo = new VIDEOINFOHEADER();
		private WAVEFORMATEX audioInfo = new WAVEFORMATEX();
		private Control dummy;
		private IMediaControl mediaControl;
		private IMediaEvent mediaEvent;
		private IMediaSeeking mediaSeeking;
		private IVideoWindow videoWindow;
		private IGraphBuilder graphBuilder;
		private ISampleGrabber videoGrabber;
		private ISampleGrabber audioGrabber;
		private IBaseFilter videoNullRenderer;
		private IBaseFilter audioNullRenderer;
		private IBaseFilter aviDecoder;
		/// <summary>
		/// Created by the Only-mode methods and null until then. GetAudio, GetImage and SetTime
		/// dereference them, so a mode must be chosen first.
		/// </summary>
		private AudioSampler audioSampler;
		private VideoSampler videoSampler;
		/// <summary>
		/// Holds a locked copy of the last frame returned by GetImage, which serves repeated
		/// requests for the same frame.
		/// </summary>
		private CacheDataList cacheList;

		#region Construct

		/// <summary>
		/// 初期化
		/// </summary>
		public DirectShowManager()
		{
			// キャッシュ用
			cacheList = new CacheDataList();

			// 各種インターフェース取得
			graphBuilder		= (IGraphBuilder)Clsid.GetComObjectFromCLSID(Clsid.FilterGraph);

			// If the filter graph cannot be created, every other interface stays null and Load
			// returns false.
			if (graphBuilder != null)
			{
				// These casts query interfaces on the single filter graph object, so all four act
				// on the same graph.
				mediaControl		= (IMediaControl)graphBuilder;
				mediaEvent			= (IMediaEvent)graphBuilder;
				mediaSeeking		= (IMediaSeeking)graphBuilder;
				videoWindow			= (IVideoWindow)graphBuilder;
				// Separate grabber and null renderer instances give video and audio their own
				// branches.
				videoGrabber		= (ISampleGrabber)Clsid.GetComObjectFromCLSID(Clsid.SampleGrabber);
				audioGrabber		= (ISampleGrabber)Clsid.GetComObjectFromCLSID(Clsid.SampleGrabber);
				videoNullRenderer	= (IBaseFilter)Clsid.GetComObjectFromCLSID(Clsid.NullRenderer);
				audioNullRenderer	= (IBaseFilter)Clsid.GetComObjectFromCLSID(Clsid.NullRenderer);

				// メイン画面をオーナーにすると、音が出ないことがあるので、ダミー画面作っておく
				dummy = new Control();
				// Its Handle becomes the video window's owner in Load.
				dummy.Show();
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// 秒毎のフレーム数
		/// </summary>
		public double FrameRate
		{
			get { return rate; }
		}

		/// <summary>
		/// 動画の長さ（単位は秒）
		/// </summary>
		public double Length
		{
			get { return length; }
		}

		/// <summary>
		/// 動画に映像の情報が含まれているか
		/// </summary>
		public bool HaveVideo
		{
			get { return video; }
		}

		/// <summary>
		/// 動画に音声の情報が含まれているか
		/// </summary>
		public bool HaveAudio
		{
			get { return audio; }
		}

		/// <summary>
		/// ImageをARGBモードで返すかどうか
		/// </summary>
		public bool ArgbMode
		{
			get { return argb; }
			// Asking for ARGB on a source that cannot supply it leaves argb false: value true with
			// possibilityArgb false gives false.
			set { argb = value && possibilityArgb; }
		}

		/// <summary>
		/// ARGBの取得が可能かどうか
		/// </summary>
		public bool PossibilityArgb
		{
			get { return possibilityArgb; }
		}

		/// <summary>
		/// 動画の大きさ
		/// </summary>
		public Size VideoSize
		{
			get { return size; }
		}

		/// <summary>
		/// ビデオ情報構造体
		/// </summary>
		public VIDEOINFOHEADER VideoInfo
		{
			get { return videoInfo; }
		}

		/// <summary>
		/// オーディオ情報構造体
		/// </summary>
		public WAVEFORMATEX AudioInfo
		{
			get { return audioInfo; }
		}

		#endregion

		#region Load - ファイルの読み込み

		/// <summary>
		/// 動画の読み込みを行います
		/// </summary>
		/// <param name="file">動画ファイル名</param>
		/// <param name="enableVideo">動画の映像部分情報を取得するかどうか</param>
		/// <param name="enableAudio">動画の音声部分情報を取得するかどうか</param>
		/// <returns>読み込みに成功したかどうか</returns>
		public bool Load(string file, bool enableVideo, bool enableAudio)
		{
			// イベントを受けるウィンドウを指定する
			// dummyをハンドルとすることによって、メインウィンドウで音がならないといった問題を回避（だと思われ）

			// 必要なインターフェースを取得できている
			if ((graphBuilder != null) && (videoGrabber != null))
			{
				// Negative HRESULTs are turned into exceptions by Marshal.ThrowExceptionForHR. Any
				// exception below shows an error box and returns false, leaving the graph as far
				// as it got.
				try
				{
					int hr;

					#region フィルタへのロード

					// フィルタグラフに登録
					hr = (int)graphBuilder.AddFilter((IBaseFilter)videoGrabber, "Video SampleGrabber");

					if (hr < 0)
						Marshal.ThrowExceptionForHR(hr);


					// サンプルグラバに割り当てるのビデオポイントインフォメーションの作成
					PAMMediaType mediaType = new PAMMediaType();

					// The grabber accepts only RGB32 in FORMAT_VideoInfo, so the video must be
					// converted to that format to connect to it.
					mediaType.majortype		= MediaType.Video;			// ビデオデータ
					mediaType.subtype		= MediaSubType.RGB32;		// 32ビット色
					mediaType.formattype	= Format.VideoInfo;			// FORMAT_VideoInfo型

					// 上の情報をグラバに登録
					hr = (int)videoGrabber.SetMediaType(mediaType);

					if (hr < 0)
						Marshal.ThrowExceptionForHR(hr);


					// オーディオ用のグラバも生成
					hr = (int)graphBuilder.AddFilter((IBaseFilter)audioGrabber, "Audio SampleGrabber");

					if (hr < 0)
						Marshal.ThrowExceptionForHR(hr);

					// The audio grabber is restricted the same way, to PCM with a WAVEFORMATEX
					// block.
					mediaType				= new PAMMediaType();

					mediaType.majortype		= MediaType.Audio;			// オーディオデータ
					mediaType.subtype		= MediaSubType.PCM;			// PCM
					mediaType.formattype	= Format.WaveFormatEx;		// WAVEFORMATEX

					hr = (int)audioGrabber.SetMediaType(mediaType);

					if (hr < 0)
						Marshal.ThrowExceptionForHR(hr);

					// ファイルの読み込み
					if (Path.GetExtension(file).Contains("avi"))
					{
						// Applies to any extension containing "avi". The decoder is added under
						// the name "Avi Decoder", and the ARGB check below looks for it by that
						// name.
						aviDecoder	= (IBaseFilter)Clsid.GetComObjectFromCLSID(Clsid.AviDec);

						hr = (int)graphBuilder.AddFilter(aviDecoder, "Avi Decoder");

						if (hr < 0)
							Marshal.ThrowExceptionForHR(hr);
					}
					
					// RenderFile builds the chains from the source into the grabbers already in
					// the graph and on to default renderers. The grabber outputs are moved to null
					// renderers below.
					mediaControl.RenderFile(file);

					#endregion

					#region ビデオ情報・オーディオ情報の取得
					
					mediaType = new PAMMediaType();

					// ビデオ情報取得
					if (videoGrabber.GetConnectedMediaType(mediaType) == 0)
					{
						// A connection with a different format type, or without a format block,
						// counts as no video.
						if ((mediaType.formattype != Format.VideoInfo) || (mediaType.pbFormat == IntPtr.Zero))
						{
							video = false;

							// フィルタグラフか取得
							IBaseFilter filter = GetConnectedFilter((IBaseFilter)videoGrabber, PinDirection.Input);

							if (filter != null)
							{
								FilterInfo info = new FilterInfo();
								filter.QueryFilterInfo(info);
								info.Dispose();
								Marshal.ReleaseComObject(filter);
							}
						}
						else
						{
							// The header is copied out before the media type is disposed at the
							// end of this branch.
							videoInfo = (VIDEOINFOHEADER)Marshal.PtrToStructure(mediaType.pbFormat, typeof(VIDEOINFOHEADER));

							graphBuilder.AddFilter(videoNullRenderer, "Video NullRenderer");

							// Removes the renderer RenderFile attached after the grabber and
							// connects the grabber to the null renderer instead, so frames still
							// flow without being displayed.
							ReconnectFilter((IBaseFilter)videoGrabber, GetConnectedFilter((IBaseFilter)videoGrabber, PinDirection.Output), videoNullRenderer);

							// AvgTimePerFrame is in 100-ns units. For example, 333667 gives
							// 10000000 / 333667 ≈ 29.97 after rounding to four places.
							rate	= Math.Round(10000000.0 / (double)videoInfo.AvgTimePerFrame, 4);
							size	= new Size(videoInfo.bmiHeader.biWidth, videoInfo.bmiHeader.biHeight);
							video	= true;
						}

						mediaType.Dispose();
					}
					else
					{
						video = false;
					}

					// The video window is owned by the hidden dummy control and kept invisible.
					videoWindow.put_Owner(dummy.Handle);
					videoWindow.put_Visible(0);

					// ARBGの取得が可能かどうか
					if (".avi".Equals(Path.GetExtension(file)))
					{
						bool os = false;

						// videoGrabberとaviDecoderがつながっているかどうか
						IBaseFilter fil = GetConnectedFilter((IBaseFilter)videoGrabber, PinDirection.Input);

						if (fil != null)
						{
							FilterInfo info = new FilterInfo();
							fil.QueryFilterInfo(info);
							info.Dispose();

							os = ("Avi Decoder".Equals(info.achName));

							Marshal.ReleaseComObject(fil);
						}

						fil = null;

						// When the decoder feeds the grabber, its input connection decides: 32
						// bits per pixel sets possibilityArgb.
						if (os)
						{
							IPin pin = GetPinFirst(aviDecoder, PinDirection.Input);

							if (pin != null)
							{
								mediaType = new PAMMediaType();

								if (pin.ConnectionMediaType(mediaType) == 0)
								{
									if ((mediaType.formattype == Format.VideoInfo) && (mediaType.pbFormat != IntPtr.Zero))
									{
										var info = (VIDEOINFOHEADER)Marshal.PtrToStructure(mediaType.pbFormat, typeof(VIDEOINFOHEADER));

										possibilityArgb = info.bmiHeader.biBitCount == 32;
									}

									mediaType.Dispose();
								}

								Marshal.ReleaseComObject(pin);
							}
						}
						else
						{
							// Otherwise, if the decoder's input is unconnected, the grabber's own
							// input connection is checked the same way. If the decoder is
							// connected but not next to the grabber, possibilityArgb stays false.
							fil = GetConnectedFilter(aviDecoder, PinDirection.Input);

							if (fil == null)
							{
								IPin pin = GetPinFirst((IBaseFilter)videoGrabber, PinDirection.Input);

								if (pin != null)
								{
									mediaType = new PAMMediaType();

									if (pin.ConnectionMediaType(mediaType) == 0)
									{
										if ((mediaType.formattype == Format.VideoInfo) && (mediaType.pbFormat != IntPtr.Zero))
										{
											var info = (VIDEOINFOHEADER)Marshal.PtrToStructure(mediaType.pbFormat, typeof(VIDEOINFOHEADER));

											possibilityArgb = info.bmiHeader.biBitCount == 32;
										}

										mediaType.Dispose();
									}

									Marshal.ReleaseComObject(pin);
								}
							}
							else
							{
								Marshal.ReleaseComObject(fil);
								fil = null;
							}
						}
					}

					// オーディオ情報
					mediaType = new PAMMediaType();

					// Same handling as for video, using the WAVEFORMATEX format. No null renderer
					// is attached when the format is unusable.
					if (audioGrabber.GetConnectedMediaType(mediaType) == 0)
					{
						if ((mediaType.formattype != Format.WaveFormatEx) || (mediaType.pbFormat == IntPtr.Zero))
						{
							audio = false;

							// フィルタグラフか取得
							IBaseFilter filter = GetConnectedFilter((IBaseFilter)audioGrabber, PinDirection.Input);

							if (filter != null)
							{
								FilterInfo info = new FilterInfo();
								filter.QueryFilterInfo(info);
								info.Dispose();
								Marshal.ReleaseComObject(filter);
							}
						}
						else
						{
							audioInfo = (WAVEFORMATEX)Marshal.PtrToStructure(mediaType.pbFormat, typeof(WAVEFORMATEX));

							graphBuilder.AddFilter(audioNullRenderer, "Audio NullRenderer");

							// Swaps the audio grabber's default renderer for the null renderer, as
							// done for video.
							ReconnectFilter((IBaseFilter)audioGrabber, GetConnectedFilter((IBaseFilter)audioGrabber, PinDirection.Output), audioNullRenderer);
							
							audio	= true;
						}

						mediaType.Dispose();
					}

					#endregion

					// Succeeds only if a requested stream was found: an audio-only file loaded
					// with enableVideo true and enableAudio false returns false. The sync source
					// is cleared so the graph is not paced by a reference clock.
					if ((video && enableVideo) || (audio && enableAudio))
					{
						((IMediaFilter)graphBuilder).SetSyncSource(null);

						// 長さをシークをサポートしているか調べて、サポートしていなかったら、100ナノ秒単位に
						long	position		= 0L;
						// Frame units are tried first and need both a known rate and seeking
						// support for TimeFormat.Frame.
						Guid	position_format = TimeFormat.Frame;

						supportFrame = (rate > 0) && mediaSeeking.IsFormatSupported(ref position_format) == 0;

						if (supportFrame)
						{
							mediaSeeking.SetTimeFormat(ref position_format);
							mediaSeeking.GetDuration(out position);

							// Frames divided by rate: 300 frames at 30 fps gives 10.0 seconds.
							length = position / rate;
						}
						else
						{
							position_format = TimeFormat.MediaTime;
							mediaSeeking.SetTimeFormat(ref position_format);
							mediaSeeking.GetDuration(out position);

							// Media time is in 100-ns units: 100000000 gives 10.0 seconds.
							length = position * 1.0E-07;
						}

						// Running and then pausing leaves the graph paused, the state each fetch
						// starts from.
						mediaControl.Run();
						mediaControl.Pause();

						return true;
					}
					else
					{
						return false;
					}
				}
				catch
				{
					MessageBox.Show("読み込み中にエラーが発生しました", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);

					return false;
				}
			}
			else
			{
				return false;
			}
		}

		#endregion

		#region Set～Only - どちらかのみモードにする

		/// <summary>
		/// 映像のみモードにする。
		/// その後、画像を取得したら、FALSEを返す場合があるので、再度取得を試みるなどして下さい。
		/// </summary>
		/// <returns>
		/// 成功したかどうか
		/// </returns>
		public bool SetVideoOnlyMode()
		{
			// Walks upstream from the audio null renderer until it reaches a filter with two or
			// more output pins. Only the filter just below that one is removed, which detaches the
			// audio branch from the shared upstream filter. Filters passed between it and the
			// renderer are only released.
			if (audio)
			{
				IBaseFilter tmpfilter = null;
				IBaseFilter filter = GetConnectedFilter(audioNullRenderer, PinDirection.Input);

				graphBuilder.RemoveFilter(audioNullRenderer);

				while (GetPinCount(filter, PinDirection.Output) < 2)
				{
					if (tmpfilter != null)
					{
						Marshal.ReleaseComObject(tmpfilter);
					}
				
					tmpfilter = filter;
					filter = GetConnectedFilter(tmpfilter, PinDirection.Input);
				}

				if (tmpfilter != null)
				{
					graphBuilder.RemoveFilter(tmpfilter);
					Marshal.ReleaseComObject(tmpfilter);
				}

				Marshal.ReleaseComObject(filter);

				audio = false;
			}

			// サンプラー作成
			videoGrabber.SetBufferSamples(false);

			videoSampler = new VideoSampler(rate);

			videoSampler.SampleComplete += this.Sampler_SampleComplete;
			videoGrabber.SetCallback(videoSampler, 1);

			// Seeks to the start; the result reports whether SetPositions accepted the seek.
			return SetTime(0.0);
		}

		/// <summary>
		/// 音声のみモードにする。
		/// その後、オーディオを取得したら、戻り値を返す場合があるので、再度取得を試みるなどして下さい。
		/// </summary>
		/// <returns>
		/// 成功したかどうか
		/// </returns>
		public bool SetAudioOnlyMode()
		{
			// ビデオを除外する
			if (video)
			{
				// Mirror of SetVideoOnlyMode: walks upstream from the video null renderer and
				// removes the filter just below the first one with two or more outputs.
				IBaseFilter filter = null;
				IBaseFilter connected = GetConnectedFilter(videoNullRenderer, PinDirection.Input);
		
				// ビデオのヌルレンダを抜く
				graphBuilder.RemoveFilter(videoNullRenderer);

				// 映像のメインストリームが来ているフィルタを探す
				while (GetPinCount(connected, PinDirection.Output) < 2)
				{
					if (filter != null)
					{
						Marshal.ReleaseComObject(filter);
					}
				
					filter = connected;
					connected = GetConnectedFilter(filter, PinDirection.Input);
				}

				if (filter != null)
				{
					graphBuilder.RemoveFilter(filter);

					Marshal.ReleaseComObject(filter);
				}

				Marshal.ReleaseComObject(connected);

				video = false;
			}

			// シーク精度
			supportFrame = false;

			Guid position_format = TimeFormat.MediaTime;

			mediaSeeking.SetTimeFormat(ref position_format);

			// サンプラー作成
			audioSampler = new AudioSampler((int)audioInfo.nSamplesPerSec, audioInfo.nBlockAlign);
			audioSampler.SampleComplete += this.Sampler_SampleComplete;
			audioGrabber.SetCallback(audioSampler, 1);

			return SetTime(0.0);
		}

		#endregion

		#region GetAudio - 動画のオーディオを取得

		public byte[] GetAudio(double time, int l)
		{
			// Int32.MaxValue as waitCount means retries are effectively unlimited.
			return GetAudio(time, l, Int32.MaxValue);
		}

		/// <summary>
		/// 動画から、オーディオを取得しますた
		/// </summary>
		/// <param name="time">サンプル地点</param>
		/// <param name="l">byteで取得したいサイズ</param>
		/// <param name="waitCount">再取得を試みる回数の上限</param>
		/// <returns></returns>
		public byte[] GetAudio(double time, int l, int waitCount)
		{
			// 取得バッファサイズ
			int tl = l;

			// 取得したい秒数分のサイズ以上は毎回取得する
			if (tl < audioInfo.nAvgBytesPerSec)
			{
				// At least one second is captured per run. For 44100 Hz 16-bit stereo,
				// nAvgBytesPerSec is 176400, so a 4096-byte request uses a 176400-byte buffer that
				// is trimmed afterwards.
				tl = (int)audioInfo.nAvgBytesPerSec;
			}

			// Memory is reserved with the cache manager before allocating, and the array is then
			// registered as a weak cache entry.
			CacheManager.Manager.DemandTemporalMemory(tl);

			byte[] data = new byte[tl];

			CacheManager.Manager.AddWeakCache(data, tl);

			// 時間設定
			SetTime(time);

			// The sampler writes into data from the grabber callback while the graph runs.
			audioSampler.SetBuffer(data);

			double prevTime = time;

			SetTime(time);

			// ラン
			mediaControl.Run();

			// イベントが起こるのを待つ
			WaitToReady();

			// 途中でショートカットする為の対策
			int i;
			// While the sampler reports a positive Over, the seek start moves back one second at a
			// time, clamped at 0. SampleingTime is reset to the requested time after each SetTime.
			// For time 2.5 the retries start at 1.5, 0.5, 0.0 and so on, up to waitCount attempts.
			for (i = 0; ((audioSampler.Over > 0.0) && (i < waitCount)); i++)
			{
				prevTime = Util.Max(prevTime - 1.0, 0.0);

				SetTime(prevTime);

				audioSampler.SampleingTime = time;

				// ラン
				mediaControl.Run();

				// イベントが起こるのを待つ
				WaitToReady();
			}

			// The buffer is detached from the sampler before data is returned or trimmed.
			audioSampler.SetBuffer(null);

			// Reaching the retry limit returns null rather than possibly incomplete data.
			if (i >= waitCount)
			{
				return null;
			}

			// 取得したい秒数分のサイズ以上に取得してしまった場合はサイズを抑える
			if (l != tl)
			{
				// Copies the first l bytes into a new array of the requested size.
				CacheManager.Manager.DemandTemporalMemory(l);

				byte[] tmpdata = new byte[l];

				CacheManager.Manager.AddWeakCache(tmpdata, l);

				Buffer.BlockCopy(data, 0, tmpdata, 0, l);

				data = tmpdata;
			}

			return data;
		}

		#endregion

		#region GetImage - 動画から時刻に応じた画像を取得

		/// <summary>
		/// 指定した時刻の画像を返す
		/// </summary>
		/// <param name="time">時刻（秒）</param>
		/// <returns>指定時刻の画像</returns>
		public NBitmap GetImage(double time)
		{
			// 動画ファイルから、指定フレームの画像をBitmap形式で取得し、返す

			// 時刻をフレームに変換し、次、前、同じのどれかをチェック
			int type = (Util.RoundToEvenInt32(time * rate) - Util.RoundToEvenInt32(videoSampler.SampleingTime * rate));

			// 同フレーム
			if (type == 0)
			{
				// キャッシュを返す
				if (cacheList.Count > 0)
				{
					// type is the frame difference from the last sampling time. At 30 fps, time
					// 1.0 against a last time of 0.9667 gives 30 − 29 = 1, the next frame. For
					// type 0 with a cached frame, a copy is returned so the caller cannot change
					// the cache.
					NBitmap tmpcache = (NBitmap)cacheList[0].Data;

					CacheManager.Manager.DemandTemporalMemory(tmpcache.DataSize);

					NBitmap tmp = tmpcache.Copy();

					CacheManager.Manager.AddWeakCache(tmp, tmp.DataSize);

					return tmp;
				}
			}
			
			int h = size.Height;
			int w = size.Width;

			// Width × height × 4 bytes for one 32-bit frame.
			CacheManager.Manager.DemandTemporalMemory(h * w * 4);

			// データ取得用のBitmap作成
			NBitmap image = new NBitmap(w, h);

			CacheManager.Manager.AddWeakCache(image, image.DataSize);


			cacheList.ClearCache(true);
			
			// 画像をセット
			videoSampler.SetBufferImage(image);

			// For the next or the same frame, ForceGetFrame is set and no seek is made unless the
			// cache is empty, so the paused graph continues from where it stopped. For any other
			// distance, the graph seeks to time.
			if (type == 1 || type == 0)
			{
				videoSampler.ForceGetFrame = true;

				videoSampler.SampleingTime = time;

				if (cacheList.Count < 1)
				{
					SetTime(time);
				}
			}
			else
			{
				videoSampler.ForceGetFrame = false;

				SetTime(time);
			}

			// ラン
			double prevTime = time;

			// Run is expected to end with a pause from Sampler_SampleComplete or from the stall
			// and end checks in WaitToReady.
			mediaControl.Run();

			// イベントが起こるのを待つ
			WaitToReady();

			// 途中でショートカットする為の対策
			while (videoSampler.Over > 0.0)
			{
				// Same step-back retry as in GetAudio, but without a retry limit.
				prevTime = Util.Max(prevTime - 1.0, 0.0);

				SetTime(prevTime);

				videoSampler.SampleingTime = time;

				mediaControl.Run();
				WaitToReady();
			}

			// Rows are flipped, and alpha set in RGB mode, only when the sampler reports Complete.
			// Otherwise the image is returned as filled.
			if (videoSampler.Complete)
			{
				if (argb)
					ReverseArgb(image);
				else
					ReverseRgb(image);
			}

			// The image is detached from the sampler before it is cached or returned.
			videoSampler.SetBufferImage(null);

			CacheManager.Manager.DemandTemporalMemory(image.DataSize);

			// A locked copy goes into the cache for the same-frame shortcut; the caller receives
			// the original.
			var prev = new CacheData(image.Copy());

			prev.LockData();

			cacheList.AddCache(prev);

			return image;
		}


		/// <summary>
		/// ARGBの取得なので、上下反転のみ行う
		/// </summary>
		/// <param name="image">ビットマップデータ</param>
		private void ReverseArgb(NBitmap image)
		{
			#region Parameters

			// Swaps row i with row h−1−i over the top half, at 4 bytes per pixel, so line = w·4.
			// For h = 5, rows 0↔4 and 1↔3 are swapped and row 2 stays. Rows are independent, so
			// they are split across threads when Parallel allows.
			int w		= image.Width;
			int h		= image.Height;
			int hh		= h >> 1;
			int line	= w << 2;

			byte[] data = image.GetData();

			#endregion

			#region Reverse

			if (Parallel.CanMultiThreading)
			{
				Parallel.For(0, hh, (i) =>
				{
					int j		= 0;
					int y1		= i		* line;
					int y2		= (h - i - 1)	* line;

					while (j < w)
					{
						byte tmp;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;

						y1++;
						y2++;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;

						y1++;
						y2++;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;

						y1++;
						y2++;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;

						j++;

						y1++;
						y2++;
					}
				}
				);
			}
			else
			{
				for (int i = 0, y = h - 1; i < hh; i++, y--)
				{
					for (int j = 0, y1 = i * line, y2 = y * line; j < w; j++)
					{
						byte tmp;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;

						y1++;
						y2++;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;

						y1++;
						y2++;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;

						y1++;
						y2++;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;

						y1++;
						y2++;
					}
				}
			}

			#endregion
		}

		/// <summary>
		/// 上下反転も行い、RGB（Alphaは255）にする
		/// </summary>
		/// <param name="image">ビットマップデータ</param>
		private void ReverseRgb(NBitmap image)
		{
			#region Parameters

			// Same row flip as ReverseArgb, but the fourth byte of each pixel in both swapped rows
			// is set to 255 instead of swapped. With an odd height, the middle row keeps its alpha
			// bytes as delivered.
			int w		= image.Width;
			int h		= image.Height;
			int hh		= h >> 1;
			int line	= w << 2;

			byte[] data = image.GetData();

			#endregion

			#region Reverse

			if (Parallel.CanMultiThreading)
			{
				Parallel.For(0, hh, (i) =>
				{
					int j		= 0;
					int y1		= i * line;
					int y2		= (h - i - 1) * line;

					while (j < w)
					{
						byte tmp;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;
						y1++;
						y2++;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;
						y1++;
						y2++;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;
						y1++;
						y2++;

						data[y1] = 255;
						data[y2] = 255;

						j++;

						y1++;
						y2++;
					}
				}
				);
			}
			else
			{
				for (int i = 0, y = h - 1; i < hh; i++, y--)
				{
					for (int j = 0, y1 = i * line, y2 = y * line; j < w; j++)
					{
						byte tmp;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;
						y1++;
						y2++;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;
						y1++;
						y2++;

						tmp			= data[y1];
						data[y1]	= data[y2];
						data[y2]	= tmp;
						y1++;
						y2++;

						data[y1] = 255;
						data[y2] = 255;

						j++;

						y1++;
						y2++;
					}
				}
			}

			#endregion
		}

		#endregion

		#region Private Method

		/// <summary>
		/// 状態取得
		/// </summary>
		/// <returns></returns>
		public FilterState GetState()
		{
			// Polls with a 1 ms timeout until the call returns 0 or CantCue, then returns the last
			// reported state.
			FilterState mode = FilterState.Stopped;

			uint hr;
			while ((hr = mediaControl.GetState(1, out mode)) != 0 && hr != CantCue)
				;

			return mode;
		}

		/// <summary>
		/// 時間設定
		/// </summary>
		/// <param name="time"></param>
		private bool SetTime(double time)
		{
			// サンプラーの設定
			if (video)
				videoSampler.SampleingTime = time;
			else
				audioSampler.SampleingTime = time;
			

			// ロックされていたら待つ
			while (lockFlag)
				System.Threading.Thread.Sleep(1);

			// 時間設定
			lockFlag = true;

			// The sampler target was set above before the seek, so the next callback compares
			// against the new time.
			uint res = 0;

			// Frame units: 2.5 s at 30 fps seeks to frame 75. Media time: 2.5 s becomes 25000000.
			// Both truncate toward zero.
			if (supportFrame)
			{
				res = mediaSeeking.SetPositions(new LPLong((long)(time * rate)), AMSeekingFlags.AbsolutePositioning, null, AMSeekingFlags.NoPositioning);
			}
			else
			{
				res = mediaSeeking.SetPositions(new LPLong((long)(time * 10000000)), AMSeekingFlags.AbsolutePositioning, null, AMSeekingFlags.NoPositioning);
			}

			lockFlag = false;

			// Both 0 and 1 (S_OK and S_FALSE) count as success.
			return (res == 0 || res == 1);
		}

		/// <summary>
		/// 再生が停止するまで待機
		/// </summary>
		private void WaitToReady()
		{
			// イベント取得待ち
			FilterState	mode	= FilterState.Running;
			// Loops while GetState reports Running. Each inner pass polls until GetState returns 0
			// or CantCue, or has returned StateIntermediate 11 times. Each poll also pauses the
			// graph if the position has reached length or has not moved for over one second
			// (10,000,000 ticks), so a stream that ends or stalls still ends up paused.
			uint		hr		= 0;
			long		pos		= 0;

			long		prevPos	= 0;
			long		prmTick	= DateTime.Now.Ticks;

			while (mode == FilterState.Running)
			{
				int i = 0;

				do
				{
					hr = mediaControl.GetState(1, out mode);

					if (hr == StateIntermediate)
					{
						i++;
					}

					// 無限ループ防止
					mediaSeeking.GetCurrentPosition(out pos);

					// Frame positions are divided by rate and media times multiplied by 1e-7:
					// frame 300 at 30 fps is 10 s, and 100000000 is 10 s.
					if ((supportFrame && (pos / rate >= length)) ||
						(pos * 1.0E-07 >= length) ||
						((prevPos == pos) && (DateTime.Now.Ticks - prmTick > 10000000L)))
					{
						if (!lockFlag)
						{
							lockFlag = true;
							mediaControl.Pause();
							lockFlag = false;
						}
					}

					if (prevPos != pos)
					{
						prevPos	= pos;
						prmTick	= DateTime.Now.Ticks;
					}
				}
				while (hr != 0 && !((hr == CantCue) || (i >= 11)));
			}
		}

		/// <summary>
		/// フィルタの再接続を行う。
		/// 吸われていたらそれを外す。
		/// </summary>
		/// <param name="inFilter">繋ぎたいフィルタの、接続を受ける側のフィルタ</param>
		/// <param name="connected">外したいフィルタ</param>
		/// <param name="outFilter">つなげたいフィルタの、つなげる側のフィルタ</param>
		private void ReconnectFilter(IBaseFilter outFilter, IBaseFilter connected, IBaseFilter inFilter)
		{
			// The outFilter pin that feeds connected is found before connected is removed, because
			// removal drops that connection. That pin is then connected to inFilter's first input
			// pin. If nothing was connected, outFilter's first output pin is used.
			var inPin = GetPinFirst(inFilter, PinDirection.Input);

			IPin	outPin	= null;

			if (connected != null)
			{
				outPin = GetConnectedPin(outFilter, connected, PinDirection.Output);

				graphBuilder.RemoveFilter(connected);
				Marshal.ReleaseComObject(connected);
			}
			else
			{
				outPin = GetPinFirst(outFilter, PinDirection.Output);
			}

			graphBuilder.Connect(outPin, inPin);

			Marshal.ReleaseComObject(inPin);
			Marshal.ReleaseComObject(outPin);
		}

		#region Connect Function

		/// <summary>
		/// 指定したフィルタと接続されているフィルタを取得する
		/// </summary>
		/// <param name="filter">"dirで指定した方向とは違う方向への接続を探したいフィルタ"</param>
		/// <param name="dir">"探したい接続の方向"</param>
		/// <returns>"filterに指定した方向と違う方向で接続されているフィルタ"</returns>
		private IBaseFilter GetConnectedFilter(IBaseFilter filter, PinDirection dir)
		{
			// Returns the filter at the other end of the first pin of the given direction, or null
			// if there is no such pin or it is unconnected.
			return GetConnectedFilter(filter, GetPinFirst(filter, dir));
		}

		/// <summary>
		/// 指定したフィルタと接続されているフィルタを取得する
		/// </summary>
		/// <param name="filter">"pinが属するフィルタ"</param>
		/// <param name="pin">"接続先を探したいピン"</param>
		/// <returns>"pinに接続されているフィルタ"</returns>
		private IBaseFilter GetConnectedFilter(IBaseFilter filter, IPin pin)
		{
			if (pin != null)
			{
				IPin result = null;

				pin.ConnectedTo(out result);

				// The local pin is released here, so callers do not get it back. The returned
				// filter comes from PinInfo.pFilter, and callers release it with
				// Marshal.ReleaseComObject.
				Marshal.ReleaseComObject(pin);

				if (result != null)
				{
					PinInfo info = new PinInfo();
					result.QueryPinInfo(info);
					IBaseFilter outinfo = info.pFilter;

					return outinfo;
				}

				return null;
			}

			return null;
		}

		/// <summary>
		/// 指定したフィルタが受け持つピンのうち、指定したフィルタに接続されているピンを取得する
		/// </summary>
		/// <param name="outFilter">"接続されてきているほうのフィルタ"</param>
		/// <param name="inFilter">"接続をうけているほうのフィルタ"</param>
		/// <param name="dir">"取得したいピンの所有者が" 接続される側 or 接続する側</param>
		/// <returns>"指定したフィルタにつながっているピン。"</returns>
		private IPin GetConnectedPin(IBaseFilter outFilter, IBaseFilter inFilter, PinDirection dir)
		{
			IPin[] pins = null;
			IPin retpin = null;

			// For Output, scans inFilter's input pins and returns the peer pin that belongs to
			// outFilter. For Input, scans outFilter's output pins for a peer on inFilter.
			// Enumerated pins are released at the end; only the returned peer is kept.
			if (dir == PinDirection.Output)
			{
				pins = GetAllPin(inFilter, PinDirection.Input);

				if (pins == null || pins.Length <= 0)
					return null;
				
				for (int i = 0; i < pins.Length; i++)
				{
					IPin tmppin = null;
					pins[i].ConnectedTo(out tmppin);

					PinInfo info = new PinInfo();
					tmppin.QueryPinInfo(info);

					if (outFilter == info.pFilter)
					{
						retpin = tmppin;
						info.Dispose();
						break;
					}

					info.Dispose();
				}
			}
			else
			{
				pins = GetAllPin(outFilter, PinDirection.Output);

				if (pins == null || pins.Length <= 0)
					return null;

				for (int i = 0; i < pins.Length; i++)
				{
					IPin tmppin = null;
					pins[i].ConnectedTo(out tmppin);

					PinInfo info = new PinInfo();
					tmppin.QueryPinInfo(info);

					if (inFilter == info.pFilter)
					{
						retpin = tmppin;
						info.Dispose();
						break;
					}

					info.Dispose();
				}
			}

			for (int i = 0; i < pins.Length; i++)
			{
				Marshal.ReleaseComObject(pins[i]);
			}

			return retpin;
		}

		#endregion

		#region Pin Lock

		/// <summary>
		/// 指定したフィルタが持つピンのうち、最初に一致するもののみ返す
		/// </summary>
		/// <param name="filter">探すフィルタ</param>
		/// <param name="dir">探す向き</param>
		/// <returns>見つけたピン</returns>
		private IPin GetPinFirst(IBaseFilter filter, PinDirection dir)
		{
			// Returns the first pin whose direction matches, still referenced, and releases the
			// others. Returns null when no pin matches or EnumPins gives no enumerator.
			IEnumPins enpins = null;
			filter.EnumPins(out enpins);

			if (enpins != null)
			{
				IPin pin = null;
				int result = 0;

				while (enpins.Next(1, out pin, out result) == 0)
				{
					PinDirection pinDir = PinDirection.Input;
					pin.QueryDirection(out pinDir);

					if (pinDir == dir)
						break;

					Marshal.ReleaseComObject(pin);
					pin = null;
				}

				Marshal.ReleaseComObject(enpins);

				return pin;
			}

			return null;
		}

		/// <summary>
		/// 指定したフィルタが持つピンのうち、全てを返す
		/// </summary>
		/// <param name="filter">探すフィルタ</param>
		/// <param name="dir">探す向き</param>
		/// <returns>見つけたピン</returns>
		private IPin[] GetAllPin(IBaseFilter filter, PinDirection dir)
		{
			// Matching pins are returned still referenced, and the caller releases them. Returns
			// null, not an empty array, when no enumerator is obtained.
			IEnumPins enpins = null;
			filter.EnumPins(out enpins);

			if (enpins != null)
			{
				IPin pin = null;
				int result = 0;
				List<IPin> ps = new List<IPin>();

				while (enpins.Next(1, out pin, out result) == 0)
				{
					PinDirection pinDir = PinDirection.Input;
					pin.QueryDirection(out pinDir);

					if (pinDir == dir)
					{
						ps.Add(pin);
					}
					else
					{
						Marshal.ReleaseComObject(pin);
					}
				}

				Marshal.ReleaseComObject(enpins);

				return ps.ToArray();
			}

			return null;
		}

		/// <summary>
		/// 指定したフィルタが持つピンの数を取得
		/// </summary>
		/// <param name="filter">探すフィルタ</param>
		/// <param name="dir">探す向き</param>
		/// <returns>見つけたピンの数</returns>
		private int GetPinCount(IBaseFilter filter, PinDirection dir)
		{
			// Counts pins of the given direction, releasing each, or returns 0 without an
			// enumerator. The Only-mode walks use two or more outputs to find the filter where the
			// streams split.
			IEnumPins enpins = null;
			filter.EnumPins(out enpins);

			if (enpins != null)
			{
				int num = 0;
				IPin pin = null;
				int result = 0;

				while (enpins.Next(1, out pin, out result) == 0)
				{
					PinDirection pinDir = PinDirection.Input;
					pin.QueryDirection(out pinDir);

					if (pinDir == dir)
						num++;

					Marshal.ReleaseComObject(pin);
				}

				Marshal.ReleaseComObject(enpins);

				return num;
			}

			return 0;
		}

		#endregion

		#region EVENT

		/// <summary>
		/// Raised by a sampler once its sample is taken. The pause here ends WaitToReady's Running
		/// loop, and it is skipped while lockFlag is set.
		/// </summary>
		private void Sampler_SampleComplete(object sender, EventArgs e)
		{
			if (!lockFlag)
			{
				lockFlag	= true;
				mediaControl.Pause();
				lockFlag	= false;
			}
		}

		#endregion

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Stops the graph and releases the COM objects created in the constructor and Load. The
		/// interfaces cast from graphBuilder share its object and are not released separately.
		/// </summary>
		public void Dispose()
		{
			((CacheDataCollection)cacheList).Dispose();

			if (graphBuilder != null)
			{
				mediaControl.Stop();

				if (videoGrabber != null)
					Marshal.ReleaseComObject(videoGrabber);

				if (audioGrabber != null)
					Marshal.ReleaseComObject(audioGrabber);

				if (videoNullRenderer != null)
					Marshal.ReleaseComObject(videoNullRenderer);

				if (audioNullRenderer != null)
					Marshal.ReleaseComObject(audioNullRenderer);

				if (aviDecoder != null)
					Marshal.ReleaseComObject(aviDecoder);

				Marshal.ReleaseComObject(graphBuilder);

				if (dummy != null)
				{
					dummy.Dispose();
				}
			}
		}

		#endregion
	}
}
