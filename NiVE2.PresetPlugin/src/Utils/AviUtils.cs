/*
 * Declares Win32 entry points from avifil32, winmm and msvfw32 for opening, reading, creating and
 * compressing AVI streams, together with the constants they take, plus one helper that splits a
 * number into digits. The expected order is AVIFileInit, then open or create a file and get or
 * create its streams, work on them, release each stream before its file, and finish with
 * AVIFileExit. Most calls return an HRESULT as uint, where zero means success. SetLastError lets
 * callers read the Win32 error code after a call.
 */
using System;
using System.Runtime.InteropServices;
using NiVE2.Utils;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// AVI API ラッパー関数
	/// </summary>
	static class AviUtils
	{
		#region 定数定義

		/// <summary>
		/// Stream type codes passed as fccType, for example to AVIFileGetStream; VfwSetting stores
		/// the video code in its COMPVARS2.
		/// </summary>
		public const uint streamtypeVIDEO = 0x73646976;
		public const uint streamtypeAUDIO = 0x73647561;

		/// <summary>
		/// Passed as the quality value so that the codec uses its own default.
		/// </summary>
		public const int ICQUALITY_DEFAULT = -1;

		/// <summary>
		/// Set in COMPVARS2.dwFlags to mark the structure as filled in, as VfwSetting's constructor
		/// does.
		/// </summary>
		public const uint ICMF_COMPVARS_VALID = 1;

		public const uint ICMF_CHOOSE_KEYFRAME = 0x0001;	// show KeyFrame Every box
		public const uint ICMF_CHOOSE_DATARATE = 0x0002;	// show DataRate box

		/// <summary>
		/// Codec messages for ICSendMessage that read or restore a codec's private state through a
		/// byte buffer; 0x4000 is the point where driver-defined messages start.
		/// </summary>
		public const uint ICM_GETSTATE = 0x4000 + 0;
		public const uint ICM_SETSTATE = 0x4000 + 1;

		/// <summary>
		/// Bits for the AVICOMPRESSOPTIONS flags that say whether its data rate and key-frame
		/// interval fields are used.
		/// </summary>
		public const uint AVICOMPRESSF_DATARATE = 0x00000002;
		public const uint AVICOMPRESSF_KEYFRAMES = 0x00000004;

		/// <summary>
		/// Mode bits for AVIFileOpen; combined, they create a new file and open it without sharing.
		/// </summary>
		public const uint OF_CREATE = 0x00001000;
		public const uint OF_SHARE_EXCLUSIVE = 0x00000010;

		#endregion

		#region DllImport

		/// <summary>
		/// Must run before any other AVIFile call, and must be paired with AVIFileExit once all
		/// files and streams are released.
		/// </summary>
		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern void AVIFileInit();

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern void AVIFileExit();

		/// <summary>
		/// On success, aviFile holds a handle that must be freed with AVIFileRelease; pclsidHandler
		/// may be IntPtr.Zero, in which case the handler is chosen from the file.
		/// </summary>
		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIFileOpen(
			out IntPtr aviFile,
			string fileName,
			uint mode,
			IntPtr pclsidHandler);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIFileRelease(IntPtr aviFile);

		/// <summary>
		/// lParam picks the n-th stream of type fccType, counting from zero; the returned stream is
		/// freed with AVIStreamRelease before its file is released.
		/// </summary>
		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIFileGetStream(
			IntPtr aviFile,
			ref IntPtr aviStream,
			uint fccType,
			int lParam);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamRelease(IntPtr aviStream);

		/// <summary>
		/// The returned handle is closed with AVIStreamGetFrameClose; lpbiWanted of zero asks for a
		/// default decompressed format.
		/// </summary>
		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern IntPtr AVIStreamGetFrameOpen(
			IntPtr aviStream,
			uint lpbiWanted);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern void AVIStreamGetFrameClose(IntPtr aviFrame);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern IntPtr AVIStreamGetFrame(
			IntPtr aviFrame,
			uint frameNum);

		/// <summary>
		/// Length and start are counted in stream samples, which are frames for video, so valid
		/// frames run from the start value to start plus length minus one.
		/// </summary>
		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamLength(IntPtr aviStream);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern int AVIStreamStart(IntPtr aviStream);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamInfo(
			IntPtr aviStream,
			ref AVISTREAMINFO aviStreamInfo,
			int structSize);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIFileInfo(
			IntPtr aviFile,
			ref AVIFILEINFO aviFileInfo,
			int lSize);

		/// <summary>
		/// Turns a four-character string into its code, as VfwSetting does for the handler; the
		/// ANSI entry point matches the default ANSI string marshalling.
		/// </summary>
		[DllImport("winmm.dll", EntryPoint = "mmioStringToFOURCCA", SetLastError = true)]
		public static extern int mmioStringToFOURCC(string sz, int uFlags);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIFileCreateStream(
			IntPtr aviFile,
			out IntPtr aviStream,
			ref AVISTREAMINFO aviStreamInfo);

		/// <summary>
		/// The stream and the options are each passed as a single ref, so only the case of one
		/// stream fits this signature.
		/// </summary>
		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern bool AVISaveOptions(
			IntPtr hwnd,
			uint uiFlags,
			int nStreams,
			ref IntPtr aviStream,
			[In] ref PAVICOMPRESSOPTIONS plpOptions);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIMakeCompressedStream(
			out IntPtr compressedStream,
			IntPtr aviStream,
			[In] ref AVICOMPRESSOPTIONS option,
			IntPtr pclsidHandler);

		/// <summary>
		/// The three overloads set a stream format from a video header, a PCM header or raw memory;
		/// cbFormat is the byte size of what is passed.
		/// </summary>
		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamSetFormat(
			IntPtr aviStream,
			int lPos,
			[In] ref BITMAPINFOHEADER biheader,
			int cbFormat);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamSetFormat(
			IntPtr aviStream,
			int lPos,
			[In] ref PCMWAVEFORMAT waveformat,
			int cbFormat);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamSetFormat(
			IntPtr aviStream,
			int lPos,
			IntPtr format,
			int cbFormat);

		/// <summary>
		/// The first overload passes the two count arguments as zero, so no counts come back; the
		/// second overload returns the bytes and samples read through ref.
		/// </summary>
		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamRead(
			IntPtr aviStream,
			int index,
			int length,
			IntPtr dstStream,
			int readLength,
			int reads,
			int readSample);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamRead(
			IntPtr aviStream,
			int index,
			int length,
			IntPtr dstStream,
			int readLength,
			ref int reads,
			ref int readSample);

		/// <summary>
		/// The last two ints are passed by value, so the counts of samples and bytes written are
		/// not returned.
		/// </summary>
		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamWrite(
			IntPtr aviStream,
			int index,
			int length,
			byte[] scan0,
			int dataSize,
			int dwFlags,
			int plSamples,
			int plBytes);

		/// <summary>
		/// A format can be read into caller memory whose size is given in formatSize, or straight
		/// into a fixed struct; formatSize is passed by ref in both cases.
		/// </summary>
		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamReadFormat(
			IntPtr stream,
			int index,
			IntPtr format,
			ref int formatSize);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamReadFormat(
			IntPtr stream,
			int index,
			ref PCMWAVEFORMAT format,
			ref int formatSize);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamReadFormat(
			IntPtr stream,
			int index,
			ref WAVEFORMATEX format,
			ref int formatSize);

		[DllImport("avifil32.dll", SetLastError = true)]
		public static extern uint AVIStreamReadFormat(
			IntPtr stream,
			int index,
			ref BITMAPINFOHEADER format,
			ref int formatSize);

		/// <summary>
		/// The two overloads differ only in whether lpData is a header or a raw pointer; pc is
		/// later freed with ICCompressorFree.
		/// </summary>
		[DllImport("msvfw32.dll", SetLastError = true)]
		public static extern bool ICCompressorChoose(
			IntPtr hwnd,
			uint uiFlags,
			[In] ref BITMAPINFOHEADER pvIn,
			[In] ref BITMAPINFOHEADER lpData,
			ref COMPVARS2 pc,
			string lpszTitle);

		[DllImport("msvfw32.dll", SetLastError = true)]
		public static extern bool ICCompressorChoose(
			IntPtr hwnd,
			uint uiFlags,
			[In] ref BITMAPINFOHEADER pvIn,
			IntPtr lpData,
			ref COMPVARS2 pc,
			string lpszTitle);

		[DllImport("msvfw32.dll", SetLastError = true)]
		public static extern void ICCompressorFree(
			[In] ref COMPVARS2 pc);

		/// <summary>
		/// dw1 is sent as a pointer to the byte array; for ICM_GETSTATE, the array must already be
		/// large enough to hold the state.
		/// </summary>
		[DllImport("msvfw32.dll", SetLastError = true)]
		public static extern uint ICSendMessage(
			IntPtr hic,
			uint wMsg,
			byte[] dw1,
			uint dw2);

		#endregion

		#region utility

		/// <summary>
		/// Splits num into an integer mantissa and a count of decimal digits, so that num equals
		/// mantissa divided by 10 to the power cardinal. For 3.25, the text splits into "3" and
		/// "25", so cardinal is 2, coefficient reaches 100 and mantissa is 325.
		/// </summary>
		public static void SeparationPoint(double num, out int mantissa, out int cardinal)
		{
			string snum = num.ToString();
			string[] s = snum.Split('.');
			if(s.Length > 1)
				cardinal = s[1].Length;
			else
				cardinal = 0;
			long coefficient = 1;
			for(int i = 0; i < cardinal; i++)
			{
				coefficient *= 10;
				// This stops scaling before the scaled number exceeds the int range, and keeps the
				// digits scaled so far. The later cast to int would otherwise overflow.
				if(double.Parse(snum) * coefficient > int.MaxValue)
				{
					coefficient /= 10;
					cardinal = i;
					break;
				}
			}
			// For 98765432.12, the loop stops at the second digit because 9876543212 is above
			// int.MaxValue; coefficient falls back to 10, cardinal to 1, and mantissa becomes
			// 987654321.
			mantissa = (int)(double.Parse(snum) * coefficient);
		}

		#endregion
	}
}
