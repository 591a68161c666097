/*
 * Serializable Version4 composition record that turns itself into the current CompositionData.
 * Scalar fields are copied, the layers and renderer data pass through the Version4 explicit casts,
 * and Setting is assigned unchanged. CastAsData runs that conversion and returns the result as
 * object.
 */
using System;
using NiVE2.Utils;

namespace NiVE2.Data.Project.Version4
{
	[Serializable]
	public class CompositionData : ICastAsData
	{
		public int ItemCode = 0;
		public string CompositionName = "";
		public double ResolutionRatio = 0;


		public bool EnableFrameBlend = false;
		public bool EnableMotionBlur = false;
		public bool EnableShy = false;
		public CompositionSetting Setting = null;
		public RendererData RendererData = null;
		public LayerData[] Layer = null;


		public static explicit operator NiVE2.Data.Project.CompositionData(CompositionData data)
		{
			var nds = new NiVE2.Data.Project.CompositionData();
			nds.CompositionName = data.CompositionName;
			nds.EnableFrameBlend = data.EnableFrameBlend;
			nds.EnableMotionBlur = data.EnableMotionBlur;
			nds.EnableShy = data.EnableShy;
			nds.ItemCode = data.ItemCode;
			// A null Layer array gives a null result. Otherwise there is one converted entry per
			// source layer, in the same order, so a two-layer composition yields two.
			if(data.Layer != null){
				nds.Layer = new NiVE2.Data.Project.LayerData[data.Layer.Length];
				for(int i=0;i<data.Layer.Length;i++){
					nds.Layer[i] = (NiVE2.Data.Project.LayerData)data.Layer[i];
				}
			}
			// The Version4 RendererData operator calls Clone on its Setting, so a non-null
			// RendererData here needs a non-null Setting.
			nds.RendererData = (NiVE2.Data.Project.RendererData)data.RendererData;
			nds.ResolutionRatio = data.ResolutionRatio;
			nds.Setting = data.Setting;
			return nds;
		}

		public object CastAsData()
		{
			return (NiVE2.Data.Project.CompositionData)this;
		}

	}
}
