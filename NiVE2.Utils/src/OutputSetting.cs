/*
 * Serializable description of one output job: plugin name, target file, start and end times, and a
 * per-plugin property dictionary. Both times are rounded to ReferenceData.MinimumTimeDigit
 * decimals with round-half-to-even, in the constructor and in the setters. Only the constructor
 * can set the file name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;

namespace NiVE2.Utils
{
	[Serializable]
	public class OutputSetting
	{
		public double StartTime
		{
			get { return start; }
			set { start = Math.Round(value, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven); }
		}

		public double EndTime
		{
			get { return end; }
			set { end = Math.Round(value, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven); }
		}

		public string FileName
		{
			get { return f; }
		}

		public string PluginName
		{
			get { return pluginName; }
			set { pluginName = value; }
		}

		public IDictionary<string, object> Property
		{
			// Returns the live dictionary, so callers edit the settings in place.
			get { return property; }
		}

		private double start;

		private double end;

		Dictionary<string, object> property;
		private string f = "";

		private string pluginName = "";

		/// <summary>
		/// The first argument is the plugin name, not the file name.
		/// </summary>
		public OutputSetting(string name, string file, double startTime, double endTime)
		{
			start = Math.Round(startTime, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
			end = Math.Round(endTime, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
			f = file;
			pluginName = name;
			property = new Dictionary<string, object>();
		}
	}
}
