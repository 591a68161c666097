/*
 * Converts the in-memory input record into one of five versioned serializable forms. Each explicit
 * operator builds a new versioned object and copies FileName, RelativePath, PluginName and
 * InnerData into it. CastAsSerializeType picks the operator from a version number, so a caller
 * needs only the number of the format it writes. InnerData is handed over as the same reference,
 * not converted.
 */
using System.Runtime.Serialization.Formatters.Binary;
using NiVE2.Utils;

namespace NiVE2.Data.Project
{
	public class InputData : ICastAsSerializeType
	{
		public string FileName = "";
		public string RelativePath = "";
		public string PluginName = "";
		public object InnerData = null;

		/// <summary>
		/// The five operators differ only in their target type. A field added to this class reaches
		/// a versioned object only if it is also added to the matching initializer.
		/// </summary>
		public static explicit operator NiVE2.Data.Project.Version1.InputData(InputData data)
		{
			return new Version1.InputData() 
			{
				InnerData = data.InnerData,
				FileName = data.FileName,
				RelativePath = data.RelativePath,
				PluginName = data.PluginName
			};
		}

		public static explicit operator NiVE2.Data.Project.Version2.InputData(InputData data)
		{
			return new Version2.InputData() 
			{
				InnerData = data.InnerData,
				FileName = data.FileName,
				RelativePath = data.RelativePath,
				PluginName = data.PluginName
			};
		}

		public static explicit operator NiVE2.Data.Project.Version3.InputData(InputData data)
		{
			return new Version3.InputData() 
			{
				InnerData = data.InnerData,
				FileName = data.FileName,
				RelativePath = data.RelativePath,
				PluginName = data.PluginName
			};
		}

		public static explicit operator NiVE2.Data.Project.Version4.InputData(InputData data)
		{
			return new Version4.InputData() 
			{
				InnerData = data.InnerData,
				FileName = data.FileName,
				RelativePath = data.RelativePath,
				PluginName = data.PluginName
			};
		}

		public static explicit operator NiVE2.Data.Project.Version5.InputData(InputData data)
		{
			return new Version5.InputData() 
			{
				InnerData = data.InnerData,
				FileName = data.FileName,
				RelativePath = data.RelativePath,
				PluginName = data.PluginName
			};
		}

		/// <summary>
		/// Returns object so the caller can pass the result on without naming the concrete type;
		/// version 3, for example, yields a Version3 InputData.
		/// </summary>
		public object CastAsSerializeType(int version)
		{
			switch (version)
			{
				case 1:
					return (NiVE2.Data.Project.Version1.InputData)this;
				case 2:
					return (NiVE2.Data.Project.Version2.InputData)this;
				case 3:
					return (NiVE2.Data.Project.Version3.InputData)this;
				case 4:
					return (NiVE2.Data.Project.Version4.InputData)this;
				case 5:
					return (NiVE2.Data.Project.Version5.InputData)this;
				// Versions outside 1 to 5, such as 0 or 6, break here and reach the null return
				// below, so callers must check for null.
				default:
				break;
			}
			return null;
		}

	}
}
