/*
 * A sample-grabber callback that copies decoded audio into a caller-supplied buffer covering
 * SampleingTime onward. SetBuffer must be called before each request, and completion is reported
 * through SamplerBase.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils {
	/// <summary>
	/// オーディオデータのサンプリングを行います。
	/// </summary>
	class AudioSampler : SamplerBase, ISampleGrabberCB {
		private int rate, block, cur;
		private double curTime;
		private double length;
		private byte[] buf;

		/// <summary>
		/// <see cref="AudioSampler"/>クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="sampleRate">サンプリングレート。</param>
		/// <param name="blockSize">チャンネル数×サンプルあたりのバイト数。</param>
		public AudioSampler(int sampleRate, int blockSize) {
			rate = sampleRate;
			block = blockSize;
		}

		/// <summary>
		/// サンプルデータの保存先の配列を指定します。
		/// </summary>
		/// <param name="buffer">バッファ。</param>
		public void SetBuffer(byte[] buffer) {
			buf = buffer;
			cur = 0;
			// Buffer duration in seconds: 176400 bytes with block 4 at 44100 Hz is 1.0 s.
			if (buffer != null) length = (double)(buffer.Length / block) / rate;
			Complete = false;
		}

		#region ISampleGrabberCB メンバ

		/// <summary>
		/// (実装していません)
		/// </summary>
		/// <param name="SampleTime">(実装していません)</param>
		/// <param name="pSample">(実装していません)</param>
		/// <returns>(実装していません)</returns>
		public uint SampleCB(double SampleTime, IMediaSample pSample) {
			return 0;
		}

		/// <summary>
		/// サンプリング時に実行され、バッファリングされたサンプルをセットされた配列に保存します。
		/// </summary>
		/// <param name="SampleTime">サンプリングされた時間(秒単位)</param>
		/// <param name="pBuffer">サンプルデータが格納されたバッファ。</param>
		/// <param name="BufferLen">サンプルデータのバイト単位でのサイズ。</param>
		/// <returns>通常は0</returns>
		public uint BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen) {
			if (buf == null) return 0;
			// If nothing has been copied and a sample starts after the window ends, the overrun
			// time is recorded and completion is signalled with Complete still false.
			if (cur <= 0 && SampleTime > SampleingTime + length) {
				SetOverTime(SampleTime);
				OnSampleComplete();
			} else if (SampleTime + (double)(BufferLen / block) / rate > SampleingTime) {
				// A timestamp that is not later than the previous one restarts filling from offset
				// 0.
				if (curTime >= SampleTime) cur = 0;
				if (SampleTime < SampleingTime) {
					// Skips the part before the window: 0.1 s early at 44100 Hz with block 4 skips
					// 17640 bytes.
					int start = (int)((SampleingTime - SampleTime) * rate) * block;
					IntPtr intPtr = Util.AddIntPtr(pBuffer, start);
					Marshal.Copy(intPtr, buf, 0, Util.Min(buf.Length, BufferLen - start));
					cur += Util.Min(buf.Length, BufferLen - start);
				} else {
					// A first sample that starts after the window begins is placed at the gap's
					// offset.
					if (cur == 0) cur = (int)((SampleTime - SampleingTime) * rate) * block;
					Marshal.Copy(pBuffer, buf, cur, Util.Min(buf.Length - cur, BufferLen));
					cur += Util.Min(buf.Length - cur, BufferLen);
				}
				if (cur >= buf.Length) {
					Complete = true;
					OnSampleComplete();
				}
				curTime = SampleTime;
			}
			return 0;
		}

		#endregion
	}
}
