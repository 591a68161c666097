/*
 * Holds three per-layer boolean switches with member-wise cloning and value equality. GetHashCode
 * stays reference-based.
 */
using System;

namespace NiVE2.Plugin.Utils
{
	[Serializable()]
	public class LayerSwitch : ICloneable
	{
		bool motionBlur;
		bool quality;
		bool enable3D;

		public bool MotionBlur
		{
			get{ return this.motionBlur; }
			set{ this.motionBlur = value; }
		}

		public bool HighRenderingQuality
		{
			get{ return this.quality; }
			set{ this.quality = value; }
		}

		public bool Enable3D
		{
			get{ return this.enable3D; }
			set{ this.enable3D = value; }
		}

		/// <summary>
		/// All three fields are value types, so the clone shares no state with the original.
		/// </summary>
		public object Clone()
		{
			return
				new LayerSwitch()
				{
					Enable3D = this.Enable3D,
					MotionBlur = this.MotionBlur,
					HighRenderingQuality= this.HighRenderingQuality,
				};
		}

		public bool Equals(LayerSwitch obj)
		{
			return this.Enable3D == obj.Enable3D &&
				this.MotionBlur == obj.MotionBlur &&
				this.HighRenderingQuality == obj.HighRenderingQuality;
		}

		public override bool Equals(object obj)
		{
			if (obj is LayerSwitch)
				return this.Equals((LayerSwitch)obj);
			else
				return false;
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
