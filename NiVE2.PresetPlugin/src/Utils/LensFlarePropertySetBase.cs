/*
 * Base class for lens-flare element settings. It owns five shared properties: brightness, scale,
 * position offset, color, and a flag to ignore the effect-wide settings. It supplies their
 * defaults, editor controls, step keyframing, pasting, comparison and copying. The type passed to
 * the constructor is the only one pasting accepts. InitializeDefaultProperty must run before
 * Equals or CopyBase, which dereference the five fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Utils;

namespace NiVE2.PresetPlugin.Utils
{
    [Serializable]
    public abstract class LensFlarePropertySetBase : PropertySetBase
    {
        /// <summary>
        /// The exact type that PasteProperty accepts. GetType is compared with Equals, so derived
        /// types are rejected.
        /// </summary>
        private Type eqType;
        private NumberProperty brightness;
        private NumberProperty scale;
        private NumberProperty positionOffset;
        private ColorProperty elementColor;
        private BooleanProperty disableEffectGeneralSetting;
        
        public LensFlarePropertySetBase(string name, Type type):base(name)
        {
            eqType = type;
        }

        public NumberProperty Brightness { get { return this.brightness; } set { brightness = value; } }
        public NumberProperty Scale { get { return this.scale; } set { scale = value; } }
        public NumberProperty PositionOffset { get { return this.positionOffset; } set { positionOffset = value; } }
        public ColorProperty ElementColor { get { return this.elementColor; } set { elementColor = value; } }
        public BooleanProperty DisableEffectGeneralSetting { get { return this.disableEffectGeneralSetting; } set { disableEffectGeneralSetting = value; } }
        
        public override object Value
        {
            get
            {
                return this.Properties;
            }
            set
            {
                // Value takes the same PropertyBase[] that the getter returns.
                this.Properties = (PropertyBase[])value;
            }
        }
        
        public override PropertyBase[] Properties
        {
            get
            {
                // Builds a new array on each call, in the same order as GetControl.
                return new PropertyBase[] { brightness, scale, positionOffset, elementColor, disableEffectGeneralSetting };
            }       
            set
            {
                // Fields are found by property name, so array order does not matter. A missing
                // name leaves its field null, and an entry with a known name but another property
                // type makes the cast throw.
                brightness = (NumberProperty)Array.Find(value, x => "明るさ".Equals(x.PropertyName));
                scale = (NumberProperty)Array.Find(value, x => "スケール".Equals(x.PropertyName));
                positionOffset = (NumberProperty)Array.Find(value, x => "ポジションオフセット".Equals(x.PropertyName));
                elementColor = (ColorProperty)Array.Find(value, x => "色".Equals(x.PropertyName));
                disableEffectGeneralSetting = (BooleanProperty)Array.Find(value, x => "全般設定を無視する".Equals(x.PropertyName));
            }
        }
        
        public override void InitializeDefaultProperty()
        {
            // These names must match the lookups in the Properties setter and the names in
            // GetControl.
            brightness = new NumberProperty("明るさ", 1, double.MaxValue, 0);
            scale = new NumberProperty("スケール", 0.3, 1000.0, 0);
            positionOffset = new NumberProperty("ポジションオフセット", 1, double.MaxValue, double.MinValue);
            elementColor = new ColorProperty("色", System.Drawing.Color.White);
            disableEffectGeneralSetting = new BooleanProperty("全般設定を無視する", false);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new NumberPropertyEditControl("明るさ", 0.1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("スケール", 0.1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("ポジションオフセット", 0.1, NumberPropertyEditControlType.Double),
                new ColorPropertyEditControl("色"),
                new BooleanPropertyEditControl("全般設定を無視する")
            };
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get { return PropertyInterpolationType.None; }
        }

        /// <summary>
        /// Step keyframing: the last key at or before the time, otherwise the first key.
        /// </summary>
        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            KeyFrame k = Array.FindLast(keyFrame, x => x.Time <= time);
            return k != null ? k.Property.Copy() : keyFrame[0].Property.Copy();
        }

        public override PropertyBase PasteProperty(PropertyBase property)
        {
            // Pastes a copy only of an instance of exactly the constructor's type; anything else
            // gives null.
            return eqType.Equals(property.GetType()) ? property.Copy() : null;         
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            List<PropertyBase> list = new List<PropertyBase>();
            for (int i = 0; i < property.Length; i++) if (eqType.Equals(property[i].GetType())) list.Add(property[i].Copy());
            return list.ToArray();
        }

        public override bool Equals(PropertyBase obj)
        {
            LensFlarePropertySetBase set = obj as LensFlarePropertySetBase;
            // Compares the five shared properties only, and accepts any set derived from this
            // base, whatever its concrete type.
            return set == null ? false : (brightness.Equals(set.Brightness) && scale.Equals(set.Scale) && positionOffset.Equals(set.PositionOffset) && elementColor.Equals(set.ElementColor) && disableEffectGeneralSetting.Equals(set.DisableEffectGeneralSetting));
        }

        public override bool Equals(object obj)
        {
            return obj is PropertyBase && Equals((PropertyBase)obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Used by subclass copies: writes the Copy() of each of the five shared properties into
        /// the given instance, so the two do not share these property objects.
        /// </summary>
        protected void CopyBase(LensFlarePropertySetBase property)
        {
            property.Brightness = (NumberProperty)this.brightness.Copy();
            property.Scale = (NumberProperty)this.scale.Copy();
            property.PositionOffset = (NumberProperty)this.positionOffset.Copy();
            property.ElementColor = (ColorProperty)this.elementColor.Copy();
            property.DisableEffectGeneralSetting = (BooleanProperty)this.disableEffectGeneralSetting.Copy();
        }
    }
}
