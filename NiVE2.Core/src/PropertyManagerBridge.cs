/*
 * Plain bridge for a non-addable child property, adding nothing to the shared forwarding base.
 */
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;

namespace NiVE2.Core
{
	class PropertyManagerBridge : PropertyManagerBridgeBase
	{
		public PropertyManagerBridge(IAddablePropertyManager manager , int propertyCode , string propertyName)
				: base(manager, propertyCode, propertyName) { }
	}
}
