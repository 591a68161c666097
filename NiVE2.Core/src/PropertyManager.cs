using System;
using System.Collections.Generic;
using NiVE2.CodeDom.Expression;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

namespace NiVE2.Core
{
	/// <summary>
	/// Manages one animatable property: its default value, its keyframes in time order, its property
	/// script and the rows that show it. Without keyframes the property is its default; with them, it
	/// is the property's own interpolation of the keyframes.
	/// </summary>
	internal class PropertyManager : IPropertyManager
	{
		private PropertyBase defaultProperty;

		private List<KeyFrame> keyFrames = new List<KeyFrame>();

		private List<PropertyEditControlBase> controls = new List<PropertyEditControlBase>();

		private PropertyScriptManager scriptManager;

		private bool enableScript;

		private bool loading;

		private bool makeKeyFrame;

		/// <summary>
		/// Raised when the default, a keyframe or the script changes, once at EndLoad after a load.
		/// </summary>
		public event EventHandler PropertyChanged;

		public PropertyManager(PropertyBase property)
		{
			this.defaultProperty = property;
			if (property.CanUseScript)
				this.scriptManager = new PropertyScriptManager(this);
		}

		/// <summary>
		/// One manager per property, an AddablePropertyManager for an addable property; handler
		/// receives their changes.
		/// </summary>
		public static PropertyManager[] GetManager(PropertyBase[] property, EventHandler handler)
		{
			return Array.ConvertAll(property, p =>
			{
				PropertyManager pm = p is AddablePropertyBase ? new AddablePropertyManager((AddablePropertyBase)p) : new PropertyManager(p);
				pm.PropertyChanged += handler;
				return pm;
			});
		}

		/// <summary>
		/// Full type name of the property, saved with it and compared on load.
		/// </summary>
		public string TypeName
		{
			get { return this.defaultProperty.GetType().FullName; }
		}

		protected bool Loading
		{
			get { return this.loading; }
		}

		protected void OnPropertyChanged()
		{
			if (!this.loading && this.PropertyChanged != null)
				this.PropertyChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Runs the property script on property at time and writes the result into it; false when
		/// there is no script result.
		/// </summary>
		public virtual bool ProcessiongProperty(PropertyBase property, double time, IExpressionItem item, ExpressionPropertyContainer propertyContainer)
		{
			if (this.scriptManager == null || property == null)
				return false;
			this.scriptManager.SetReadonly("time", time);
			this.scriptManager.SetReadonly("thisProperty", property.ScriptValue);
			this.scriptManager.Compile();
			object result = this.scriptManager.Execute(property.ScriptValue.GetType(), item, propertyContainer);
			if (result == null)
				return false;
			property.ScriptValue = result;
			return true;
		}

		#region IPropertyManager メンバ

		public int Count
		{
			get { return this.keyFrames.Count; }
		}

		public bool CanUseScript
		{
			get { return this.scriptManager != null; }
		}

		public virtual bool EnablePropertyScript
		{
			get { return this.enableScript && this.scriptManager != null; }
			set
			{
				this.enableScript = value;
				OnPropertyChanged();
			}
		}

		public virtual string PropertyName
		{
			get { return this.defaultProperty.PropertyName; }
		}

		public KeyFrame this[int index]
		{
			get { return this.keyFrames[index]; }
			set
			{
				this.keyFrames[index] = value;
				Sort();
				OnPropertyChanged();
			}
		}

		public virtual PropertyBase DefaultProperty
		{
			get { return this.defaultProperty; }
			set
			{
				this.defaultProperty = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// On once switched on or while the property has keyframes; switched off, the keyframes go
		/// and the property is its default again.
		/// </summary>
		public bool MakeKeyFrame
		{
			get { return this.makeKeyFrame || this.keyFrames.Count > 0; }
			set
			{
				this.makeKeyFrame = value;
				if (!value)
					ClearKeyFrame();
			}
		}

		public IPropertyScriptManager ScriptManager
		{
			get { return this.scriptManager; }
		}

		/// <summary>
		/// A keyframe at the same time as frame is replaced.
		/// </summary>
		public void Add(KeyFrame frame)
		{
			this.keyFrames.RemoveAll(x => x.Time == frame.Time);
			this.keyFrames.Add(frame);
			Sort();
			OnPropertyChanged();
		}

		public void Remove(double time)
		{
			double t = Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
			if (this.keyFrames.RemoveAll(x => x.Time == t) > 0)
				OnPropertyChanged();
		}

		public void Remove(KeyFrame frame)
		{
			if (this.keyFrames.Remove(frame))
				OnPropertyChanged();
		}

		public void Sort()
		{
			this.keyFrames.Sort((x, y) => x.Time.CompareTo(y.Time));
		}

		public string GetScript()
		{
			return this.scriptManager == null ? "" : this.scriptManager.ScriptCode;
		}

		public void SetScript(string scriptCode)
		{
			if (this.scriptManager != null)
			{
				this.scriptManager.ScriptCode = scriptCode;
				OnPropertyChanged();
			}
		}

		public virtual void StartLoad()
		{
			this.loading = true;
		}

		public virtual void EndLoad()
		{
			this.loading = false;
			Sort();
			OnPropertyChanged();
		}

		public void ChangeKeyFrameValue()
		{
			OnPropertyChanged();
		}

		public virtual KeyFrame[] GetKeyFrames()
		{
			return this.keyFrames.ToArray();
		}

		public virtual PropertyBase GetProperty(double time)
		{
			if (this.keyFrames.Count == 0)
				return this.defaultProperty.Copy();
			return this.defaultProperty.Interpolation(this.keyFrames.ToArray(), time);
		}

		public KeyFrame Find(Predicate<KeyFrame> match)
		{
			return this.keyFrames.Find(match);
		}

		public KeyFrame FindLast(Predicate<KeyFrame> match)
		{
			return this.keyFrames.FindLast(match);
		}

		public int IndexOf(double time)
		{
			double t = Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
			return this.keyFrames.FindIndex(x => x.Time == t);
		}

		public virtual void SetKeyFrames(KeyFrame[] key)
		{
			this.keyFrames = new List<KeyFrame>(key);
			Sort();
			OnPropertyChanged();
		}

		/// <summary>
		/// Binds the row to this manager and shows the default property in it.
		/// </summary>
		public void AddControl(PropertyEditControlBase control)
		{
			this.controls.Add(control);
			control.Manager = this;
			control.SetDefaultProperty(this.defaultProperty);
		}

		public void RemoveControl(PropertyEditControlBase control)
		{
			this.controls.Remove(control);
		}

		public void ClearKeyFrame()
		{
			this.keyFrames.Clear();
			OnPropertyChanged();
		}

		/// <summary>
		/// The rows show the default property again.
		/// </summary>
		public void ResetProperty()
		{
			foreach (PropertyEditControlBase c in this.controls)
				c.ChangeProperty(this.defaultProperty);
		}

		/// <summary>
		/// The rows show the property at time.
		/// </summary>
		public void ChangeProperty(double time)
		{
			PropertyBase p = GetProperty(time);
			foreach (PropertyEditControlBase c in this.controls)
				c.ChangeProperty(p);
		}

		#endregion
	}
}
