/*
 * Serializable Version5 property script. The explicit operator copies Code and Enable into a new
 * current PropertyScriptData, and CastAsData returns it as object.
 */
using System;

namespace NiVE2.Data.Project.Version5
{
	[Serializable]
	public class PropertyScriptData : ICastAsData
	{
		public string Code = "";
		public bool Enable = false;

		public static explicit operator NiVE2.Data.Project.PropertyScriptData(PropertyScriptData data)
		{
			return new NiVE2.Data.Project.PropertyScriptData() 
			{
				Code = data.Code,
				Enable = data.Enable
			};
		}

		public object CastAsData()
		{
			return (NiVE2.Data.Project.PropertyScriptData)this;
		}

	}
}
