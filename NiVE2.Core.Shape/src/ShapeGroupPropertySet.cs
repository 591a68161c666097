/*
 * Wraps one ShapeAddableProperty as a group's contents. That list can hold this type again, so
 * groups nest to any depth. ShapeInput also wraps a layer's whole contents in one of these by
 * setting Group directly.
 */
using System;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;

namespace NiVE2.Core.Shape
{
	/// <summary>
	/// グループ
	/// PathTree.CreateTree makes one node of the tree from it and walks its contents in order.
	/// </summary>
	[Serializable]
	public class ShapeGroupPropertySet : PluginPropertySetBase
	{
		private const string GroupName = "コンテンツ";

		public ShapeGroupPropertySet(string name)
			: base(name, new string[] { GroupName }, typeof(ShapeGroupPropertySet))
		{
		}

		/// <summary>
		/// 内容(パス、トランスフォーム、リピーター、塗り、線、グループ)
		/// </summary>
		public ShapeAddableProperty Group
		{
			get { return (ShapeAddableProperty)GetProperty(GroupName); }
			set { SetProperty(value); }
		}

		protected override PluginPropertySetBase CreateCopyProperty()
		{
			return new ShapeGroupPropertySet(PropertyName);
		}

		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] {
				new AddablePropertyEditControl(GroupName, typeof(ShapeAddableProperty))
			};
		}

		public override void InitializeDefaultProperty()
		{
			// The contents start as an empty array, not null. ShapeAddablePropertyBase.Equals
			// tells the two apart, so an empty group never equals one whose list is null.
			SetProperty(new ShapeAddableProperty(GroupName) { Properties = new PropertySetBase[0] });
		}
	}
}
