/*
 * Renders a composition frame by frame into an AVI file through the Video for Windows AVIFile API,
 * and appends its audio after the video. Initialize stores the composition and a default
 * compression setting; Setting and SetSetting replace that setting, and GetSetting saves it under
 * one key. StartRendering opens a temporary file, then creates a video stream, a compressed stream
 * on top of it and the stream format. Each frame is flipped to bottom-up order, converted to
 * 24-bit if asked, and written; the audio stream follows. The temporary file then replaces
 * FileName, and any failure on the way goes through AbortForError.
 */
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CvSetting = NiVE2.PresetPlugin.Utils.VfwSetting;

namespace NiVE2.PresetPlugin.Output
{
    /// <summary>
    /// VFWを使用してAviファイルを出力するクラス
    /// </summary>
    public unsafe class VfwOutput : OutputBase
    {
        /// <summary>
        /// 圧縮設定のキー
        /// </summary>
        private readonly String CompressSetting = "CompressSetting";

        /// <summary>
        /// The composition passed to Initialize; Setting reads its size and StartRendering renders
        /// frames and audio from it.
        /// </summary>
        private IComposition comp;

        /// <summary>
        /// The current compression choice and its codec state; Setting, SetSetting and
        /// StartRendering read or replace it.
        /// </summary>
        private CvSetting vfwSetting;

        /// <summary>
        /// Shared by every instance because it is static, so only the first Initialize in the
        /// process creates it.
        /// </summary>
        private static AviLibraryInitializer initializer;

        /// <summary>
        /// プラグイン名を取得します。
        /// </summary>
        public override string PluginName
        {
            get
            {
                return "VFWOutput";
            }
        }

        /// <summary>
        /// 製作者名を取得します。
        /// </summary>
        public override string Author
        {
            get
            {
                return "plugin-author";
            }
        }

        /// <summary>
        /// プラグインの情報へのURLを取得します。
        /// </summary>
        public override string InfoLink
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// プラグインの説明を取得します。
        /// </summary>
        public override string Description
        {
            get
            {
                return "VFWを使用してAVIを出力します。";
            }
        }

        /// <summary>
        /// プラグインが映像に対応するかどうかを取得します。
        /// </summary>
        public override bool CanVideo
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// プラグインが音声に対応するかどうかを取得します。
        /// </summary>
        public override bool CanAudio
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// プラグインに設定窓があるかどうかを取得します。
        /// </summary>
        public override bool HaveSettingWindow
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// 出力データがどのタイプに対応するかを取得します。
        /// </summary>
        public override string CorrespondingType
        {
            get
            {
                return "AVI(*.avi)|*.avi";
            }
        }

        /// <summary>
        /// 出力データの拡張子を取得します。
        /// </summary>
        public override string DefaultExtension
        {
            get
            {
                return ".avi";
            }
        }

        /// <summary>
        /// プラグインを初期化します。
        /// </summary>
        public override void Initialize(Plugin.Interface.IComposition composition)
        {
            // Creates the library initializer once, on the first call.
            if (initializer == null)
            {
                initializer = new AviLibraryInitializer();
            }

            // The default setting selects the "DIB " handler with quality -1, and the valid flag
            // is set so the setting window will accept these values.
            comp = composition;
            var vars = new COMPVARS2();
            vars.cbSize = Marshal.SizeOf(typeof(COMPVARS2));
            vars.dwFlags = 1; //ICMF_COMPVARS_VALID
            vars.fccHandler = (uint)AviUtils.mmioStringToFOURCC("DIB ", 0);
            vars.lQ = -1;
            vfwSetting = new CvSetting();
            vfwSetting.CompVars = vars;
        }

        /// <summary>
        /// プラグインの設定ウィンドウを開きます。
        /// </summary>
        public override void Setting(IntPtr hwnd)
        {
            // The current setting and the frame size are handed to the window, and the result is
            // taken only on OK, so Cancel keeps the previous setting.
            using (var win = new AviSettingWindow(hwnd, vfwSetting, comp.Size))
            {
                if (win.ShowDialog() == DialogResult.OK)
                {
                    vfwSetting = win.Setting;
                }
            }
        }

        /// <summary>
        /// プラグインの設定を取得します。
        /// </summary>
        public override OutputSetting GetSetting()
        {
            // The compression setting goes in the property bag under CompressSetting, which is the
            // key SetSetting reads back.
            return new OutputSetting(PluginName, FileName, StartTime, EndTime)
            {
                Property =
                {
                    {CompressSetting,vfwSetting}
                }
            };
        }

