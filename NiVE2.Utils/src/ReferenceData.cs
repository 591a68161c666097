using System;
using System.IO;

namespace NiVE2.Utils
{
	/// <summary>
	/// Values shared by the whole process: time precision, the project's audio format and the
	/// folder of settings.
	/// </summary>
	public static class ReferenceData
	{
		/// <summary>
		/// Decimals every time is rounded to; enough that a time times a frame rate rounded to 5
		/// digits gives the whole frame back.
		/// </summary>
		public static int MinimumTimeDigit
		{
			get { return 10; }
		}

		/// <summary>
		/// 48 kHz, 16-bit, stereo PCM.
		/// </summary>
		public static WAVEFORMATEX WaveFormat
		{
			get { return waveFormat; }
		}

		/// <summary>
		/// Folder of settings, compiled expressions, the error log and the default swap files.
		/// </summary>
		public static string SettingPath
		{
			get { return settingPath; }
		}

		private static WAVEFORMATEX waveFormat = new WAVEFORMATEX()
		{
			wFormatTag = 1,
			nChannels = 2,
			nSamplesPerSec = 48000,
			nAvgBytesPerSec = 48000 * 4,
			nBlockAlign = 4,
			wBitsPerSample = 16,
			cbSize = 0
		};

		private static string settingPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setting");

		/// <summary>
		/// Number of sample frames in length seconds.
		/// </summary>
		public static int GetSampleSize(double length)
		{
			return (int)Math.Round(length * waveFormat.nSamplesPerSec, 0, MidpointRounding.ToEven);
		}

		/// <summary>
		/// Resamples one channel from sampleRate to the rate of WaveFormat, by linear interpolation.
		/// </summary>
		public static short[] Resampling(short[] data, int sampleRate)
		{
			if (sampleRate == waveFormat.nSamplesPerSec || data.Length == 0)
				return data;

			double step = (double)sampleRate / waveFormat.nSamplesPerSec;
			short[] result = new short[(int)Math.Round(data.Length / step, 0, MidpointRounding.ToEven)];
			for (int i = 0; i < result.Length; i++)
			{
				double pos = i * step;
				int index = Math.Min((int)pos, data.Length - 1);
				int next = Math.Min(index + 1, data.Length - 1);
				double rate = pos - index;
				result[i] = (short)Math.Round(data[index] * (1 - rate) + data[next] * rate, 0, MidpointRounding.ToEven);
			}
			return result;
		}
	}
}
