/*
 * Stands in for one child property manager inside a property set, identified by the owning addable
 * manager, the set's code and the child's name. No reference to the child is kept: every member
 * looks it up through FindManager on each call, so the bridge follows the set through reordering
 * and reloading as long as code and name still resolve. When they do not, getters give neutral
 * values (0, false, null, an empty string or array, -1) and setters and actions do nothing.
 * FindBridgedManager walks nested bridges up to the real manager so a child several sets deep can
 * be found.
 */
using System;
using System.Collections.Generic;

using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

using NiVE2.CodeDom.Expression;

namespace NiVE2.Core
{
	class PropertyManagerBridgeBase : IPropertyManager
	{
		/// <summary>
		/// Code of the set in the owning manager, not of the child.
		/// </summary>
		private int code;
		private string name;
		/// <summary>
		/// Owning manager; it is itself a bridge when sets are nested.
		/// </summary>
		private IAddablePropertyManager m;

		public PropertyManagerBridgeBase(IAddablePropertyManager manager , int propertyCode , string propertyName)
		{
			code = propertyCode;
			name = propertyName;
			m = manager;
		}

		/// <summary>
		/// ManagerCode and ManagerName are what AddablePropertyManager.FindBridgedManager uses to
		/// step down through this bridge.
		/// </summary>
		public int ManagerCode { get { return code; } }
		public string ManagerName { get { return name; } }
		public IAddablePropertyManager Manager { get { return m; } }

		#region IPropertyManager メンバ

		public int Count
		{
			get
			{
				IPropertyManager pm = m.FindManager(code , name);
				if(pm != null){
					return pm.Count;
				}
				return 0;
			}
		}

		public bool CanUseScript
		{
			get
			{
				IPropertyManager pm = m.FindManager(code , name);
				return pm != null && pm.CanUseScript;
			}
		}

		public bool EnablePropertyScript
		{
			get
			{
				IPropertyManager pm = m.FindManager(code , name);
				return pm != null && pm.EnablePropertyScript;
			}
			set
			{
				IPropertyManager pm = m.FindManager(code , name);
				if(pm != null){
					pm.EnablePropertyScript = value;
				}
			}
		}

		public string PropertyName { get { return name; } }

		public KeyFrame this[int index]
		{
			get
			{
				IPropertyManager pm = m.FindManager(code , name);
				if(pm != null){
					return pm[index];
				}
				return null;
			}
			set
			{
				IPropertyManager pm = m.FindManager(code , name);
				if(pm != null){
					pm[index] = value;
				}
			}
		}

		public PropertyBase DefaultProperty
		{
			get
			{
				IPropertyManager pm = m.FindManager(code , name);
				if(pm != null){
					return pm.DefaultProperty;
				}
				return null;
			}
			set
			{
				IPropertyManager pm = m.FindManager(code , name);
				if(pm != null){
					pm.DefaultProperty = value;
				}
			}
		}

		public bool MakeKeyFrame
		{
			get
			{
				IPropertyManager pm = m.FindManager(code , name);
				return pm != null && pm.MakeKeyFrame;
			}
			set
			{
				IPropertyManager pm = m.FindManager(code , name);
				if(pm != null){
					pm.MakeKeyFrame = value;
				}
			}
		}

		public IPropertyScriptManager ScriptManager
		{
			get{
				IPropertyManager pm = m.FindManager(code , name);
				if(pm != null){
					return pm.ScriptManager;
				}
				return null;
			}
		}

		public void Add(KeyFrame frame)
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.Add(frame);
			}
		}

		public void Remove(double time)
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.Remove(time);
			}
		}

		public void Remove(KeyFrame frame)
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.Remove(frame);
			}
		}

		public void Sort()
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.Sort();
			}
		}

		public string GetScript()
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				return pm.GetScript();
			}
			return "";
		}

		public void SetScript(string scriptCode)
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.SetScript(scriptCode);
			}
		}

		public void StartLoad()
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.StartLoad();
			}
		}

		public void EndLoad()
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.EndLoad();
			}
		}

		public void ChangeKeyFrameValue()
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.ChangeKeyFrameValue();
			}
		}

		public KeyFrame[] GetKeyFrames()
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				return pm.GetKeyFrames();
			}
			return new KeyFrame[0];
		}

		public PropertyBase GetProperty(double time)
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				return pm.GetProperty(time);
			}
			return null;
		}

		public KeyFrame Find(Predicate<KeyFrame> match)
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				return pm.Find(match);
			}
			return null;
		}

		public KeyFrame FindLast(Predicate<KeyFrame> match)
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				return pm.FindLast(match);
			}
			return null;
		}

		public int IndexOf(double time)
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				return pm.IndexOf(time);
			}
			return -1;
		}

		public void SetKeyFrames(KeyFrame[] key)
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.SetKeyFrames(key);
			}
		}

		public void AddControl(PropertyEditControlBase control)
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.AddControl(control);
			}
			// The control is pointed at the bridge rather than the child, and this happens even
			// when the child does not resolve.
			control.Manager = this;
		}

		public void RemoveControl(PropertyEditControlBase control)
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.RemoveControl(control);
			}
		}

		public void ClearKeyFrame()
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.ClearKeyFrame();
			}
		}

		public void ResetProperty()
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.ResetProperty();
			}
		}

		public void ChangeProperty(double time)
		{
			IPropertyManager pm = m.FindManager(code , name);
			if(pm != null){
				pm.ChangeProperty(time);
			}
		}

		#endregion

		/// <summary>
		/// Climbs the chain of owners, pushing each bridge met, until a non-bridge owner is
		/// reached, which is cast to AddablePropertyManager; that manager then pops the bridges to
		/// descend back to the child. This bridge itself is not pushed, so the caller passes the
		/// code and name to look up at the last level.
		/// </summary>
		public IPropertyManager FindBridgedManager(int propertyCode , string propertyName , Stack<PropertyManagerBridgeBase> stack)
		{
			if(m is PropertyManagerBridgeBase){
				stack.Push((PropertyManagerBridgeBase)m);
				return ((PropertyManagerBridgeBase)m).FindBridgedManager(propertyCode , propertyName , stack);
			}
			return ((AddablePropertyManager)m).FindBridgedManager(propertyCode , propertyName , stack);
		}
	}
}
