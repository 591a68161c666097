/*
 * Binds a plugin's property defaults to one PropertyManager each, together with an Expression and
 * the plugin that supplies edit controls. Changes from any manager or from the expression are
 * funnelled into a single PropertyChanged event. For each frame, GetProperty takes values at a
 * time, ExecuteScript runs the per-property scripts, and ExecuteExpression runs the expression.
 * SaveData and LoadData convert the managers to and from MaterialData dictionaries keyed by
 * property name.
 */
using System;
using System.Collections.Generic;
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.CodeDom.Expression;
using NiVE2.Data.Project;

namespace NiVE2.Core
{
    internal class Material
    {
        private Expression expression;
        private IGetControl control;
        private PropertyManager[] manager;

        /// <summary>
        /// Raised with this Material as sender for a change in any manager or in the expression.
        /// </summary>
        private EventHandler propertyChanged;
        public event EventHandler PropertyChanged
        {
            add { this.propertyChanged += value; }
            remove { this.propertyChanged -= value; }
        }

        /// <summary>
        /// True as soon as any manager has its script enabled, and false when there are no
        /// managers.
        /// </summary>
        public bool HaveEnablePropertyScript
        {
            get
            {
                for (int i = 0; i < this.manager.Length; i++)
                {
                    if (this.manager[i].EnablePropertyScript)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public PropertyManager[] Manager
        {
            get { return this.manager; }
        }

        public Expression Expression
        {
            get { return this.expression; }
        }

        public Material(PropertyBase[] property, IGetControl plugin)
        {
            // Every manager gets the same handler, so any property edit raises PropertyChanged.
            this.manager = PropertyManager.GetManager(property, this.Material_PropertyChanged);

            this.control = plugin;
            this.expression = new Expression();
            this.expression.PropertyChanged += this.Material_PropertyChanged;
        }

        /// <summary>
        /// One value per manager, in the same order as the Manager array.
        /// </summary>
        public PropertyBase[] GetProperty(double time)
        {
            PropertyBase[] p = new PropertyBase[this.manager.Length];
            for (int i = 0; i < this.manager.Length; i++)
            {
                p[i] = this.manager[i].GetProperty(time);
            }

            return p;
        }

        /// <summary>
        /// Asks the plugin for new controls and attaches each one to the manager with the same
        /// property name whose default property has exactly the type the control edits. Controls
        /// with no such manager are still returned, just unbound.
        /// </summary>
        public PropertyEditControlBase[] GetControl()
        {
            PropertyEditControlBase[] pes = this.control.GetControl();

            for (int i = 0; i < pes.Length; i++)
            {
                PropertyManager pm = Array.Find(this.manager, x => x.PropertyName == pes[i].PropertyName && x.DefaultProperty.GetType().Equals(pes[i].UseProperetyType()));
                if (pm != null)
                {
                    pm.AddControl(pes[i]);
                }
            }

            return pes;
        }

        /// <summary>
        /// Addable managers get their property through the container's addable lookup and skip when
        /// it is null. Other managers skip when their script manager reports an error. Only
        /// properties for which ProcessiongProperty returns true are appended to processed.
        /// </summary>
        public void ExecuteScript(double time, ExpressionPropertyContainer property, IExpressionItem item, List<Tuple<IExpressionItem, PropertyBase>> processed)
        {
            foreach (PropertyManager pm in this.manager)
            {
                if (pm.EnablePropertyScript)
                {
                    if (pm is AddablePropertyManager)
                    {
                        PropertyBase po = ((IExpressionPropertyContainer)property).GetAddableProperty(item, (AddablePropertyManager)pm);
                        if (po != null && pm.ProcessiongProperty(po, time, item, property))
                        {
                            processed.Add(new Tuple<IExpressionItem, PropertyBase>(item, po));
                        }
                    }
                    else
                    {
                        PropertyScriptManager psm = (PropertyScriptManager)pm.ScriptManager;

                        if (!psm.Error)
                        {
                            PropertyBase op = property.GetProperty(item, pm.PropertyName);

                            if (pm.ProcessiongProperty(op, time, item, property))
                            {
                                processed.Add(new Tuple<IExpressionItem, PropertyBase>(item, op));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing while the expression is disabled.
        /// </summary>
        public void ExecuteExpression(double time, ExpressionPropertyContainer property, CompositionState state, IExpressionItem item, IExpressionComposition[] composition)
        {
            if (this.expression.Enable)
            {
                this.expression.Execute(time, property, state, item, composition);
            }
        }

        /// <summary>
        /// Keyframes are copied so the saved data does not share objects with the live managers.
        /// Dictionary.Add throws if two managers share a property name. A script is saved only when
        /// the property allows scripts and its code is non-empty.
        /// </summary>
        public MaterialData SaveData()
        {
            MaterialData data = new MaterialData();
            data.Expression = this.expression.SaveData();
            data.DefaultProperty = new Dictionary<string, PropertyBase>();
            data.KeyFrame = new Dictionary<string, KeyFrame[]>();
            data.PropertyType = new Dictionary<string, string>();
            data.Script = new Dictionary<string, PropertyScriptData>();

            for (int i = 0; i < this.manager.Length; i++)
            {
                data.DefaultProperty.Add(this.manager[i].PropertyName, this.manager[i].DefaultProperty);
                data.KeyFrame.Add(this.manager[i].PropertyName, Array.ConvertAll<KeyFrame, KeyFrame>(this.manager[i].GetKeyFrames(), x=>x.Copy()));
                data.PropertyType.Add(this.manager[i].PropertyName, this.manager[i].TypeName);

                if (this.manager[i].CanUseScript && !string.IsNullOrEmpty(this.manager[i].GetScript()))
                {
                    PropertyScriptData psd = new PropertyScriptData();
                    psd.Code = this.manager[i].GetScript();
                    psd.Enable = this.manager[i].EnablePropertyScript;

                    data.Script.Add(this.manager[i].PropertyName, psd);
                }
            }

            return data;
        }

        /// <summary>
        /// A manager is restored only when a keyframe entry exists under its name and the saved
        /// type name matches its own. If the saved data has a keyframe entry but lacks the type or
        /// default entry, the lookup throws KeyNotFoundException.
        /// </summary>
        public void LoadData(MaterialData data)
        {
            this.expression.LoadData(data.Expression);
            for (int i = 0; i < this.manager.Length; i++)
            {
                if (data.KeyFrame.ContainsKey(this.manager[i].PropertyName) && this.manager[i].TypeName.Equals(data.PropertyType[this.manager[i].PropertyName]))
                {
                    // The old default is captured first, so validation below uses the plugin's
                    // current default rather than the loaded one.
                    var prop = this.manager[i].DefaultProperty;
                    this.manager[i].DefaultProperty = prop.ValidateLoadProperty(data.DefaultProperty[this.manager[i].PropertyName]);
                    if (prop is AddablePropertyBase)
                    {
                        this.manager[i].SetKeyFrames(KeyFrameProperty.ValidateKeyFrameProperty(data.KeyFrame[this.manager[i].PropertyName], prop as AddablePropertyBase));
                    }
                    else
                    {
                        // The saved keyframe objects are reused, and only each keyframe's Property
                        // is replaced with its validated value.
                        this.manager[i].SetKeyFrames( Array.ConvertAll<KeyFrame, KeyFrame>(
                            data.KeyFrame[this.manager[i].PropertyName],
                        delegate(KeyFrame x)
                        {
                            x.Property = prop.ValidateLoadProperty(x.Property);
                            return x;
                        }));
                    }

                    // The script is restored only for managers that passed the type check above.
                    if (data.Script.ContainsKey(this.manager[i].PropertyName))
                    {
                        this.manager[i].SetScript(data.Script[this.manager[i].PropertyName].Code);
                        this.manager[i].EnablePropertyScript = data.Script[this.manager[i].PropertyName].Enable;
                    }
                }
            }
        }

        private void OnPropertyChanged()
        {
            if (this.propertyChanged != null)
            {
                this.propertyChanged(this, EventArgs.Empty);
            }
        }

        private void Material_PropertyChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged();
        }
    }
}
