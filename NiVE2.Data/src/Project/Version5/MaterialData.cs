/*
 * Serializable Version5 material record, which carries a Script map. The explicit operator copies
 * the three dictionaries by reference, converts Expression with the Version5 cast, and rebuilds
 * Script entry by entry. CastAsData returns the converted material as object.
 */
using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Data.Project.Version5
{
	[Serializable]
	public class MaterialData : ICastAsData
	{
		public ExpressionData Expression = null;
		public Dictionary<string,PropertyBase> DefaultProperty = null;
		public Dictionary<string,KeyFrame[]> KeyFrame = null;
		public Dictionary<string,string> PropertyType = null;
		public Dictionary<string,PropertyScriptData> Script = null;

		public static explicit operator NiVE2.Data.Project.MaterialData(MaterialData data)
		{
			var nds = new NiVE2.Data.Project.MaterialData();
			nds.DefaultProperty = data.DefaultProperty;
			nds.Expression = (NiVE2.Data.Project.ExpressionData)data.Expression;
			nds.KeyFrame = data.KeyFrame;
			nds.PropertyType = data.PropertyType;
			// Script must be non-null, since its Keys are read. Each value becomes a new current
			// PropertyScriptData with the same Code and Enable, so a map with three keys gives a
			// new map with those three keys.
			nds.Script = new Dictionary<string, NiVE2.Data.Project.PropertyScriptData>();
			foreach(string key in data.Script.Keys){
				nds.Script.Add(key,(NiVE2.Data.Project.PropertyScriptData)data.Script[key]);
			}
			return nds;
		}

		public object CastAsData()
		{
			return (NiVE2.Data.Project.MaterialData)this;
		}

	}
}
