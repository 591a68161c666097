/*
 * Serializable Version5 effect record. Unlike the Version3 and Version4 effect records, it carries
 * a Script map. The explicit operator copies the plain fields and rebuilds that map entry by
 * entry, and CastAsData returns the converted effect as object.
 */
using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Data.Project.Version5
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
		public Dictionary<string,PropertyScriptData> Script = null;

		public static explicit operator NiVE2.Data.Project.EffectData(EffectData data)
		{
			var nds = new NiVE2.Data.Project.EffectData();
			nds.DefaultProperty = data.DefaultProperty;
			nds.EffectName = data.EffectName;
			nds.EffectPlugin = data.EffectPlugin;
			nds.Enable = data.Enable;
			nds.Expression = (NiVE2.Data.Project.ExpressionData)data.Expression;
			nds.InnerData = data.InnerData;
			nds.ItemCode = data.ItemCode;
			nds.KeyFrame = data.KeyFrame;
			// Script must not be null here, because reading Keys of a null map throws. Each entry
			// is converted by the Version5 PropertyScriptData operator. A map with two keys, for
			// example, yields a new map with the same two keys, each holding a new object with the
			// same Code and Enable. Keys come from one dictionary, so Add never sees a duplicate.
			nds.Script = new Dictionary<string, NiVE2.Data.Project.PropertyScriptData>();
			foreach(string key in data.Script.Keys){
				nds.Script.Add(key,(NiVE2.Data.Project.PropertyScriptData)data.Script[key]);
			}
			nds.Turn = data.Turn;
			return nds;
		}

		public object CastAsData()
		{
			return (NiVE2.Data.Project.EffectData)this;
		}

	}
}
