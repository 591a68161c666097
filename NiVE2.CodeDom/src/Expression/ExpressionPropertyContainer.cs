using System;
using NiVE2.Plugin.Interface;

namespace NiVE2.CodeDom.Expression
{
	/// <summary>
	/// The property values at one time that expressions and property scripts read and write, kept
	/// per item (layer, effect or input).
	/// </summary>
	public abstract class ExpressionPropertyContainer
	{
		public abstract string[] GetPropertyNames(IExpressionItem identify);

		public abstract PropertyBase[] GetProperties(IExpressionItem identify);

		public abstract PropertyBase GetProperty(IExpressionItem identify, string propertyName);

		public abstract void SetProperty(IExpressionItem identify, PropertyBase property);

		public abstract ExpressionPropertyContainer Copy();

		/// <summary>
		/// The property of a layer; the program's layers are expression items too.
		/// </summary>
		public PropertyBase GetProperty(ILayer layer, string propertyName)
		{
			return GetProperty(layer as IExpressionItem, propertyName);
		}

		/// <summary>
		/// The property of an effect; the program's effects are expression items too.
		/// </summary>
		public PropertyBase GetProperty(IEffect effect, string propertyName)
		{
			return GetProperty(effect as IExpressionItem, propertyName);
		}
	}
}
