/*
 * Serializable Version4 material record; its explicit operator builds the current MaterialData,
 * and CastAsData returns it as object.
 */
using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Data.Project.Version4
{
	[Serializable]
	public class MaterialData : ICastAsData
	{
		public Version4.ExpressionData Expression = null;
		public Dictionary<string,PropertyBase> DefaultProperty = null;
		public Dictionary<string,KeyFrame[]> KeyFrame = null;
		public Dictionary<string,string> PropertyType = null;

		public static explicit operator NiVE2.Data.Project.MaterialData(MaterialData data)
		{
			// There is no Script map in this format, so the result gets an empty one. Expression
			// is converted by the Version4 ExpressionData operator, and the three dictionaries are
			// shared by reference.
			return new NiVE2.Data.Project.MaterialData() 
			{
				DefaultProperty = data.DefaultProperty,
				Expression = (NiVE2.Data.Project.ExpressionData)data.Expression,
				KeyFrame = data.KeyFrame,
				PropertyType = data.PropertyType,
				Script = new Dictionary<string, Data.Project.PropertyScriptData>()
			};
		}

		public object CastAsData()
		{
			return (NiVE2.Data.Project.MaterialData)this;
		}

	}
}
