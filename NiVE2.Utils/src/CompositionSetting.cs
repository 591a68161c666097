/*
 * Serializable description of a composition: name, renderer name, pixel size, frame rate, length,
 * shutter angle and phase, sampling, and a keep-frame-rate flag. Length is rounded to
 * ReferenceData.MinimumTimeDigit decimal places with round-half-to-even, both in the constructor
 * and in its setter, so stored lengths stay at that precision. Clone copies each property into a
 * new instance, and Equals compares all of them.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;

namespace NiVE2.Utils
{
	[Serializable]
	public class CompositionSetting:ICloneable
	{
		private int sample;

		private double rate;

		private double l;

		private double sAngle;

		private double sTime;

		/// <summary>
		/// Data serialized without this field still deserializes, leaving the flag false.
		/// </summary>
		[OptionalField]
		private bool keepFrameRate;

		public int Sampling
		{
			get { return sample; }
			set { sample = value; }
		}

		public double FrameRate
		{
			get { return rate; }
			set { rate = value; }
		}

		public double Length
		{
			get { return l; }
			// A value exactly halfway between two steps rounds to the even final digit instead of
			// always upward.
			set { l = Math.Round(value, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven); }
		}

		public double ShutterAngle
		{
			get { return sAngle; }
			set { sAngle = value; }
		}

		public double ShutterPhase
		{
			get { return sTime; }
			set { sTime = value; }
		}

		public bool KeepFrameRate
		{
			get { return keepFrameRate; }
			set { keepFrameRate = value; }
		}

		private string name = "";

		private string render = "";

		private Size s = new Size();

		public CompositionSetting()
		{ }

		/// <summary>
		/// The shutterTime argument becomes ShutterPhase.
		/// </summary>
		public CompositionSetting(string compositionName, string renderer, Size size, double frameRate, double length, double shutterAngle, double shutterTime, int sampling)
		{
			name = compositionName;
			render = renderer;
			s = size;
			rate = frameRate;
			// Rounded the same way as in the Length setter; the other values are stored as given.
			l = Math.Round(length, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
			sAngle = shutterAngle;
			sTime = shutterTime;
			sample = sampling;
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string Renderer
		{
			get { return render; }
			set { render = value; }
		}

		public Size Size
		{
			get { return s; }
			set { s = value; }
		}

		public object Clone()
		{
			// Values go through the setters, so Length is rounded again, which leaves an already
			// rounded value unchanged; Size is a struct and is copied by value.
			return new CompositionSetting()
			{
				FrameRate = this.FrameRate,
				KeepFrameRate = this.KeepFrameRate,
				Length = this.Length,
				Name = this.Name,
				Renderer = this.Renderer,
				Sampling = this.Sampling,
				ShutterAngle = this.ShutterAngle,
				ShutterPhase = this.ShutterPhase,
				Size = this.Size
			};
		}

		public bool Equals(CompositionSetting obj)
		{
			// Doubles are compared with ==, so they must match exactly; Size uses its value
			// equality.
			return (this.FrameRate == obj.FrameRate && this.KeepFrameRate == obj.KeepFrameRate && this.Length == obj.Length
				&& this.Name.Equals(obj.Name) && this.Renderer.Equals(obj.Renderer) && this.Sampling == obj.Sampling
				&& this.ShutterAngle == obj.ShutterAngle && this.ShutterPhase == obj.ShutterPhase && this.Size == obj.Size);
		}

		public override bool Equals(object obj)
		{
			// Any object that is not a CompositionSetting, null included, compares unequal.
			return obj is CompositionSetting && this.Equals((CompositionSetting)obj);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override string ToString()
		{
			return base.ToString();
		}
	}
}
