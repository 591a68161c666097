/*
 * Provides helpers for Windows plugins. It measures screen DPI scale factors once, the first time
 * the class is used. It serializes a WAVEFORMATEX into wave-format bytes, optionally wrapped in
 * RIFF, fmt and data chunk headers. It also reports whether a key is held down at the moment of
 * the call. The two native imports back these helpers: mmioStringToFOURCC builds the chunk IDs and
 * GetAsyncKeyState reads the keyboard.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NiVE2.Utils;

namespace NiVE2.Plugin.Utils
{
    public static class PluginUtils
    {
        /// <summary>
        /// コンパチビリティを向上させるのに用いる、DPIから得られる拡大率X、Augment rate by DPIX, to improve compatibility。
        /// <para>*.auidin・*.auoin・*.auofの作成には必要。Need to create *.auidin, *.auoin and *.auof。</para>
        /// </summary>
        public static readonly float DpiXRate = 1;
        /// <summary>
        /// コンパチビリティを向上させるのに用いる、DPIから得られる拡大率Y、Augment rate by DPIY, to improve compatibility。
        /// <para>*.auidin・*.auoin・*.auofの作成には必要。Need to create *.auidin, *.auoin and *.auof。</para>
        /// </summary>
        public static readonly float DpiYRate = 1;

        /// <summary>
        /// Packs a four-character string into the 32-bit ID used in RIFF chunk headers. Every call
        /// here passes 0 as the flag, so no case conversion is requested. The ID "fmt " needs its
        /// trailing space to make four characters.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "mmioStringToFOURCCA")]
        internal static extern int mmioStringToFOURCC(string id, int flag);

        [DllImport("user32.dll")]
        internal static extern short GetAsyncKeyState(Keys key);

        /// <summary>
        /// Field initializers run first, so the value 1 above holds only until this body replaces
        /// it with DPI / 96. At 96 DPI the rate stays 1; at 144 DPI it becomes 1.5. A control is
        /// created only to obtain a Graphics, and both are disposed.
        /// </summary>
        static PluginUtils()
        {
            using (var form = new Control())
            {
                form.CreateControl();
                using (Graphics g = form.CreateGraphics())
                {
                    DpiXRate = g.DpiX / 96f;
                    DpiYRate = g.DpiY / 96f;
                }
            }
        }

        /// <summary>
        /// デシリアライズされた音声のフォーマットデータを取得する、Getting the format data of deserialized voice。
        /// </summary>
        /// <param name="format">INPUT_INFO.audio_formatまたはOUTPUT_INFO.audio_format</param>
        /// <param name="cbData">INPUT_INFO.audio_format_extraまたはOUTPUT_INFO.audio_format_extra</param>
        /// <param name="dataLength">INPUT_INFO.audio_nさいずまたはOUTPUT_INFO.audio_nさいず</param>
        /// <param name="formatOnly">ヘッダ＆データチャンクを含むか、Includes the header + data chunks？</param>
        /// <returns>デシリアライズされたデータ、Deserialized data。</returns>
        public static byte[] GetFormatData(WAVEFORMATEX format, IntPtr cbData, int dataLength, bool formatOnly)
        {
            // When formatOnly is true, only the fmt chunk body is returned. Otherwise the RIFF
            // header, the fmt chunk header and the data chunk header are added around it; the
            // sample bytes themselves are never included.
            List<byte> list = new List<byte>();

            // The fmt chunk holds only the six fields before cbSize, which take 16 bytes in the
            // standard WAVEFORMATEX layout. The RIFF size 36 counts 4 bytes for "WAVE", 8 for the
            // fmt header, 16 for the fields and 8 for the data header, plus dataLength.
            if (format.cbSize == 0)
            {
                if (!formatOnly)
                {
                    list.AddRange(BitConverter.GetBytes(mmioStringToFOURCC("RIFF", 0)));
                    list.AddRange(BitConverter.GetBytes(dataLength + 36));
                    list.AddRange(BitConverter.GetBytes(mmioStringToFOURCC("WAVE", 0)));
                    list.AddRange(BitConverter.GetBytes(mmioStringToFOURCC("fmt ", 0)));
                    list.AddRange(BitConverter.GetBytes(16));
                }
                list.AddRange(BitConverter.GetBytes(format.wFormatTag));
                list.AddRange(BitConverter.GetBytes(format.nChannels));
                list.AddRange(BitConverter.GetBytes(format.nSamplesPerSec));
                list.AddRange(BitConverter.GetBytes(format.nAvgBytesPerSec));
                list.AddRange(BitConverter.GetBytes(format.nBlockAlign));
                list.AddRange(BitConverter.GetBytes(format.wBitsPerSample));
            }
            else
            {
                // Copies cbSize bytes of extra format data from cbData, which must point to at
                // least that many readable bytes.
                byte[] buf = new byte[format.cbSize];
                Marshal.Copy(cbData, buf, 0, buf.Length);

                if (!formatOnly)
                {
                    list.AddRange(BitConverter.GetBytes(mmioStringToFOURCC("RIFF", 0)));
                    // Two more bytes than the plain case, for cbSize itself, plus the extra data.
                    // For cbSize 22, the fmt chunk size is 40 and the RIFF size is dataLength +
                    // 60.
                    list.AddRange(BitConverter.GetBytes(dataLength + 38 + buf.Length));
                    list.AddRange(BitConverter.GetBytes(mmioStringToFOURCC("WAVE", 0)));
                    list.AddRange(BitConverter.GetBytes(mmioStringToFOURCC("fmt ", 0)));
                    list.AddRange(BitConverter.GetBytes(18 + buf.Length));
                }
                list.AddRange(BitConverter.GetBytes(format.wFormatTag));
                list.AddRange(BitConverter.GetBytes(format.nChannels));
                list.AddRange(BitConverter.GetBytes(format.nSamplesPerSec));
                list.AddRange(BitConverter.GetBytes(format.nAvgBytesPerSec));
                list.AddRange(BitConverter.GetBytes(format.nBlockAlign));
                list.AddRange(BitConverter.GetBytes(format.wBitsPerSample));
                list.AddRange(BitConverter.GetBytes(format.cbSize));
                list.AddRange(buf);
            }

            // Only the data chunk ID and its length are written. The dataLength sample bytes must
            // follow the returned array for the header to describe a complete file.
            if (!formatOnly)
            {
                list.AddRange(BitConverter.GetBytes(mmioStringToFOURCC("data", 0)));
                list.AddRange(BitConverter.GetBytes(dataLength));
            }

            return list.ToArray();
        }

        /// <summary>
        /// Ctrlキーが押されているか、Is Ctrl key pressed？
        /// </summary>
        /// <returns>押下状態、Press status。</returns>
        public static bool DownCtrl()
        {
            // The short result is widened to int, and the mask keeps only bit 0x8000, which is set
            // while the key is down. The low bit, which reports a press since an earlier call, is
            // ignored.
            return (GetAsyncKeyState(Keys.ControlKey) & 0x8000) != 0;
        }

        /// <summary>
        /// Shiftキーが押されているか、Is Shift key pressed？
        /// </summary>
        /// <returns>押下状態、Press status。</returns>
        public static bool DownShift()
        {
            return (GetAsyncKeyState(Keys.ShiftKey) & 0x8000) != 0;
        }

        /// <summary>
        /// 特定キーが押されているか、Is specific key pressed？
        /// </summary>
        /// <param name="key">取得するキー、Ggetting key。</param>
        /// <returns>押下状態、Press status。</returns>
        public static bool DownKey(Keys key)
        {
            // Works like DownCtrl and DownShift, but for any key code.
            return (GetAsyncKeyState(key) & 0x8000) != 0;
        }
    }
}
