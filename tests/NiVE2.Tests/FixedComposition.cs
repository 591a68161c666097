/*
 * Gives code that takes an IComposition a fixed size and a resolution rate of 1. Every other
 * property and method throws NotSupportedException, so any read beyond those two fails at once
 * instead of returning a made-up value. The two events take and drop handlers without throwing,
 * and neither is ever raised.
 */
using System;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

namespace NiVE2.Tests
{
	/// <summary>
	/// A composition of a fixed size at full preview rate, for inputs that read only those.
	/// </summary>
	internal class FixedComposition : IComposition
	{
		/// <summary>
		/// Set once by the constructor and read only by Size.
		/// </summary>
		private readonly Size size;
		public FixedComposition(Size size) { this.size = size; }
		public Size Size => size;
		public double ResolutionRate => 1;
		/// <summary>
		/// Each member from here on throws when read or called, so a test that reaches one learns
		/// that its input needs more than size and rate.
		/// </summary>
		public int ItemCode => throw new NotSupportedException();
		public int Count => throw new NotSupportedException();
		public int MotionBlurSampling => throw new NotSupportedException();
		public double Length => throw new NotSupportedException();
		public double FrameRate => throw new NotSupportedException();
		public double ShutterAngle => throw new NotSupportedException();
		public double ShutterPhase => throw new NotSupportedException();
		public bool KeepFrameRate => throw new NotSupportedException();
		public bool EnableMotionBlur => throw new NotSupportedException();
		public bool EnableFrameBlend => throw new NotSupportedException();
		public CompositionSetting Setting => throw new NotSupportedException();
		public CompositionState State => throw new NotSupportedException();
		/// <summary>
		/// Unlike the throwing members, subscribing and unsubscribing succeed here; the handler is
		/// never stored.
		/// </summary>
		public event EventHandler CompositionStateChanged { add { } remove { } }
		public event EventHandler LayerCountChanged { add { } remove { } }
		public ILayer[] GetLayer() => throw new NotSupportedException();
		public ILayer GetActiveCamera() => throw new NotSupportedException();
		public ILayer GetActiveCamera(double time) => throw new NotSupportedException();
		public ReadOnlyDictionary<string, PropertyBase> GetDefaultCameraProperty() => throw new NotSupportedException();
		public double GetFieldOfView(double zoom) => throw new NotSupportedException();
		public double GetFieldOfView(double zoom, bool vertical) => throw new NotSupportedException();
		public double GetSampleTime(double time, int sample) => throw new NotSupportedException();
		public Roi GetRoi(ILayer layer, double time, LayerPropertyContainer property) => throw new NotSupportedException();
		public EffectedNBitmap GetEffectedImage(ILayer layer, double time, LayerPropertyContainer property) => throw new NotSupportedException();
		public NBitmap RenderingImage(double time) => throw new NotSupportedException();
		public byte[] RenderingAudio(double time, double length) => throw new NotSupportedException();
		public bool CheckAudio() => throw new NotSupportedException();
	}
}
