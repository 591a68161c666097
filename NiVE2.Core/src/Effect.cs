/*
 * Wraps one plugin EffectBase attached to a Layer, pairing it with one PropertyManager per plugin
 * default property, an Expression and an ordering number (the turn). The change handler passed to
 * PropertyManager.GetManager, the expression's PropertyChanged, and the setters of Turn,
 * EnableEffect and EnableExpression all lead into the single PropertyChanged event. SaveData
 * snapshots name, flags, plugin inner data, expression and per-property defaults, keyframes and
 * scripts into an EffectData, and LoadData writes them back into the existing managers. At render
 * time GetProperty samples every manager at one time into a container, which CheckRoi,
 * ProcessingImage and ProcessingAudio unwrap and pass to the plugin, while ExecuteScript runs the
 * enabled property scripts.
 */
using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.CodeDom.Expression;
using NiVE2.Drawing;
using NiVE2.Data.Project;

namespace NiVE2.Core
{
    internal class Effect : IExpressionItem, IEffect, IEffectProperty, IDisposable
    {
        bool enable = true;
        /// <summary>
        /// Ordering number. The Turn setter raises PropertyChanged, but TurnUp and TurnDown change
        /// it without raising anything.
        /// </summary>
        int effectTurn;
        /// <summary>
        /// Identifier taken from the constructor argument or from loaded data, then written back by
        /// SaveData.
        /// </summary>
        int itemCode;
        /// <summary>
        /// This flag and useLayer are read from attributes on the concrete plugin type once, at
        /// construction.
        /// </summary>
        bool simulation;
        string name = "";
        bool useLayer;

        EffectBase effectBase;
        /// <summary>
        /// One manager per entry of the plugin's default properties. Index i here matches index i
        /// of the array GetProperty builds.
        /// </summary>
        PropertyManager[] property;
        Expression expression;
        Layer parent;

        /// <summary>
        /// Builds a fresh effect, so the item name starts out as the plugin's name.
        /// </summary>
        internal Effect(EffectBase effect, Layer layer, int code, int turn)
        {
            effectBase = effect;
            parent = layer;
            itemCode = code;
            effectTurn = turn;
            name = effect.PluginName;
            simulation = Attribute.IsDefined(effect.GetType(), typeof(SimulationEffectAttribute));
            useLayer = Attribute.IsDefined(effect.GetType(), typeof(UseLayerAttribute));
            // The handler makes any change reported by a manager raise this effect's
            // PropertyChanged.
            property = PropertyManager.GetManager(effect.GetDefaultProperty(), new EventHandler(EffectLayer_PropertyChanged));
            expression = new Expression();
            expression.PropertyChanged += new EventHandler(expression_PropertyChanged);
        }

        /// <summary>
        /// Restores a saved effect: name, code and turn come from data. Managers and expression
        /// must exist before LoadData, because it writes into them.
        /// </summary>
        internal Effect(EffectBase effect, Layer layer, EffectData data)
        {
            effectBase = effect;
            simulation = Attribute.IsDefined(effect.GetType(), typeof(SimulationEffectAttribute));
            useLayer = Attribute.IsDefined(effect.GetType(), typeof(UseLayerAttribute));
            parent = layer;
            property = PropertyManager.GetManager(effect.GetDefaultProperty(), new EventHandler(EffectLayer_PropertyChanged));
            expression = new Expression();
            expression.PropertyChanged += new EventHandler(expression_PropertyChanged);
            LoadData(data);
        }

        public int ItemCode
        {
            get { return itemCode; }
        }

        public string ItemName
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// The parent layer is exposed both here and through Layer, under two interfaces.
        /// </summary>
        public IExpressionItem ParentItem
        {
            get { return parent; }
        }

        public int Turn
        {
            get { return effectTurn; }
            set
            {
                effectTurn = value;
                OnPropertyChanged();
            }
        }

        public bool SimulationEffect
        {
            get { return simulation; }
        }

        public EffectBase EffectBase
        {
            get { return effectBase; }
        }

        /// <summary>
        /// Always the plugin's name, whereas ItemName can be renamed and is what SaveData stores.
        /// </summary>
        public string EffectName
        {
            get { return effectBase.PluginName; }
        }

        public bool IsAudioEffect
        {
            get { return effectBase.IsAudioEffect; }
        }

        public bool IsVideoEffect
        {
            get { return effectBase.IsVideoEffect; }
        }

