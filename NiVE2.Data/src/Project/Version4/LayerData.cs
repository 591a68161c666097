/*
 * Serializable Version4 layer record that converts itself into the current LayerData. Compared
 * with the Version3 layer, it also holds ParentSetTime and ParentSetTimeProperty, and the operator
 * carries both across. The effects, the input and both materials use the Version4 explicit casts.
 * The other fields are copied or shared by reference, and CastAsData returns the result as object.
 */
using System;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

namespace NiVE2.Data.Project.Version4
{
	[Serializable]
	public class LayerData : ICastAsData
	{
		public int ItemCode = 0;
		public string LayerName = "";
		public string LayerBaseName = "";
		public int Turn = 0;
		public int ParentItem = 0;
		public int InputChildCode = 0;
		public double ResolutionRatio = 0;
		public double Position = 0;
		public double InPoint = 0;
		public double OutPoint = 0;
		public double Duration = 0;
		public double ParentSetTime = 0;


		public bool HaveVideo = false;
		public bool HaveAudio = false;
		public bool IsImage = false;
		public bool EnableVideo = false;
		public bool EnableAudio = false;
		public bool EnableEffect = false;
		public bool Shy = false;
		public bool Reverse = false;
		public FrameBlendMode FrameBlendMode = FrameBlendMode.None;
		public InputData Input = null;
		public LayerSwitch Switch = null ;
		public MaterialData LayerMaterial = null;
		public MaterialData InputMaterial = null;
		public EffectData[] Effect = null;
		public ReadOnlyDictionary<string,PropertyBase> ParentSetTimeProperty = null;


		/// <summary>
		/// Each of this class's fields is assigned below. The order is free, because every line
		/// reads only from data.
		/// </summary>
		public static explicit operator NiVE2.Data.Project.LayerData(LayerData data)
		{
			var nds = new NiVE2.Data.Project.LayerData();
			nds.Duration = data.Duration;
			// A null Effect array stays null. Otherwise the new array matches the source's length,
			// so the loop bound on nds.Effect.Length is the same as data.Effect.Length.
			if(data.Effect != null){
				nds.Effect = new NiVE2.Data.Project.EffectData[data.Effect.Length];
				for(int i=0;i<nds.Effect.Length;i++){
					nds.Effect[i] = (NiVE2.Data.Project.EffectData)data.Effect[i];
				}
			}
			nds.EnableAudio = data.EnableAudio;
			nds.EnableEffect = data.EnableEffect;
			nds.EnableVideo = data.EnableVideo;
			nds.FrameBlendMode = data.FrameBlendMode;
			nds.HaveAudio = data.HaveAudio;
			nds.HaveVideo = data.HaveVideo;
			nds.InPoint = data.InPoint;
			// The Version4 InputData operator copies the input's fields. The Version4 MaterialData
			// casts below give each material an empty Script map.
			nds.Input = (NiVE2.Data.Project.InputData)data.Input;
			nds.InputChildCode = data.InputChildCode;
			nds.InputMaterial = (NiVE2.Data.Project.MaterialData)data.InputMaterial;
			nds.IsImage = data.IsImage;
			nds.ItemCode = data.ItemCode;
			nds.LayerBaseName = data.LayerBaseName;
			nds.LayerMaterial = (NiVE2.Data.Project.MaterialData)data.LayerMaterial;
			nds.LayerName = data.LayerName;
			nds.OutPoint = data.OutPoint;
			nds.ParentItem = data.ParentItem;
			nds.ParentSetTime = data.ParentSetTime;
			// ParentSetTimeProperty, like Switch further down, is assigned as the same reference,
			// so the new layer and this record share it.
			nds.ParentSetTimeProperty = data.ParentSetTimeProperty;
			nds.Position = data.Position;
			nds.ResolutionRatio = data.ResolutionRatio;
			nds.Reverse = data.Reverse;
			nds.Shy = data.Shy;
			nds.Switch = data.Switch;
			nds.Turn = data.Turn;
			return nds;
		}

		public object CastAsData()
		{
			return (NiVE2.Data.Project.LayerData)this;
		}

	}
}