        /// <summary>
        /// プラグインを取得した設定で初期化します
        /// </summary>
        public override void SetSetting(OutputSetting setting)
        {
            FileName = setting.FileName;
            StartTime = setting.StartTime;
            EndTime = setting.EndTime;
            // The property bag is read as a dictionary under CompressSetting, matching what
            // GetSetting stored.
            vfwSetting = (CvSetting)((IDictionary<string, object>)setting.Property)[CompressSetting];
        }

        /// <summary>
        /// レンダリングを開始します。
        /// </summary>
        public override void StartRendering()
        {
            // Output goes to a temporary file beside the target, and it is moved onto FileName
            // only after every stream has been released.
            var temp = FileName + "-temp.avi";
            var timeScale = 0;
            var rate = 0;
            AviUtils.SeparationPoint(comp.FrameRate, out rate, out timeScale);
            // The second value is used as a power-of-ten exponent. For example, rate 2997 with
            // exponent 2 gives dwScale 100, so dwRate/dwScale comes to 29.97 frames per second.
            timeScale = (int)Math.Pow(10, timeScale);
            var size = comp.Size;

            var aviFile = IntPtr.Zero;
            var videoStream = IntPtr.Zero;
            var compressdStream = IntPtr.Zero;
            var audioStream = IntPtr.Zero;
            int vi = 0;
            int ai = 0;
            var bitmapinfo = new BITMAPINFOHEADER();
            bitmapinfo.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
            // A positive height makes the DIB bottom-up, which is why every frame below has its
            // rows reversed before it is written.
            bitmapinfo.biHeight = size.Height;
            bitmapinfo.biWidth = size.Width;
            bitmapinfo.biPlanes = 1;
            bitmapinfo.biCompression = 0;
            if (vfwSetting.ConvertRgb)
            {
                bitmapinfo.biBitCount = 24;
                // DIB rows are DWORD-aligned, so each 24-bit row of width*3 bytes is padded up to
                // a multiple of 4.
                bitmapinfo.biSizeImage = (uint)(((size.Width * 3 + 3) & ~3) * size.Height);
            }
            else
            {
                bitmapinfo.biBitCount = 32;
                // 32-bit rows need no padding. For example, a 640x480 frame gives 640*480*4 =
                // 1228800 bytes.
                bitmapinfo.biSizeImage = (uint)(size.Width * size.Height * 4);
            }
            var cvSetting = vfwSetting.CompVars;
            var videoInfo = new AVISTREAMINFO();
            videoInfo.fccType = 1935960438; //"vids"
            // The stream handler and the compression options both take the codec FOURCC chosen in
            // the setting window.
            videoInfo.fccHandler = (int)cvSetting.fccHandler;
            videoInfo.dwScale = timeScale;
            videoInfo.dwRate = rate;
            // One uncompressed frame is the suggested buffer size.
            videoInfo.dwSuggestedBufferSize = (int)bitmapinfo.biSizeImage;
            videoInfo.dwQuality = -1;
            videoInfo.rcFrame = new RECT()
            {
                top = 0,
                left = 0,
                bottom = (uint)size.Height,
                right = (uint)size.Width
            };
            videoInfo.szName = new short[64];

            var options = new AVICOMPRESSOPTIONS();
            options.fccHandler = cvSetting.fccHandler;
            options.fccType = 1935960438u; //"vids"

            // The key-frame interval, quality and data rate are copied over unchanged, but the
            // matching flags below are set only when the value is positive, so zero or negative
            // values are ignored.
            options.dwKeyFrameEvery = (uint)cvSetting.lKey;
            options.dwQuality = (uint)cvSetting.lQ;
            options.dwBytesPerSecond = (uint)cvSetting.lDataRate;

            if (cvSetting.lDataRate > 0)
            {
                options.dwFlags |= 2; //AVICOMPRESSF_DATARATE
            }
            if (cvSetting.lKey > 0)
            {
                options.dwFlags |= 4; //AVICOMPRESSF_KEYFRAMES
            }
            var cvState = IntPtr.Zero;
            // The codec's saved state is copied into unmanaged memory so the compressor can read
            // it through lpParms. That memory is freed at the end, or in AbortForError.
            if (vfwSetting.CompState.Length > 0)
            {
                cvState = Marshal.AllocHGlobal(vfwSetting.CompState.Length);
                options.cbParms = (uint)vfwSetting.CompState.Length;
                options.lpParms = cvState;
                Marshal.Copy(vfwSetting.CompState, 0, cvState, vfwSetting.CompState.Length);
            }

            // Aviファイルを開く
            var res = AviUtils.AVIFileOpen(
                out aviFile,
                temp,
                4096u, //OF_CREATE
                IntPtr.Zero);

            // Nothing has been created yet, so the render simply ends as failed.
            if (aviFile == IntPtr.Zero || res != 0)
            {
                OnRenderingComplete(true, true);
                return;
            }

            //ビデオストリーム作成
            res = AviUtils.AVIFileCreateStream(aviFile, out videoStream, ref videoInfo);

            // Only the file is open at this point, so only the file and the codec state memory are
            // released.
            if (videoStream == IntPtr.Zero || res != 0)
            {
                AbortForError(temp, new Win32Exception((int)res), aviFile, videoStream, IntPtr.Zero, IntPtr.Zero, cvState);
                return;
            }

            //圧縮ストリーム作成
            res = AviUtils.AVIMakeCompressedStream(
                out compressdStream,
                videoStream,
                ref options,
                IntPtr.Zero);

            // The compressed stream is what every frame is written to. The raw video stream stays
            // open only so that it can be released after it.
            if (compressdStream == IntPtr.Zero || res != 0)
            {
                AbortForError(temp, new Win32Exception((int)res), aviFile, videoStream, IntPtr.Zero, compressdStream, cvState);
                return;
            }

            //形式設定
            res = AviUtils.AVIStreamSetFormat(
                compressdStream,
                vi,
                ref bitmapinfo,
                (int)bitmapinfo.biSize);

            // The format is given in terms of the uncompressed input, so the compressor knows what
            // each written frame holds.
            if (res != 0)
            {
                AbortForError(temp, new Win32Exception((int)res), aviFile, videoStream, IntPtr.Zero, compressdStream, cvState);
                return;
            }

            #region 書き込みループ

            // Set when the progress callback asks to stop. The loop then breaks, but the partial
            // file is still finished and moved into place.
            var isCanceled = false;
            {
                // ビデオの書きこみループ
                var time = StartTime;

                var buffer = new LockTemporalCache(size.Width * size.Height * 4);
                if (vfwSetting.ConvertRgb)
                {
                    buffer.Lock();
                }
                try
                {
                    // The next time is found by adding one frame length at a time. Rounding to
                    // ReferenceData.MinimumTimeDigit before each compare and render keeps the
                    // error that builds up from adding fractions from dropping or adding the frame
                    // at EndTime, which is inclusive.
                    var spf = 1 / comp.FrameRate;
                    while (Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven) <= EndTime)
                    {
                        using (var img = comp.RenderingImage(Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven)))
                        {
                            var imgData = img.GetData();
                            var width = img.Width;
                            var height = img.Height;
                            // Source frames are 4 bytes per pixel, with alpha in the fourth byte.
                            var lineChip = width * 4;
                            unsafe
                            {
                                if (vfwSetting.ConvertRgb)
                                {
                                    Action<int> forAction = null;

                                    // Each 24-bit row is padded to a multiple of 4 bytes; the
                                    // padding bytes stay zero.
                                    var rgbLineChip = (width * 3 + 3) & ~3;
                                    // A new zero-filled buffer is made for each frame, so the row
                                    // padding is always zero.
                                    var rgbBuffer = new Byte[rgbLineChip * height];
                                    if (Parallel.CanMultiThreading)
                                    {
                                        var start = 0;
                                        var end = img.Height;
                                        if (forAction == null)
                                        {
                                            forAction = (h) =>
                                            {
                                                var w2 = 0;
                                                var index1 = h * lineChip;
                                                // Source row h goes to destination row height-h-1,
                                                // which flips the image for the bottom-up DIB as it
                                                // converts.
                                                var index2 = (height - h - 1) * rgbLineChip;
                                                while (w2 < width)
                                                {
                                                    // Colour is premultiplied by alpha, c*alpha/255. For
                                                    // example, 255*128/255 = 128, and full alpha keeps the
                                                    // colour.
                                                    var alpha = imgData[index1 + 3];
                                                    rgbBuffer[index2] = (byte)(imgData[index1] * alpha / 255);
                                                    rgbBuffer[index2 + 1] = (byte)(imgData[index1 + 1] * alpha / 255);
                                                    rgbBuffer[index2 + 2] = (byte)(imgData[index1 + 2] * alpha / 255);
                                                    w2++;
                                                    index1 += 4;
                                                    index2 += 3;
                                                }
                                            };
                                        }
                                        // Each call handles one source row and writes only its own
                                        // destination row, so the rows can run in parallel without
                                        // locks.
                                        Parallel.For(start, end, forAction);
                                    }
                                    else
                                    {
                                        for (int h2 = 0, index1 = 0; h2 < height; h2++)
                                        {
                                            for (int w2 = 0, index2 = (height - h2 - 1) * rgbLineChip; w2 < width; w2++)
                                            {
                                                var alpha = imgData[index1 + 3];
                                                rgbBuffer[index2] = (byte)(imgData[index1] * alpha / 255);
                                                rgbBuffer[index2 + 1] = (byte)(imgData[index1 + 1] * alpha / 255);
                                                rgbBuffer[index2 + 2] = (byte)(imgData[index1 + 2] * alpha / 255);
                                                index1 += 4;
                                                index2 += 3;
                                            }
                                        }
                                    }
                                    // From here the 24-bit buffer replaces the source data for the
                                    // write below.
                                    imgData = rgbBuffer;
                                }
                                else
                                {
                                    Action<int> forAction = null;
                                    // Only the top half of the rows is visited, and each is
                                    // swapped with its mirror row. With an odd height the middle
                                    // row stays where it is. For example, height 5 swaps rows 0
                                    // and 4, and rows 1 and 3.
                                    var hCount = height >> 1;
                                    if (Parallel.CanMultiThreading)
                                    {
                                        var start = 0;
                                        var end = hCount;
                                        if (forAction == null)
                                        {
                                            forAction = (h) =>
                                            {
                                                var c = 0;
                                                var index1 = h * lineChip;
                                                var index2 = (height - h - 1) * lineChip;
                                                while (c < lineChip)
                                                {
                                                    // The swap is done in place in the rendered image's
                                                    // data.
                                                    var swap = imgData[index1];
                                                    imgData[index1] = imgData[index2];
                                                    imgData[index2] = swap;
                                                    c++;
                                                    index1++;
                                                    index2++;
                                                }
                                            };
                                        }
                                        Parallel.For(start, end, forAction);
                                    }
                                    else
                                    {
                                        for (int h = 0, index1 = 0; h < hCount; h++)
                                        {
                                            for (int w2 = 0, index2 = (height - h - 1) * lineChip; w2 < lineChip; w2++)
                                            {
                                                var swap = imgData[index1];
                                                imgData[index1] = imgData[index2];
                                                imgData[index2] = swap;
                                                index1++;
                                                index2++;
                                            }
                                        }
                                    }
                                }
                            }

                            // ビデオストリームを書き込み
                            AviUtils.AVIStreamWrite(compressdStream, vi, 1, imgData, imgData.Length, 0, 0, 0);
                        }

                        // 進捗状況を通知
                        if (OnRenderingProgress(time))
                        {
                            // The progress is reported after the frame has been written, so a
                            // cancel keeps that frame.
                            isCanceled = true;
                            break;
                        }
                        // When the loop ends normally, time is one step past the last frame. time
                        // - StartTime is then the rendered span used for the audio length: for 0
                        // to 1 second at 30 fps, 31 frames give about 1.033 seconds.
                        time = time = time + spf;
                        // vi is the stream position passed to each frame write, and it goes up by
                        // one frame each time.
                        vi++;
                    }
                }
                catch (Exception ex)
                {
                    // An exception while rendering or writing frames releases every handle and
                    // deletes the temporary file.
                    AbortForError(temp, ex, aviFile, videoStream, audioStream, compressdStream, cvState);
                    return;
                }
                finally
                {
                    buffer.Unlock();
                }