        public bool EnableEffect
        {
            get { return enable; }
            set
            {
                enable = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes, unlike EnableEffect and
        /// Turn, which raise on every set.
        /// </summary>
        public bool EnableExpression
        {
            get { return expression.Enable; }
            set
            {
                if (expression.Enable != value)
                {
                    expression.Enable = value;
                    OnPropertyChanged();
                }
            }
        }

        public ILayerProperty Layer
        {
            get { return parent; }
        }

        public Expression Expression
        {
            get { return expression; }
        }

        public IPropertyManager[] GetPropertyManager()
        {
            return property;
        }

        /// <summary>
        /// Asks the plugin for its edit controls and attaches each to the manager whose name and
        /// default-property type both match the control's. A control with no matching manager is
        /// still returned but attached to nothing.
        /// </summary>
        public PropertyEditControlBase[] GetPropertyControl()
        {
            PropertyEditControlBase[] pes = effectBase.GetControl();

            for (int i = 0; i < pes.Length; i++)
            {
                PropertyManager find = Array.Find(property, x =>
                    x.PropertyName == pes[i].PropertyName &&
                    x.DefaultProperty.GetType().Equals(pes[i].UseProperetyType()));
                if (find != null) find.AddControl(pes[i]);
            }

            return pes;
        }

        /// <summary>
        /// Each saved keyframe is passed through its Copy method before storing. Dictionary.Add
        /// throws ArgumentException if two managers share a PropertyName.
        /// </summary>
        public EffectData SaveData()
        {
            EffectData data = new EffectData();
            data.EffectName = name;
            data.EffectPlugin = effectBase.GetType().FullName;
            data.Enable = enable;
            data.InnerData = effectBase.SaveInnerData();
            data.Expression = expression.SaveData();
            data.ItemCode = itemCode;
            data.Turn = effectTurn;

            data.DefaultProperty = new Dictionary<string, PropertyBase>();
            data.KeyFrame = new Dictionary<string, KeyFrame[]>();
            data.Script = new Dictionary<string, PropertyScriptData>();

            for (int i = 0; i < property.Length; i++)
            {
                data.DefaultProperty.Add(property[i].PropertyName, property[i].DefaultProperty);
                data.KeyFrame.Add(
                    property[i].PropertyName,
                    Array.ConvertAll(
                        property[i].GetKeyFrames(),
                        x => x.Copy()));

                // A script is saved only when the manager supports scripts and the text is
                // non-empty. A non-empty but disabled script is still saved, with Enable false.
                if (property[i].CanUseScript && !String.IsNullOrEmpty(property[i].GetScript()))
                {
                    PropertyScriptData psData = new PropertyScriptData();
                    psData.Code = property[i].GetScript();
                    psData.Enable = property[i].EnablePropertyScript;

                    data.Script.Add(
                        property[i].PropertyName, psData);
                }
            }

            return data;
        }

        /// <summary>
        /// Sets fields directly, so loading raises no PropertyChanged of its own. A manager is
        /// restored only when data holds an entry under its name whose stored default has the
        /// manager's TypeName. Otherwise that manager keeps its current default, keyframes and
        /// script.
        /// </summary>
        public void LoadData(EffectData data)
        {
            name = data.EffectName;
            enable = data.Enable;
            effectBase.LoadInnerData(data.InnerData);
            expression.LoadData(data.Expression);
            itemCode = data.ItemCode;
            effectTurn = data.Turn;

            for (int i = 0; i < property.Length; i++)
            {
                if (data.DefaultProperty.ContainsKey(property[i].PropertyName) &&
                    property[i].TypeName.Equals(data.DefaultProperty[property[i].PropertyName].GetType().FullName))
                {
                    // The current default is kept as the reference that validates both the loaded
                    // default and the loaded keyframes.
                    PropertyBase defaultProp = property[i].DefaultProperty;
                    property[i].DefaultProperty = defaultProp.ValidateLoadProperty(data.DefaultProperty[property[i].PropertyName]);

                    // Addable properties validate the whole keyframe array against the default in
                    // one call. Other kinds validate each keyframe's Property one by one, changing
                    // those keyframe objects in place.
                    if (defaultProp is AddablePropertyBase)
                    {
                        property[i].SetKeyFrames(
                            KeyFrameProperty.ValidateKeyFrameProperty(
                            data.KeyFrame[property[i].PropertyName],
                            defaultProp as AddablePropertyBase));
                    }
                    else
                    {
                        property[i].SetKeyFrames(
                            Array.ConvertAll(data.KeyFrame[property[i].PropertyName], x =>
                            {
                                x.Property = defaultProp.ValidateLoadProperty(x.Property);
                                return x;
                            }));
                    }

                    // With no stored script under this name, the manager's existing script is left
                    // as is.
                    if (data.Script.ContainsKey(property[i].PropertyName))
                    {
                        property[i].SetScript(data.Script[property[i].PropertyName].Code);
                        property[i].EnablePropertyScript = data.Script[property[i].PropertyName].Enable;
                    }
                }
            }
        }

        public bool UseLayer
        {
            get { return useLayer; }
        }

        /// <summary>
        /// True when at least one manager has its script enabled; false when there are no managers.
        /// </summary>
        public bool HaveEnablePropertyScript
        {
            get
            {
                for (int i = 0; i < property.Length; i++)
                {
                    if (property[i].EnablePropertyScript) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Same array as GetPropertyManager, typed as the concrete manager class.
        /// </summary>
        public PropertyManager[] Manager
        {
            get { return property; }
        }

        event EventHandler _PropertyChanged;
        /// <summary>
        /// The add and remove accessors update the delegate without a lock. Each reads the field,
        /// builds the combined or reduced delegate, and CompareExchange stores it only if the field
        /// still holds what was read. If another thread changed the field meanwhile, the returned
        /// value differs and the loop retries from it.
        /// </summary>
        public event EventHandler PropertyChanged
        {
            add
            {
                EventHandler ev = _PropertyChanged;
                EventHandler after;
                do
                {
                    after = ev;
                    ev = System.Threading.Interlocked.CompareExchange(ref _PropertyChanged, after + value, after);
                }
                while (ev != after);
            }
            remove
            {
                EventHandler ev = _PropertyChanged;
                EventHandler after;
                do
                {
                    after = ev;
                    ev = System.Threading.Interlocked.CompareExchange(ref _PropertyChanged, after - value, after);
                }
                while (ev != after);
            }
        }

        #region IEffect メンバ

        /// <summary>
        /// Unwraps the sampled property dictionary from the container and forwards it to the
        /// plugin.
        /// </summary>
        public Roi CheckRoi(Roi imageSize, EffectPropertyContainer property, double time)
        {
            return effectBase.CheckRoi(imageSize, property.Property, time);
        }

        public NBitmap ProcessingImage(NBitmap image, EffectPropertyContainer property, Roi roi, double time)
        {
            return effectBase.ProcessingImage(image, property.Property, roi, time);
        }

        /// <summary>
        /// Builds one dictionary per container, in the same order as the incoming array, for the
        /// plugin's audio call.
        /// </summary>
        public byte[] ProcessingAudio(byte[] audio, EffectPropertyContainer[] property, double time)
        {
            Utils.ReadOnlyDictionary<string, PropertyBase>[] dic = new NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase>[property.Length];
            for (int i = 0; i < dic.Length; i++)
            {
                dic[i] = property[i].Property;
            } 
            return effectBase.ProcessingAudio(audio, dic, time);
        }

        /// <summary>
        /// Samples each manager at the given time; the result's index i corresponds to property[i].
        /// </summary>
        public EffectPropertyContainer GetProperty(double time)
        {
            PropertyBase[] got = new PropertyBase[property.Length];
            for (int i = 0; i < property.Length; i++)
            {
                got[i] = property[i].GetProperty(time);
            }
            return new EffectPropertyContainer(got);
        }

        #endregion

        #region IExpressionItem メンバ

        /// <summary>
        /// For each manager with an enabled script, finds that property's instance in the container
        /// and runs the script. Each property that ProcessiongProperty reports true for is appended
        /// to processed, paired with this effect.
        /// </summary>
        public void ExecuteScript(double worldTime, ExpressionPropertyContainer propertyContainer, List<Tuple<IExpressionItem, PropertyBase>> processed)
        {
            for (int i = 0; i < property.Length; i++)
            {
                if (property[i].EnablePropertyScript)
                {
                    // Addable managers are looked up through the container's
                    // IExpressionPropertyContainer side and skipped when it returns null. Other
                    // managers are looked up by effect and name, but only when their script
                    // manager reports no error.
                    if (property[i] is AddablePropertyManager)
                    {
                        PropertyBase prop = ((IExpressionPropertyContainer)propertyContainer).GetAddableProperty(this, property[i] as AddablePropertyManager);
                        if (prop != null)
                        {
                            if (property[i].ProcessiongProperty(prop, worldTime, this, propertyContainer))
                            {
                                processed.Add(new Tuple<IExpressionItem, PropertyBase>(this, prop));
                            }
                        }
                    }
                    else
                    {
                        PropertyScriptManager psm = (PropertyScriptManager)property[i].ScriptManager;
                        if (!psm.Error)
                        {
                            PropertyBase prop = propertyContainer.GetProperty((IEffect)this, property[i].PropertyName);
                            if (property[i].ProcessiongProperty(prop, worldTime, this, propertyContainer))
                            {
                                processed.Add(new Tuple<IExpressionItem, PropertyBase>(this, prop));
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region IEffect メンバ

        /// <summary>
        /// Subtracts one from the turn without raising PropertyChanged.
        /// </summary>
        public void TurnUp()
        {
            effectTurn--;
        }

        /// <summary>
        /// Adds one to the turn without raising PropertyChanged.
        /// </summary>
        public void TurnDown()
        {
            effectTurn++;
        }

        #endregion

        /// <summary>
        /// Sends this effect as sender with empty arguments; does nothing when nobody is
        /// subscribed.
        /// </summary>
        void OnPropertyChanged()
        {
            if (_PropertyChanged != null) _PropertyChanged(this, EventArgs.Empty);
        }

        void EffectLayer_PropertyChanged(object sender, EventArgs e)
        {
            OnPropertyChanged();
        }

        void expression_PropertyChanged(object sender, EventArgs e)
        {
            OnPropertyChanged();
        }

        #region IDisposable メンバ

        /// <summary>
        /// Only the plugin is disposed; the handlers hooked up in the constructors stay attached.
        /// </summary>
        public void Dispose()
        {
            if (effectBase != null) effectBase.Dispose();
        }

        #endregion
    }
}
