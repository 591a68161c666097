/*
 * Renders the composition frame by frame and writes an .nvv file. The file holds a header, a table
 * of per-frame byte counts, PNG-encoded frames, and optionally audio appended at the end.
 * StartRendering first writes the header with placeholder sizes. Each frame is then rendered and
 * its length filled into the table, with the stream seeking back and forth between the table and
 * the data area. The frame count and total image size are patched in afterwards. GetSetting and
 * SetSetting round-trip the file name and time range, and Initialize must supply the composition
 * before rendering.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Plugin.Utils;

namespace NiVE2.PresetPlugin.Output
{
    public class NVVOutput : OutputBase
    {
        /// <summary>
        /// Composition from Initialize; it provides the frame rate, size, frames and audio for
        /// StartRendering.
        /// </summary>
        IComposition comp;

        public override string PluginName
        {
            get { return "NVV Output"; }
        }

        public override string Author
        {
            get { return "Sample Author"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "NiVE Video形式(*.nvv)でコンポジションを書き出します。"; }
        }

        public override bool CanVideo
        {
            get { return true; }
        }

        public override bool CanAudio
        {
            get { return true; }
        }

        public override bool HaveSettingWindow
        {
            get { return false; }
        }

        public override string CorrespondingType
        {
            get { return "NiVE Video (*.nvv)|*.nvv"; }
        }

        public override string DefaultExtension
        {
            get { return ".nvv"; }
        }

        public override void Initialize(IComposition composition)
        {
            this.comp = composition;
        }

        public override void Setting(IntPtr hwnd)
        {
        }

        public override OutputSetting GetSetting()
        {
            // The plugin's full type name is stored with the settings alongside the file name and
            // time range.
            return new OutputSetting(typeof(NVVOutput).FullName, this.FileName, this.StartTime, this.EndTime);
        }

        public override void SetSetting(OutputSetting setting)
        {
            this.StartTime = setting.StartTime;
            this.EndTime = setting.EndTime;
            this.FileName = setting.FileName;
        }

        public override void StartRendering()
        {
            try
            {
                // The stream is opened for read and write and overwrites any existing file; the
                // header is patched by seeking later on.
                FileStream fs = new FileStream(this.FileName, FileMode.Create, FileAccess.ReadWrite);
                BinaryWriter bw = new BinaryWriter(fs);

                // Seconds between frames, for example 1/30 at 30 fps.
                double addTime = 1 / comp.FrameRate;
                bool cancel = false;
                bool error = false;
                // Both ends of the range are included: 0 to 1 second at 30 fps gives 1 * 30 + 1 =
                // 31 frames.
                int frameCount = (int)Math.Round((EndTime - StartTime) * comp.FrameRate + 1, 0, MidpointRounding.ToEven);

                int per1, per0;
                // per0 comes back as an exponent and is written as 10 raised to that power.
                AviUtils.SeparationPoint(comp.FrameRate, out per1, out per0);
                per0 = (int)Math.Pow(10.0, per0);

                // Describes the 32-bit, uncompressed frame size; the struct is copied into a byte
                // array of exactly its own size so it can be written raw.
                BITMAPINFOHEADER bInfo = new BITMAPINFOHEADER();
                bInfo.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
                bInfo.biHeight = comp.Size.Height;
                bInfo.biWidth = comp.Size.Width;
                bInfo.biBitCount = 32;
                bInfo.biPlanes = 1;
                bInfo.biSizeImage = (uint)(bInfo.biHeight * bInfo.biWidth * 4);
                bInfo.biCompression = 0;
                byte[] temp = new byte[bInfo.biSize];
                GCHandle gh = GCHandle.Alloc(temp, GCHandleType.Pinned);
                Marshal.StructureToPtr(bInfo, gh.AddrOfPinnedObject(), false);
                gh.Free();
                // Header: short 1 at offset 0, then the audio flag short at offset 2, the frame
                // count int at offset 4, the two frame-rate ints, the bitmap header, and the
                // table's byte length as a long.
                bw.Write((short)1);
                if (comp.CheckAudio())
                    bw.Write((short)1);
                else
                    bw.Write((short)0);
                bw.Write(frameCount);
                bw.Write(per1);
                bw.Write(per0);
                bw.Write(temp);
                bw.Write((long)frameCount * 4);
                long frameSizePos = fs.Position;
                // One zero int per planned frame reserves the frame-size table, which the loop
                // fills in place.
                for (int i = 0; i < frameCount; i++)
                    bw.Write(0);

                long frameLengthPos = fs.Position;
                // Placeholder for the total PNG byte count, patched after the loop.
                bw.Write((long)0);

                long start = fs.Position;
                long imageSize = 0;

                int count = 0;
                double pos = StartTime;
                // Holds a lock on temporary cache space for two 32-bit frames while rendering.
                LockTemporalCache cache = new LockTemporalCache(comp.Size.Width * comp.Size.Height * 4 * 2);
                cache.Lock();
                try
                {
                    for (; count < frameCount; count++)
                    {
                        // Frame time is rounded to ReferenceData.MinimumTimeDigit decimals to
                        // match the composition's time resolution.
                        NBitmap bmp = comp.RenderingImage(Math.Round(pos, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven));
                        System.Drawing.Bitmap b = bmp.ToBitmap();
                        System.IO.MemoryStream ms = new System.IO.MemoryStream();
                        b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

                        byte[] imgData = ms.ToArray();
                        ms.Dispose();
                        b.Dispose();
                        bmp.Dispose();
                        bmp = null;
                        imageSize += imgData.LongLength;
                        // The frame's length goes into its table slot, and then its bytes go at
                        // the end of the data written so far; both positions advance for the next
                        // frame.
                        fs.Seek(frameSizePos, SeekOrigin.Begin);
                        bw.Write(imgData.Length);
                        frameSizePos += 4;
                        fs.Seek(start, SeekOrigin.Begin);
                        bw.Write(imgData);
                        start = fs.Position;
                        // When progress reporting returns true the loop stops without advancing
                        // pos. Count is raised first only if another frame would have followed.
                        if (OnRenderingProgress(pos))
                        {
                            if (pos + addTime < EndTime)
                                count++;
                            cancel = true;
                            break;
                        }
                        pos += addTime;
                    }
                }
                catch (Exception ex)
                {
                    cancel = true;
                    error = true;
                    ErrorLogData.Log(ex, System.IO.Path.Combine(ReferenceData.SettingPath, "errorlog.xml"));
                }
                cache.Unlock();
                // Replaces the planned frame count with the number of frames actually counted.
                fs.Seek(4, SeekOrigin.Begin);
                bw.Write(count);
                fs.Seek(frameLengthPos, SeekOrigin.Begin);
                bw.Write(imageSize);
                if (error)
                {
                    // After an error the audio flag is cleared, so no audio section is expected.
                    fs.Seek(2, SeekOrigin.Begin);
                    bw.Write((short)0);
                }
                else
                {


                    // Audio covers StartTime up to the last pos reached, and is skipped when that
                    // span is zero.
                    if (comp.CheckAudio() && pos - StartTime > 0)
                    {
                        byte[] w = null;
                        try
                        {
                            w = comp.RenderingAudio(StartTime, pos - StartTime);
                        }
                        catch (Exception ex)
                        {
                            error = true;
                            cancel = true;
                            ErrorLogData.Log(ex, System.IO.Path.Combine(ReferenceData.SettingPath, "errorlog.xml"));
                        }
                        if (!error)
                        {
                            // The audio section goes at the end of the file: a short giving the
                            // format block's length, the format block, then the raw samples.
                            byte[] formatData = PluginUtils.GetFormatData(NiVE2.Utils.ReferenceData.WaveFormat, IntPtr.Zero, w.Length, false);
                            fs.Seek(0, SeekOrigin.End);
                            bw.Write((short)formatData.Length);
                            bw.Write(formatData);
                            bw.Write(w);
                        }
                    }
                }
                bw.Flush();
                bw.Close();
                fs.Dispose();
                OnRenderingComplete(cancel, error);
            }
            catch (Exception)
            {
                // Any failure outside the frame and audio handlers, such as opening the file, is
                // reported as both cancelled and errored.
                OnRenderingComplete(true, true);
            }
        }

        public override void Dispose()
        {
        }
    }
}
