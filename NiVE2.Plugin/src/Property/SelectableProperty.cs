/*
 * Models a choice of one entry from a fixed list of strings, stored as an index. Values are
 * step-held between keyframes. Copies and pasted values share this instance's item array, and an
 * index that is too large for it is reset to 0. The Selected setter clamps into the item range,
 * while Value and the constructor store the index as given.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Design;

namespace NiVE2.Plugin.Property
{
	[Serializable()]
	public class SelectableProperty : Interface.PropertyBase
	{
		int selectedItem;
		/// <summary>
		/// The array passed to the constructor is kept by reference, and Copy and paste hand the
		/// same array to new instances.
		/// </summary>
		string[] items;

		public SelectableProperty(string name, int index, params string[] items)
			: base(name)
		{
			this.selectedItem = index;
			this.items = items;
		}

		public int Selected
		{
			get{ return selectedItem; }
			// Clamps into the item range; with three items, 5 becomes 2 and -1 becomes 0.
			set
			{
				int num = value;
				if (num < 0)
					num = 0;
				else if (num >= items.Length)
					num = items.Length - 1;

				selectedItem = num;
			}
		}

		public System.Collections.ObjectModel.ReadOnlyCollection<string> Items
		{
			// Wraps the stored array in a new read-only view on each call; the array itself is not
			// copied.
			get{ return new System.Collections.ObjectModel.ReadOnlyCollection<string>(items); }
		}

		public override object Value
		{
			get{ return selectedItem; }
			set{ this.selectedItem = (int)value; }
		}
		
		public override Utils.PropertyInterpolationType SupportInterpolationType
		{
			get{ return Utils.PropertyInterpolationType.Fixed; }
		}
		
		public override Interface.PropertyBase Interpolation(Utils.KeyFrame[] keyFrame, double time)
		{
			// Takes the last keyframe at or before time, and falls back to the first keyframe when
			// none qualifies.
			Utils.KeyFrame find = Array.FindLast(keyFrame, delegate(Utils.KeyFrame x) { return x.Time <= time; });
			if (find != null) return find.Property.Copy();
			else return keyFrame[0].Property.Copy();
		}
		public override Interface.PropertyBase Copy() { return new SelectableProperty(this.PropertyName, this.selectedItem, items); }
		/// <summary>
		/// The pasted result keeps this property's items and takes only the source's index. For
		/// example, index 4 pasted into a three-item list becomes 0.
		/// </summary>
		public override Interface.PropertyBase PasteProperty(Interface.PropertyBase property)
		{
			SelectableProperty i = property as SelectableProperty;
			if (i != null)
			{
				int selected = i.Selected;
				if (selected >= items.Length)
					selected = 0;

				return new SelectableProperty(this.PropertyName, selected, items);
			}

			return null;
		}
		public override Interface.PropertyBase[] PasteProperty(Interface.PropertyBase[] property)
		{
			List<Interface.PropertyBase> list = new List<Interface.PropertyBase>();
			for(int i = 0; i < property.Length; i++)
			{
				SelectableProperty x = property[i] as SelectableProperty;
				if (x != null)
				{
					int selected = x.Selected;
					if (selected >= items.Length) selected = 0;

					list.Add(new SelectableProperty(this.PropertyName, selected, items));
				}
			}

			return list.ToArray();
		}

		/// <summary>
		/// Resets to 0 only when this instance's own index is past its items. Otherwise the loaded
		/// index is written back through the clamping Selected setter, bounded by the loaded
		/// property's items.
		/// </summary>
		public override Interface.PropertyBase ValidateLoadProperty(Interface.PropertyBase property)
		{
			SelectableProperty sp = property as SelectableProperty;
			int selected = sp.Selected;
			if (items.Length <= selectedItem) selected = 0;
			sp.Selected = selected;

			return sp;
		}
		
		/// <summary>
		/// Two properties are equal only when the indexes match and both item lists have the same
		/// strings in the same order.
		/// </summary>
		public override bool Equals(Interface.PropertyBase obj)
		{
			if (obj is SelectableProperty)
			{
				SelectableProperty sp = (SelectableProperty)obj;
				if (this.selectedItem == sp.Selected)
				{
					if (sp.items.Length == this.items.Length)
					{
						for(int i = 0; i < this.items.Length; i++)
						{
							if (this.items[i].Equals(sp.items[i]) == false)
								return false;
						}

						return true;
					}
					else
						return false;
				}
				else
					return false;
			}
			else
				return false;
		}
		public override bool Equals(object obj)
		{
			if (obj is Interface.PropertyBase)
				return this.Equals((Interface.PropertyBase)obj);
			else
				return false;
		}
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		public override string ToString()
		{
			return this.selectedItem.ToString();
		}
	}
}
