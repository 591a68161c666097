/*
 * Converts the in-memory renderer choice into one of five versioned serializable forms. Each
 * explicit operator creates a new versioned object, copies RendererPlugin, and stores
 * Setting.Clone() cast back to RendererSetting. CastAsSerializeType maps a version number to the
 * operator of that number.
 */
using System.Runtime.Serialization.Formatters.Binary;
using NiVE2.Utils;

namespace NiVE2.Data.Project
{
	public class RendererData : ICastAsSerializeType
	{
		public string RendererPlugin = "";
		public RendererSetting Setting = null;

		/// <summary>
		/// Setting must be non-null here, because Clone is called on it directly; the same holds
		/// for the four operators below.
		/// </summary>
		public static explicit operator NiVE2.Data.Project.Version1.RendererData(RendererData data)
		{
			return new NiVE2.Data.Project.Version1.RendererData() 
			{
				RendererPlugin = data.RendererPlugin,
				Setting = (RendererSetting)data.Setting.Clone()
			};
		}

		public static explicit operator NiVE2.Data.Project.Version2.RendererData(RendererData data)
		{
			return new NiVE2.Data.Project.Version2.RendererData() 
			{
				RendererPlugin = data.RendererPlugin,
				Setting = (RendererSetting)data.Setting.Clone()
			};
		}

		public static explicit operator NiVE2.Data.Project.Version3.RendererData(RendererData data)
		{
			return new NiVE2.Data.Project.Version3.RendererData() 
			{
				RendererPlugin = data.RendererPlugin,
				Setting = (RendererSetting)data.Setting.Clone()
			};
		}

		public static explicit operator NiVE2.Data.Project.Version4.RendererData(RendererData data)
		{
			return new NiVE2.Data.Project.Version4.RendererData() 
			{
				RendererPlugin = data.RendererPlugin,
				Setting = (RendererSetting)data.Setting.Clone()
			};
		}

		public static explicit operator NiVE2.Data.Project.Version5.RendererData(RendererData data)
		{
			return new NiVE2.Data.Project.Version5.RendererData() 
			{
				RendererPlugin = data.RendererPlugin,
				Setting = (RendererSetting)data.Setting.Clone()
			};
		}

		/// <summary>
		/// Versions 1 to 5 pick the operator of that number; 5, for example, gives a Version5
		/// RendererData returned as object.
		/// </summary>
		public object CastAsSerializeType(int version)
		{
			switch (version)
			{
				case 1:
					return (NiVE2.Data.Project.Version1.RendererData)this;
				case 2:
					return (NiVE2.Data.Project.Version2.RendererData)this;
				case 3:
					return (NiVE2.Data.Project.Version3.RendererData)this;
				case 4:
					return (NiVE2.Data.Project.Version4.RendererData)this;
				case 5:
					return (NiVE2.Data.Project.Version5.RendererData)this;
				// Any other version leaves the switch and gets null.
				default:
				break;
			}
			return null;
		}

	}
}
