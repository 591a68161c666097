/*
 * Serializable Version3 effect record; its explicit operator builds the current EffectData, and
 * CastAsData returns that conversion as object.
 */
using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Data.Project.Version3
{
	[Serializable]
	public class EffectData : ICastAsData
	{
		public int ItemCode = 0;
		public string EffectName = "";
		public string EffectPlugin = "";
		public int Turn = 0;
		public bool Enable = false;
		public object InnerData = null;
		public ExpressionData Expression = null;
		public Dictionary<string,PropertyBase> DefaultProperty = null;
		public Dictionary<string,KeyFrame[]> KeyFrame = null;

		public static explicit operator NiVE2.Data.Project.EffectData(EffectData data)
		{
			// This record has no Script map, so the result gets a new empty one. DefaultProperty,
			// KeyFrame and InnerData are assigned as the same references, while Expression goes
			// through its own explicit cast.
			return new NiVE2.Data.Project.EffectData() 
			{
				DefaultProperty = data.DefaultProperty,
				EffectName = data.EffectName,
				EffectPlugin = data.EffectPlugin,
				Enable = data.Enable,
				Expression = (NiVE2.Data.Project.ExpressionData)data.Expression,
				InnerData = data.InnerData,
				ItemCode = data.ItemCode,
				KeyFrame = data.KeyFrame,
				Script = new Dictionary<string, Data.Project.PropertyScriptData>(),
				Turn = data.Turn
			};
		}

		public object CastAsData()
		{
			return (NiVE2.Data.Project.EffectData)this;
		}

	}
}
