/*
 * Serializable Version5 input record. The explicit operator copies the three strings and the
 * InnerData reference into a new current InputData, and CastAsData returns the result as object.
 */
using System;

namespace NiVE2.Data.Project.Version5
{
	[Serializable]
	public class InputData : ICastAsData
	{
		public string FileName = "";
		public string RelativePath = "";
		public string PluginName = "";
		public object InnerData = null;

		public static explicit operator NiVE2.Data.Project.InputData(InputData data)
		{
			return new NiVE2.Data.Project.InputData() 
			{
				FileName = data.FileName,
				RelativePath = data.RelativePath,
				PluginName = data.PluginName,
				InnerData = data.InnerData
			};
		}

		public object CastAsData()
		{
			return (NiVE2.Data.Project.InputData)this;
		}

	}
}
