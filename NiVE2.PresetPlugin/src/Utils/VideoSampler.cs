using System;
using System.Runtime.InteropServices;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils {
	/// <summary>
	/// ビデオデータのサンプリングを行います。
	/// </summary>
	class VideoSampler : SamplerBase, ISampleGrabberCB {
		private double rate;
		private bool forceGet;
		private NBitmap buffer;

		/// <summary>
		/// <see cref="VideoSampler"/>クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="frameRate">フレームレート。</param>
		public VideoSampler(double frameRate) {
			// Stored as the duration of one frame in seconds, not frames per second.
			rate = 1 / frameRate;
			// Negative start time so that any sample time is accepted until a real one is set.
			SampleingTime = -1;
		}

		/// <summary>
		/// サンプリングが要求された時間にフレームがない場合に、前のフレームを繰り返し出力するかどうかを示す値を取得または設定します。
		/// </summary>
		public bool ForceGetFrame { get { return forceGet; } set { forceGet = value; } }

		/// <summary>
		/// サンプルデータの保存先のビットマップを指定します。
		/// </summary>
		/// <param name="image">イメージ。</param>
		public void SetBufferImage(NBitmap image) {
			buffer = image;
			Complete = false;
			SetOverTime(-1);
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
			if (buffer == null) return 0;
			if (SampleingTime <= SampleTime) {
				// Timestamp truncated to whole milliseconds; if the sample lies more than one
				// frame past the request, the requested frame was skipped, so only the overshoot
				// is reported, unless ForceGetFrame asks for the later frame instead.
				if (!forceGet && SampleingTime + rate < Util.Floor(SampleTime * 1000) * 0.001) SetOverTime(SampleTime);	//たくさん飛ばしてあれば
				else {
					byte[] data = buffer.GetData();
					// Copies BufferLen bytes with no size check, so the target bitmap must already
					// match the grabber's frame format.
					Marshal.Copy(pBuffer, data, 0, BufferLen);
					Complete = true;
				}
				// Called both on success and on overshoot; Complete tells the two apart.
				OnSampleComplete();
			}
			return 0;
		}

		#endregion
	}
}
