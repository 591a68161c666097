/*
 * Serializable Version4 project root. The explicit operator converts the composition and input
 * arrays entry by entry through the Version4 casts, copies ProjectCode and shares UIData.
 * CastAsData returns the converted tree.
 */
using System;

namespace NiVE2.Data.Project.Version4
{
	[Serializable]
	public class ProjectData : ICastAsData
	{
		public long ProjectCode = 0;
		public CompositionData[] Composition = null;
		public InputData[] Input = null;
		public DataBox UIData = null;

		public static explicit operator NiVE2.Data.Project.ProjectData(ProjectData data)
		{
			var nds = new NiVE2.Data.Project.ProjectData();
			// A null array stays null. A non-null one, even an empty one, becomes a new array of
			// equal length; for example, four compositions give four converted entries.
			if(data.Composition != null){
				nds.Composition = new NiVE2.Data.Project.CompositionData[data.Composition.Length];
				for(int i=0;i<data.Composition.Length;i++){
					nds.Composition[i] = (NiVE2.Data.Project.CompositionData)data.Composition[i];
				}
			}
			if(data.Input != null){
				nds.Input = new NiVE2.Data.Project.InputData[data.Input.Length];
				for(int i=0;i<data.Input.Length;i++){
					nds.Input[i] = (NiVE2.Data.Project.InputData)data.Input[i];
				}
			}
			nds.ProjectCode = data.ProjectCode;
			nds.UIData = data.UIData;
			return nds;
		}

		public object CastAsData()
		{
			return (NiVE2.Data.Project.ProjectData)this;
		}

	}
}
