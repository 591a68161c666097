/*
 * Serializable settings for a renderer plugin: its name and a dictionary of properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace NiVE2.Utils
{
	[Serializable]
	public class RendererSetting : ICloneable
	{
		public string PluginName
		{
			get { return pluginName; }
			set { pluginName = value; }
		}

		public IDictionary<string, object> Property
		{
			get { return property; }
		}

		private Dictionary<string, object> property;

		private string pluginName = "";

		public RendererSetting(string name)
		{
			pluginName = name;
			property = new Dictionary<string, object>();
		}

		/// <summary>
		/// Makes a deep copy by serializing this object with BinaryFormatter into memory and
		/// reading it back, so the dictionary and its values are duplicated; every stored value
		/// must be serializable, or Serialize throws.
		/// </summary>
		public object Clone()
		{
			RendererSetting setting = null;

			MemoryStream mem = new MemoryStream();
			BinaryFormatter bf = new BinaryFormatter();

			bf.Serialize(mem, this);

			// Rewound so that Deserialize reads from the start of what was just written.
			mem.Position = 0;

			setting = (RendererSetting)bf.Deserialize(mem);

			mem.Dispose();

			return setting;
		}
	}
}
