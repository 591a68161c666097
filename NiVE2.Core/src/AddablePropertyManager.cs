/*
 * Manages a property made of a variable, ordered list of property sets, each set owning its own
 * child property managers. Sets are keyed by an integer code in the manager dictionary, while the
 * properties list holds them in display order with each Turn matching its index. Adding, removing,
 * reordering and loading sets renumber turns and then raise both the change notification and the
 * layout event for subscribers not in the suppress list. Children are handed out as bridges that
 * resolve by code and name on each call, and FindBridgedManager leads nested bridges back down
 * from this root.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using NiVE2.CodeDom.Expression;
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

using NiVE2.Data;

namespace NiVE2.Core
{
	class AddablePropertyManager : NiVE2.Core.PropertyManager, NiVE2.Plugin.Interface.IAddablePropertyManager
	{
		/// <summary>
		/// Child managers of each set, keyed by the set's PropertyCode; kept in step with the
		/// properties list by every method that adds or removes a set.
		/// </summary>
		private Dictionary<int , PropertyManager[]> manager;
		/// <summary>
		/// One layout-changed handler per subscriber: the key is the delegate's target object, or
		/// its method for a static handler.
		/// </summary>
		private Dictionary<object , EventHandler> events;
		/// <summary>
		/// Subscriber keys whose layout-changed handler is skipped while they are listed; matched
		/// against the keys of events.
		/// </summary>
		private List<object> suppressObject;
		/// <summary>
		/// Sets in display order; after each public edit, a set's Turn equals its index here.
		/// </summary>
		private List<PropertySetBase> properties;
		private AddablePropertyBase addable;

		/// <summary>
		/// Takes over the sets already on the property without resetting their values (initialize
		/// is false), then clears them from the property so this list is where they live.
		/// </summary>
		public AddablePropertyManager(AddablePropertyBase property) : base(property)
		{
			this.addable = property;

			manager = new Dictionary<int , PropertyManager[]>();
			events = new Dictionary<object , EventHandler>();
			suppressObject = new List<object>();
			properties = new List<PropertySetBase>();

			if(addable.Properties != null){
				foreach(PropertySetBase p in addable.Properties){
					AddProperty(p , false);
				}
			}
			addable.Properties = null;
		}

		#region IAddablePropertyManager メンバ

		/// <summary>
		/// A second add from the same target is ignored, and remove drops whatever handler that
		/// target registered, whichever delegate is passed.
		/// </summary>
		public event EventHandler PropertySetLayoutChanged
		{
			add{
				// Keyed by delegate target, or by the method for a static handler (null target).
				object key = value.Target ?? (object)value.Method;
				if(!events.ContainsKey(key)){
					events.Add(key , value);
				}
			}
			remove{
				events.Remove(value.Target ?? (object)value.Method);
			}
		}

		/// <summary>
		/// Suppression matches the subscriber key, so pass the object whose method was subscribed,
		/// that is the delegate target.
		/// </summary>
		public void AddSuppressFireEvent(object obj)
		{
			suppressObject.Add(obj);
		}

		public void RemoveSuppressFireEvent(object obj)
		{
			suppressObject.Remove(obj);
		}

		public PropertySetBase[] GetPropertySet()
		{
			return properties.ToArray();
		}

		/// <summary>
		/// Appends the set at the end (Turn becomes the current count). A code below 1, or one
		/// already in use, is replaced by a fresh random code, so callers should read PropertyCode
		/// back afterwards.
		/// </summary>
		public void AddProperty(PropertySetBase property , bool initialize)
		{
			if(initialize){
				property.InitializeDefaultProperty();
			}
			if(property.PropertyCode < 1 || manager.ContainsKey(property.PropertyCode)){
				property.PropertyCode = NewPropertyCode();
			}
			property.Turn = properties.Count;

			// Child managers report their own changes through
			// AddablePropertyManager_PropertyChanged, which raises this manager's change
			// notification.
			PropertyManager[] pm = PropertyManager.GetManager(property.Properties , new EventHandler(AddablePropertyManager_PropertyChanged));

			manager.Add(property.PropertyCode , pm);
			properties.Add(property);

			// A set added during a load must start loading too, so that EndLoad, which ends
			// loading on every child, stays paired.
			if(Loading){
				for(int i = 0 ; i < pm.Length ; i++){
					pm[i].StartLoad();
				}
			}
			OnPropertyChanged();
			OnPropertySetLayoutChanged();
		}

		/// <summary>
		/// Removes by code rather than by reference, then renumbers turns to close the gap;
		/// removing turn 1 of four sets leaves turns 0, 1, 2.
		/// </summary>
		public void RemoveProperty(PropertySetBase property)
		{
			manager.Remove(property.PropertyCode);
			properties.RemoveAll(delegate(PropertySetBase x) { return x.PropertyCode == property.PropertyCode; });

			for(int i = 0 ; i < properties.Count ; i++){
				properties[i].Turn = i;
			}
			OnPropertyChanged();
			OnPropertySetLayoutChanged();
		}

		/// <summary>
		/// An unknown code does nothing.
		/// </summary>
		public void RemoveProperty(int propertyCode)
		{
			if(manager.ContainsKey(propertyCode)){
				RemoveProperty(properties.Find(delegate(PropertySetBase x) { return propertyCode == x.PropertyCode; }));
			}
		}

		/// <summary>
		/// Moves one set to newTurn, shifting the sets in between by one place; it relies on each
		/// Turn equalling its list index.
		/// </summary>
		public void TurnChange(int propertyCode , int newTurn)
		{
			if(manager.ContainsKey(propertyCode)){
				PropertySetBase targetProperty = properties.Find(delegate(PropertySetBase x) { return propertyCode == x.PropertyCode; });
				// Clamped to the list: with four sets, 10 becomes 3 and -5 becomes 0.
				newTurn = Math.Max(Math.Min(newTurn , properties.Count - 1) , 0);

				if(targetProperty.Turn != newTurn){
					// Moving later, e.g. turn 0 to 2 in [A,B,C,D]: B and C drop to 0 and 1, A
					// takes 2, and the sort gives [B,C,A,D].
					if(targetProperty.Turn - newTurn < 0){
						for(int i = targetProperty.Turn + 1 ; i <= newTurn ; i++){
							properties[i].Turn -= 1;
						}
						targetProperty.Turn = newTurn;
					}
					else{
						// Moving earlier, the sets from newTurn up to just before the old turn
						// each move one place later.
						for(int i = targetProperty.Turn - 1 ; i >= newTurn ; i--){
							properties[i].Turn += 1;
						}
						targetProperty.Turn = newTurn;
					}
					properties.Sort(delegate(PropertySetBase x , PropertySetBase y) { return x.Turn.CompareTo(y.Turn); });
				}
			}
			// Both notifications are raised even when the code is unknown or the turn is
			// unchanged.
			OnPropertyChanged();
			OnPropertySetLayoutChanged();
		}

		/// <summary>
		/// Applies a whole new ordering, but only when the dictionary holds exactly the managed
		/// codes; otherwise nothing changes and no event is raised.
		/// </summary>
		public void TurnChange(ReadOnlyDictionary<int , int> turnDictionary)
		{
			int[] key = turnDictionary.GetKeyArray();
			bool flag = key.Length == manager.Count;

			for(int i = 0 ; i < key.Length && flag != false ; i++){
				flag = manager.ContainsKey(key[i]);
			}

			if(flag){
				for(int i = 0 ; i < key.Length ; i++){
					PropertySetBase targetProperty = properties.Find(delegate(PropertySetBase x) { return key[i] == x.PropertyCode; });
					targetProperty.Turn = turnDictionary[key[i]];
				}

				// Turns are sorted and then renumbered from 0, so gaps collapse: {a:5, b:1, c:9}
				// becomes b=0, a=1, c=2. List.Sort is not stable, so sets given equal turns end in
				// no fixed order.
				properties.Sort(delegate(PropertySetBase x , PropertySetBase y) { return x.Turn.CompareTo(y.Turn); });

				int idx = 0;
				foreach(PropertySetBase item in properties){
					item.Turn = idx;
					idx++;
				}
				OnPropertyChanged();
				OnPropertySetLayoutChanged();
			}
		}

		/// <summary>
		/// Returns the list index, which is the turn, or -1 for an unknown code.
		/// </summary>
		public int GetTurn(int propertyCode)
		{
			if(manager.ContainsKey(propertyCode)){
				return properties.FindIndex(delegate(PropertySetBase x) { return propertyCode == x.PropertyCode; });
			}
			return -1;
		}

		/// <summary>
		/// Hands out bridges instead of the child managers themselves; each bridge looks its child
		/// up by code and name on every call. The code must be managed, or the dictionary indexer
		/// throws KeyNotFoundException.
		/// </summary>
		public IPropertyManager[] GetPropertyManager(PropertySetBase property)
		{
			return Array.ConvertAll(
					manager[property.PropertyCode],
					delegate(PropertyManager x) {
						if(x is AddablePropertyManager){
							return (IPropertyManager)new AddablePropertyManagerBridge(this , property.PropertyCode , x.PropertyName);
						}
						return (IPropertyManager)new PropertyManagerBridge(this , property.PropertyCode , x.PropertyName);
					});
		}

		/// <summary>
		/// Snapshots one set as PropertySetData: its turn, code and concrete type, each child's
		/// default value and keyframes by name, and a script entry only for children with a script
		/// manager. Returns null for an unknown code.
		/// </summary>
		public object SavePropertySet(int propertyCode)
		{
			if(manager.ContainsKey(propertyCode)){
				PropertySetData ret = new PropertySetData();
				ret.Turn = properties.Find(delegate(PropertySetBase x) { return propertyCode == x.PropertyCode; }).Turn;
				ret.PropertyCode = propertyCode;
				ret.PropertySetType = properties.Find(delegate(PropertySetBase x) { return propertyCode == x.PropertyCode; }).GetType();

				PropertyManager[] pm = manager[propertyCode];

				for(int i = 0 ; i < pm.Length ; i++){
					ret.DefaultProperty.Add(pm[i].PropertyName , pm[i].DefaultProperty);
					ret.KeyFrame.Add(pm[i].PropertyName , pm[i].GetKeyFrames());

					if(pm[i].ScriptManager != null){
						ret.PropertyScript.Add(pm[i].PropertyName , new PropertyScriptManagerData(pm[i]));
					}
				}
				return ret;
			}
			return null;
		}

		/// <summary>
		/// Restores a set saved by SavePropertySet, rejecting anything that is not PropertySetData
		/// of one of the property's allowed set types. Returns the set's code, which differs from
		/// the saved one if that code is taken, or 0 on rejection; 0 is never handed out here
		/// because AddProperty replaces codes below 1.
		/// </summary>
		public int LoadPropertySet(object data)
		{
			PropertySetData pd = data as PropertySetData;

			if(pd != null && Array.Exists(addable.PropertyTypes , delegate(Type x) { return x.Equals(pd.PropertySetType); })){
				PropertySetBase ps = addable.CreateProperty(pd.PropertySetType);
				ps.PropertyCode = pd.PropertyCode;
				ps.Turn = pd.Turn;

				// AddProperty appends the set and may reassign its code, so the managers are
				// fetched with ps.PropertyCode afterwards.
				AddProperty(ps , true);

				PropertyManager[] pm = manager[ps.PropertyCode];

				// Saved data without scripts is treated as having none.
				if(pd.PropertyScript == null){
					pd.PropertyScript = new Dictionary<string, PropertyScriptManagerData>();
				}
				for(int i = 0 ; i < pm.Length ; i++){

					pm[i].DefaultProperty = pd.DefaultProperty[pm[i].PropertyName];
					pm[i].SetKeyFrames(pd.KeyFrame[pm[i].PropertyName]);

					if(pd.PropertyScript.ContainsKey(pm[i].PropertyName)){
						pm[i].SetScript(pd.PropertyScript[pm[i].PropertyName].ScriptCode);
						pm[i].EnablePropertyScript = pd.PropertyScript[pm[i].PropertyName].EnablePropertyScript;
					}
				}
				// AddProperty placed the set at the end; it is taken out and reinserted at its
				// saved turn, capped at the list length, and turns from there on are renumbered.
				// With three sets and the new one saved at turn 1, it goes to index 1 and the
				// former turns 1 and 2 become 2 and 3.
				if(properties.RemoveAll(delegate(PropertySetBase x) { return x.PropertyCode == ps.PropertyCode; }) > 0){
					if(pd.Turn > properties.Count){
						ps.Turn = properties.Count;
					}
					else{
						ps.Turn = pd.Turn;
					}
					properties.Insert(ps.Turn , ps);

					for(int i = ps.Turn ; i < properties.Count ; i++){
						properties[i].Turn = i;
					}
					OnPropertySetLayoutChanged();
				}
				return ps.PropertyCode;
			}
			return 0;
		}

		/// <summary>
		/// Returns the raw child manager, or null when the code is unknown or no child has that
		/// name.
		/// </summary>
		public IPropertyManager FindManager(int propertyCode , string propertyName)
		{
			if(manager.ContainsKey(propertyCode)){
				return Array.Find(manager[propertyCode] , delegate(PropertyManager x) { return propertyName.Equals(x.PropertyName); });
			}
			return null;
		}
		#endregion

		#region for PropertyManager
		/// <summary>
		/// Reads true if any child of any set has scripting on; setting it switches every child.
		/// </summary>
		public override bool EnablePropertyScript {
			get{
				foreach(PropertyManager[] pm in manager.Values){
					if(Array.Exists(pm , delegate (PropertyManager x) { return x.EnablePropertyScript; })){
						return true;
					}
				}
				return false;
			}
			set{
				foreach(PropertyManager[] pm in manager.Values){
					foreach(PropertyManager p in pm){
						p.EnablePropertyScript = value;
					}
				}
			}
		}

		public override void StartLoad()
		{
			for(int i = 0 ; i < properties.Count ; i++){
				foreach(PropertyManager pm in manager[properties [i].PropertyCode]){
					pm.StartLoad();
				}
			}
			base.StartLoad();
		}

		/// <summary>
		/// Sorting first lets the turns set during loading decide the final order before the
		/// children finish loading.
		/// </summary>
		public override void EndLoad()
		{
			properties.Sort(delegate(PropertySetBase x , PropertySetBase y) { return x.Turn.CompareTo(y.Turn); });

			for(int i = 0 ; i < properties.Count ; i++){
				foreach(PropertyManager pm in manager[properties [i].PropertyCode]){
					pm.EndLoad();
				}
			}
			base.EndLoad();
		}

		/// <summary>
		/// Builds a snapshot at the given time: each set is copied with its children evaluated at
		/// that time and its code and turn set on the copy, and the copies go, in display order,
		/// into a copy of DefaultProperty.
		/// </summary>
		public override PropertyBase GetProperty(double time)
		{
			PropertySetBase[] ret = new PropertySetBase[properties.Count];

			for(int i = 0 ; i < properties.Count ; i++){
				PropertyManager[] mg = manager[properties [i].PropertyCode];
				PropertyBase[] values = new PropertyBase[mg.Length];

				for(int j = 0 ; j < mg.Length ; j++){
					values [j] = mg [j].GetProperty(time);
				}

				ret[i] = (PropertySetBase)this.properties[i].Copy();
				ret[i].Properties = values;
				ret[i].PropertyCode = this.properties[i].PropertyCode;
				ret[i].Turn = this.properties[i].Turn;
			}

			AddablePropertyBase aps = (AddablePropertyBase)DefaultProperty.Copy();
			aps.Properties = ret;

			return aps;
		}

		/// <summary>
		/// Runs scripts for the sets inside property: each set is matched to its managers by code
		/// and each scripted child to the value of the same name; sets with unknown codes are
		/// skipped. Returns false when this manager has no sets.
		/// </summary>
		public override bool ProcessiongProperty(PropertyBase property , double time , IExpressionItem item , ExpressionPropertyContainer propertyContainer)
		{
			if(manager.Count > 0){
				bool ret = false;

				foreach(PropertySetBase progress in ((AddablePropertyBase)property).Properties){
					if(manager.ContainsKey(progress.PropertyCode)){
						foreach(PropertyManager pm in manager[progress.PropertyCode]){
							if(pm.EnablePropertyScript){

								string pn = pm.PropertyName;
								PropertyBase pb = Array.Find(progress.Properties , delegate (PropertyBase x) { return pn.Equals(x.PropertyName); });

								if(pb != null){
									// True when any scripted property of the sets was processed.
									ret |= pm.ProcessiongProperty(pb , time , item , propertyContainer);
								}
							}
						}
					}
				}
				return ret;
			}
			return false;
		}

		/// <summary>
		/// Presents the sets as keyframes rather than timed values: one per set, at a time equal to
		/// its index, with no interpolation, each wrapping the set and its child managers.
		/// </summary>
		public override NiVE2.Plugin.Utils.KeyFrame[] GetKeyFrames()
		{
			KeyFrame[] ret = new KeyFrame[properties.Count];

			for(int i = 0 ; i < ret.Length ; i++){
				KeyFrameProperty pp = new KeyFrameProperty("KeyFrame" , properties [i] , manager [properties[i].PropertyCode]);
				ret[i] = new KeyFrame((double)i , pp , PropertyInterpolationType.None);
			}
			return ret;
		}

		/// <summary>
		/// Rebuilds sets from keyframes shaped like those of GetKeyFrames: for each one, fresh
		/// child managers get back their default, keyframes and scripts by property name, and the
		/// set and its managers are added to the current lists.
		/// </summary>
		public override void SetKeyFrames(NiVE2.Plugin.Utils.KeyFrame[] key)
		{
			for(int i = 0 ; i < key.Length ; i++){
				KeyFrameProperty pp = (KeyFrameProperty)key[i].Property;
				PropertyManager[] pm = PropertyManager.GetManager(pp.PropertySet.Properties , new EventHandler(AddablePropertyManager_PropertyChanged));

				string[] kfKey = new string[pp.KeyFrame.Count];

				pp.KeyFrame.Keys.CopyTo(kfKey , 0);

				for(int j = 0 ; j < pm.Length ; j++){
					string typeName = pm [j].TypeName;
					string propertyName = pm[j].PropertyName;

					int idx = 0;
					for(; idx < kfKey.Length ; idx++){
						if(propertyName.Equals(kfKey[idx])){
							break;
						}
					}

					pm[j].DefaultProperty = pp.DefaultProperty[kfKey[idx]];
					pm[j].SetKeyFrames(pp.KeyFrame[kfKey[idx]]);

					if(pp.PropertyScript.ContainsKey(pm[j].PropertyName)){
						pm[j].SetScript(pp.PropertyScript[pm[j].PropertyName].ScriptCode);
						pm[j].EnablePropertyScript = pp.PropertyScript[pm[j].PropertyName].EnablePropertyScript;
					}
				}
				properties.Add(pp.PropertySet);
				manager.Add(pp.PropertySet.PropertyCode , pm);
			}
			// After sorting by turn, any set still holding a negative turn takes its index.
			properties.Sort(delegate(PropertySetBase x , PropertySetBase y) { return x.Turn.CompareTo(y.Turn); });
			for(int i = 0 ; i < properties.Count ; i++){
				if(properties[i].Turn < 0){
					properties[i].Turn = i;
				}
			}
			OnPropertyChanged();
			OnPropertySetLayoutChanged();
		}
		#endregion

		/// <summary>
		/// Deep-copies a property of the same runtime type with the same number of sets; children
		/// are matched to the managers by position, and nested addable children are copied through
		/// their own StrictCopy. Returns null on a type or count mismatch, a negative set code, or
		/// a failed nested copy.
		/// </summary>
		public PropertyBase StrictCopy(PropertyBase property)
		{
			if(addable.GetType().Equals(property.GetType())){
				AddablePropertyBase aps = (AddablePropertyBase)property;

				if(aps.Properties.Length == properties.Count){
					PropertySetBase[] ps = new PropertySetBase[properties.Count];

					int idx = 0;
					foreach(PropertySetBase p in aps.Properties){
						if(p.PropertyCode < 0){
							return null;
						}

						PropertyManager[] mg = manager[p.PropertyCode];
						PropertyBase[] pp = new PropertyBase[mg.Length];
						PropertyBase[] tt = p.Properties;

						for(int i = 0 ; i < mg.Length ; i++){
							if(mg[i] is AddablePropertyManager){
								pp[i] = ((AddablePropertyManager)mg[i]).StrictCopy(tt[i]);
								if(pp[i] == null){
									return null;
								}
							}
							else{
								pp[i] = tt[i].Copy();
							}
						}

						PropertySetBase tmp = (PropertySetBase)p.Copy();
						tmp.Properties = pp;
						tmp.PropertyCode = p.PropertyCode;
						tmp.Turn = p.Turn;

						ps[idx] = tmp;
						idx++;
					}
					AddablePropertyBase tmps = (AddablePropertyBase)property.Copy();
					tmps.Properties = ps;

					return tmps;
				}
			}
			return null;
		}

		/// <summary>
		/// The stack holds the enclosing bridges with the one nearest this root on top; each pop
		/// steps one level down by that bridge's code and name, and the final lookup finds the
		/// child. With one nested level, the inner set's manager is found by the popped bridge's
		/// code and name, then propertyCode and propertyName are looked up in it.
		/// </summary>
		public IPropertyManager FindBridgedManager(int propertyCode , string propertyName , Stack<PropertyManagerBridgeBase> stack)
		{
			AddablePropertyManager cur = this;

			while(stack.Count > 0){
				PropertyManagerBridgeBase pmb = stack.Pop();
				cur = (AddablePropertyManager)cur.FindManager(pmb.ManagerCode , pmb.ManagerName);
			}
			return cur.FindManager(propertyCode , propertyName);
		}

		/// <summary>
		/// Draws random codes until one is nonzero and unused by any set; Random.Next returns 0 up
		/// to but not including int.MaxValue, so codes lie from 1 to int.MaxValue - 1.
		/// </summary>
		private int NewPropertyCode()
		{
			Random rand = new Random();

			int ret = 0;
			bool flag = true;;

			while(flag){
				ret = rand.Next();

				flag = ret == 0;

				if(!flag){
					for(int i = 0 ; i < properties.Count ; i++){
						if(properties [i].PropertyCode == ret){
							flag = true;
							break;
						}
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Calls each subscriber's handler unless its key is in the suppress list.
		/// </summary>
		private void OnPropertySetLayoutChanged()
		{
			foreach(object obj in events.Keys){
				if(!suppressObject.Contains(obj)){
					events[obj](this , EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Forwards a change in any child manager as a change of this manager.
		/// </summary>
		private void AddablePropertyManager_PropertyChanged(object sender , EventArgs e)
		{
			OnPropertyChanged();
		}
	}
}
