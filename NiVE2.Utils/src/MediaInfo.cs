using System;
using System.Drawing;

namespace NiVE2.Utils
{
	/// <summary>
	/// Describes one medium of an input: length in seconds, frame rate, what it holds, and its
	/// size.
	/// </summary>
	[Serializable]
	public class MediaInfo
	{
		public double FrameRate
		{
			get { return rate; }
		}

		public Size Size
		{
			get { return size; }
		}

		private double length;

		private double rate;

		private bool haveVideo;

		private bool haveAudio;

		private bool isImage;

		private Size size;

		public MediaInfo(double length, double frameRate, bool haveVideo, bool haveAudio, bool isImage, Size size)
		{
			this.length = length;
			this.rate = frameRate;
			this.haveVideo = haveVideo;
			this.haveAudio = haveAudio;
			this.isImage = isImage;
			this.size = size;
		}
	}
}
