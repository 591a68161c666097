/*
 * Serializable Version4 expression settings. The explicit operator copies all five fields,
 * UseNamespase included under that name, into a new current ExpressionData, and CastAsData returns
 * it as object.
 */
using System;

namespace NiVE2.Data.Project.Version4
{
	[Serializable]
	public class ExpressionData : ICastAsData
	{
		public bool Enable = false;
		public string MainCode = "";
		public string Method = "";
		public string UseNamespase = "";
		public string ReferenceAssembly = "";

		public static explicit operator NiVE2.Data.Project.ExpressionData(ExpressionData data)
		{
			return new NiVE2.Data.Project.ExpressionData() 
			{
				Enable = data.Enable,
				MainCode = data.MainCode,
				Method = data.Method,
				ReferenceAssembly = data.ReferenceAssembly,
				UseNamespase = data.UseNamespase
			};
		}

		public object CastAsData()
		{
			return (NiVE2.Data.Project.ExpressionData)this;
		}

	}
}