                // 音声データがある場合は書き込み
                if (comp.CheckAudio())
                {
                    buffer.ReAllocate(ReferenceData.GetSampleSize(time - StartTime) * ReferenceData.WaveFormat.nBlockAlign);
                    buffer.Lock();
                    try
                    {
                        // The audio covers the same span as the written video frames.
                        var voice = comp.RenderingAudio(StartTime, time - StartTime);
                        var audioInfo = new AVISTREAMINFO();
                        var format = ReferenceData.WaveFormat;
                        // With dwScale and dwSampleSize both set to the block size, one stream
                        // sample is one block, and the rate is in bytes per second.
                        audioInfo.dwRate = (int)format.nAvgBytesPerSec;
                        audioInfo.dwSampleSize = format.nBlockAlign;
                        audioInfo.dwScale = format.nBlockAlign;
                        audioInfo.dwLength = voice.Length;
                        // Suggested buffer is one frame's worth of audio bytes. For example,
                        // 192000 bytes per second at 30 fps gives 6400.
                        audioInfo.dwSuggestedBufferSize = (int)Math.Round(format.nAvgBytesPerSec / ((double)rate / timeScale), 0, MidpointRounding.AwayFromZero);
                        audioInfo.fccHandler = 1; //AudioHead
                        audioInfo.fccType = 1935963489; //"auds"
                        // オーディオストリーム作成
                        res = AviUtils.AVIFileCreateStream(aviFile, out audioStream, ref audioInfo);
                        if (audioStream == IntPtr.Zero || res != 0)
                        {
                            AbortForError(temp, new Win32Exception((int)res), aviFile, videoStream, audioStream, compressdStream, cvState);
                            return;
                        }
                        // The audio stream position starts at the stream start and moves forward
                        // by uSample after each write.
                        ai = AviUtils.AVIStreamStart(audioStream);
                        // The format struct is copied into unmanaged memory for the call and freed
                        // right after it.
                        IntPtr format2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WAVEFORMATEX)));
                        Marshal.StructureToPtr(format, format2, false);
                        res = AviUtils.AVIStreamSetFormat(audioStream, ai, format2, Marshal.SizeOf(typeof(WAVEFORMATEX)));
                        Marshal.FreeHGlobal(format2);
                        if (res != 0)
                        {
                            AbortForError(temp, new Win32Exception((int)res), aviFile, videoStream, audioStream, compressdStream, cvState);
                            return;
                        }
                        {
                            var uSample = (int)format.nSamplesPerSec;
                            // The count is taken in 4-byte units. Each pass copies at most one
                            // second of audio, nAvgBytesPerSec bytes, into data and writes it.
                            var length = voice.Length >> 2;
                            var data = new Byte[format.nAvgBytesPerSec];
                            for (int i = 0, start = 0; i < length; )
                            {
                                // For example, at 48000 Hz and 192000 bytes per second, 480000
                                // bytes give 120000 units, and the writes are 192000, 192000 and
                                // then (120000-96000)*4 = 96000 bytes.
                                var len = Math.Min((int)format.nAvgBytesPerSec, (length - i) * 4);//ループの最後だけreadLengthが変わる
                                Buffer.BlockCopy(voice, start, data, 0, len);
                                AviUtils.AVIStreamWrite(audioStream, ai, uSample, data, len, 0, 0, 0);
                                i += uSample;
                                start += (int)format.nAvgBytesPerSec;
                                ai += uSample;
                            }
                        }
                    }
                    finally
                    {
                        buffer.Unlock();
                    }
                }
            }

            #endregion

            //VideoStream、CompressedStream解放
            AviUtils.AVIStreamRelease(compressdStream);
            // The compressed stream is released before the video stream it was made from.
            AviUtils.AVIStreamRelease(videoStream);
            if (audioStream != IntPtr.Zero)
            {
                AviUtils.AVIStreamRelease(audioStream);
            }
            // Aviファイルを閉じる
            AviUtils.AVIFileRelease(aviFile);
            if (cvState != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(cvState);
            }
            // An existing target is deleted first so the move can take its name. If that fails,
            // the temporary file is kept and the render ends as failed.
            if (File.Exists(FileName))
            {
                try
                {
                    File.Delete(FileName);
                }
                catch
                {
                    MessageBox.Show("ファイルが削除できませんでした", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    OnRenderingComplete(true, true);
                    return;
                }
            }

            try
            {
                // A successful move reports completion without error, passing on whether the user
                // canceled.
                File.Move(temp, FileName);
                OnRenderingComplete(isCanceled, false);
            }
            catch
            {
                MessageBox.Show("最終処理を完了できませんでした", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                OnRenderingComplete(true, true);
            }
        }

        /// <summary>
        /// 出力で使用するリソースを解放します。
        /// </summary>
        public override void Dispose()
        {
        }


        /// <summary>
        /// Releases whatever has been created, in the reverse order of creation: the compressed
        /// stream before the raw video stream it wraps, and the streams before the file. A zero
        /// handle means that step never ran.
        /// </summary>
        private void AbortForError(String file, Exception ex, IntPtr aviFile, IntPtr videoStream, IntPtr audioStream, IntPtr compressdStream, IntPtr cvState)
        {
            if (compressdStream != IntPtr.Zero)
            {
                AviUtils.AVIStreamRelease(compressdStream);
            }
            if (audioStream != IntPtr.Zero)
            {
                AviUtils.AVIStreamRelease(audioStream);
            }
            if (videoStream != IntPtr.Zero)
            {
                AviUtils.AVIStreamRelease(videoStream);
            }
            if (aviFile != IntPtr.Zero)
            {
                AviUtils.AVIFileRelease(aviFile);
                // The temporary file is deleted only when the AVI file had been opened, which is
                // when it could exist.
                File.Delete(file);
            }
            if (cvState != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(cvState);
            }
            // Every failure path ends by reporting the render as both canceled and failed.
            OnRenderingComplete(true, true);
        }
    }
}
