/*
 * Serializable Version5 renderer record. The explicit operator copies RendererPlugin and stores
 * Setting.Clone() cast to RendererSetting, so Setting must be non-null, and CastAsData returns the
 * result.
 */
using System;
using NiVE2.Utils;

namespace NiVE2.Data.Project.Version5
{
	[Serializable]
	public class RendererData : ICastAsData
	{
		public string RendererPlugin = "";
		public RendererSetting Setting = null;

		public static explicit operator NiVE2.Data.Project.RendererData(RendererData data)
		{
			return new NiVE2.Data.Project.RendererData() 
			{
				RendererPlugin = data.RendererPlugin,
				Setting = (RendererSetting)data.Setting.Clone()
			};
		}

		public object CastAsData()
		{
			return (NiVE2.Data.Project.RendererData)this;
		}

	}
}
