using System;
using System.Collections.Generic;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Interface
{
	/// <summary>
	/// A property set made of a fixed list of named properties. Subclasses give the names, the set
	/// type and a factory for empty copies; the properties step between keyframes.
	/// </summary>
	[Serializable]
	public abstract class PluginPropertySetBase : PropertySetBase
	{
		private string[] names;

		private Type type;

		private PropertyBase[] properties;

		protected PluginPropertySetBase(string name, string[] propertyNames, Type type)
			: base(name)
		{
			this.names = propertyNames;
			this.type = type;
			this.properties = new PropertyBase[propertyNames.Length];
		}

		protected PropertyBase GetProperty(string name)
		{
			return properties[Array.IndexOf(names, name)];
		}

		/// <summary>
		/// Replaces the property of the same name.
		/// </summary>
		protected void SetProperty(PropertyBase property)
		{
			properties[Array.IndexOf(names, property.PropertyName)] = property;
		}

		/// <summary>
		/// A new set with the same name; Copy fills in the values.
		/// </summary>
		protected abstract PluginPropertySetBase CreateCopyProperty();

		public override object Value
		{
			get { return Properties; }
			set { Properties = (PropertyBase[])value; }
		}

		public override PropertyInterpolationType SupportInterpolationType
		{
			get { return PropertyInterpolationType.None; }
		}

		public override PropertyBase[] Properties
		{
			get { return (PropertyBase[])properties.Clone(); }
			set
			{
				foreach (PropertyBase p in value)
					SetProperty(p);
			}
		}

		/// <summary>
		/// Holds the last keyframe at or before time, else the first one.
		/// </summary>
		public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
		{
			KeyFrame find = Array.FindLast(keyFrame, x => x.Time <= time);
			return (find ?? keyFrame[0]).Property.Copy();
		}

		public override PropertyBase Copy()
		{
			PluginPropertySetBase copy = CreateCopyProperty();
			copy.PropertyCode = PropertyCode;
			copy.Turn = Turn;
			copy.PropertyLabelName = PropertyLabelName;
			for (int i = 0; i < properties.Length; i++)
				if (properties[i] != null)
					copy.properties[i] = properties[i].Copy();
			return copy;
		}

		/// <summary>
		/// Only a set of the same type is accepted; anything else yields null.
		/// </summary>
		public override PropertyBase PasteProperty(PropertyBase property)
		{
			return type.IsInstanceOfType(property) ? property : null;
		}

		public override PropertyBase[] PasteProperty(PropertyBase[] property)
		{
			return Array.FindAll(property, x => type.IsInstanceOfType(x));
		}

		public override bool Equals(PropertyBase obj)
		{
			PluginPropertySetBase set = obj as PluginPropertySetBase;
			if (set == null || !type.IsInstanceOfType(set) || set.properties.Length != properties.Length)
				return false;
			for (int i = 0; i < properties.Length; i++)
				if (properties[i] == null ? set.properties[i] != null : !properties[i].Equals(set.properties[i]))
					return false;
			return true;
		}
	}
}
