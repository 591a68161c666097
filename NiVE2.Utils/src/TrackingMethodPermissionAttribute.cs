using System;

namespace NiVE2.Utils
{
	/// <summary>
	/// Marks an assembly whose methods an expression may call; ExpressionAssembly looks for it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public class TrackingMethodPermissionAttribute : Attribute
	{
	}
}
