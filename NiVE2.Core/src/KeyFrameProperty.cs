/*
 * Captures the state of a property set as serializable data: per-property keyframe arrays, default
 * properties and script settings, all keyed by property name. KeyFrameProperty takes that snapshot
 * from PropertyManager instances and carries it as a property value. PropertySetData holds the
 * same three dictionaries with a turn, a code and a set type. ValidateKeyFrameProperty brings
 * loaded snapshots in line with the sets an addable property can create now, recursing into nested
 * addable properties.
 */
using System;
using System.Collections.Generic;

using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using System.Runtime.Serialization;

namespace NiVE2.Core
{
    [Serializable()]
    class PropertySetData
    {
        public int Turn;
        public int PropertyCode;
        public System.Type PropertySetType;

        public Dictionary<string, KeyFrame[]> KeyFrame;
        public Dictionary<string, PropertyBase> DefaultProperty;

        public Dictionary<string, PropertyScriptManagerData> PropertyScript;

        /// <summary>
        /// Starts with three empty dictionaries so callers can add entries without null checks.
        /// </summary>
        public PropertySetData()
        {
            this.KeyFrame = new Dictionary<string, KeyFrame[]>();
            this.DefaultProperty = new Dictionary<string, PropertyBase>();
            this.PropertyScript = new Dictionary<string, PropertyScriptManagerData>();
        }
    }

    [Serializable]
    class KeyFrameProperty : PropertyBase
    {

        private PropertySetBase propertySet;
        private Dictionary<string, KeyFrame[]> keyFrame;
        private Dictionary<string, PropertyBase> defaultProperty;



        /// <summary>
        /// Marked optional so serialized data lacking this field still deserializes; the field is
        /// then null, which the PropertyScript getter replaces with an empty dictionary.
        /// </summary>
        [OptionalField]
        private Dictionary<string, PropertyScriptManagerData> propertyScript;

        private string n = "";

        public KeyFrameProperty(string name, PropertySetBase property, PropertyManager[] manager)
            : base(name)
        {
            this.n = name;
            this.propertySet = property;
            this.keyFrame = new Dictionary<string, KeyFrame[]>();
            this.defaultProperty = new Dictionary<string, PropertyBase>();
            this.propertyScript = new Dictionary<string, PropertyScriptManagerData>();
            for (int i = 0; i < manager.Length; i++)
            {
                // Keyframes are stored as the results of their Copy, while the default property is
                // stored as the same object. Two managers with the same default property name make
                // Add throw ArgumentException.
                this.keyFrame.Add(manager[i].DefaultProperty.PropertyName, Array.ConvertAll(manager[i].GetKeyFrames(), delegate( KeyFrame x ) {
                    return (KeyFrame)x.Copy();
                } ));
                this.defaultProperty.Add(manager[i].DefaultProperty.PropertyName, manager[i].DefaultProperty);
                // Script settings are recorded only for managers that have a script manager, and
                // are keyed by the manager's PropertyName rather than by the default property's
                // name.
                if (manager[i].ScriptManager != null)
                {
                    this.propertyScript.Add(manager[i].PropertyName, new PropertyScriptManagerData(manager[i]));
                }
            }
        }

        public PropertySetBase PropertySet
        {
            get
            {
                return this.propertySet;
            }
        }

        public Dictionary<string, KeyFrame[]> KeyFrame
        {
            get
            {
                return this.keyFrame;
            }
        }

        public Dictionary<string, PropertyBase> DefaultProperty
        {
            get
            {
                return this.defaultProperty;
            }
        }

        
        public Dictionary<string, PropertyScriptManagerData> PropertyScript
        {
            get
            {
                if (this.propertyScript == null)
                {
                    this.propertyScript = new Dictionary<string, PropertyScriptManagerData>();
                }
                return this.propertyScript;
            }
        }

        /// <summary>
        /// Reading Value yields the keyframe dictionary; assignments are ignored, so the snapshot
        /// changes only through the exposed dictionaries.
        /// </summary>
        public override object Value
        {
            get
            {
                return this.keyFrame;
            }
            set
            {
                return;
            }
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get
            {
                return PropertyInterpolationType.None;
            }
        }

        /// <summary>
        /// Ignores time and returns the first keyframe's property; an empty array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            return keyFrame[0].Property;
        }

        public override PropertyBase Copy()
        {
            return this;
        }

        public override PropertyBase PasteProperty(PropertyBase property)
        {
            return null;
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            return null;
        }

        public override bool Equals(PropertyBase obj)
        {
            return false;
        }

        public override bool Equals(Object obj)
        {
            return obj is KeyFrameProperty && this.Equals( (PropertyBase)( (KeyFrameProperty)obj ) );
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
        /// Builds one freshly initialised template set per type the addable property offers, keyed
        /// by the set's PropertyName; two types producing the same name make Add throw.
        /// </summary>
        public static KeyFrame[] ValidateKeyFrameProperty( KeyFrame[] keyFrame, AddablePropertyBase addable ) {
            Type[] propertyTypes = addable.PropertyTypes;
            Dictionary<string, PropertySetBase> properties = new Dictionary<string, PropertySetBase>();
            for( int i = 0; i < propertyTypes.Length; i++ ) {
                PropertySetBase p = addable.CreateProperty( propertyTypes[ i ] );
                p.InitializeDefaultProperty();
                properties.Add( p.PropertyName, p );
            }

            for (int i = 0; i < keyFrame.Length; i++)
            {
                // Every keyframe must hold a KeyFrameProperty whose set name matches a template;
                // otherwise the cast throws InvalidCastException or the lookup throws
                // KeyNotFoundException.
                KeyFrameProperty property = (KeyFrameProperty)keyFrame[i].Property;
                PropertySetBase pSet = properties[property.PropertySet.PropertyName];
                PropertyBase[] ps = pSet.Properties;
                for (int j = 0; j < ps.Length; j++)
                {
                    PropertyBase p = ps[j];
                    // A property the saved data already has is revalidated in place; one it lacks
                    // is added with a copy of the template default and no keyframes. Example: a
                    // template with A and B against saved data holding only A validates A and adds
                    // B. Saved entries the template lacks are left untouched.
                    if ( property.DefaultProperty.ContainsKey( p.PropertyName ) ) {
                        property.DefaultProperty[ p.PropertyName ] = p.ValidateLoadProperty( property.DefaultProperty[ p.PropertyName ] );
                        if( p is AddablePropertyBase ) {
                            // A nested addable property is checked by recursing on its own
                            // keyframes, which are changed in place, so the returned array is not
                            // needed.
                            KeyFrameProperty.ValidateKeyFrameProperty( property.KeyFrame[ p.PropertyName ], p as AddablePropertyBase );
                        } else {
                            // Each keyframe's Property is replaced by its validated form on the
                            // same KeyFrame object, and the resulting array is stored back under
                            // the name.
                            property.KeyFrame[ p.PropertyName ] = Array.ConvertAll<KeyFrame, KeyFrame>(
                                property.KeyFrame[ p.PropertyName ], delegate( KeyFrame x ) {
                                    x.Property = p.ValidateLoadProperty( x.Property );
                                    return x;
                                } );
                        }
                    } else {
                        property.DefaultProperty.Add( p.PropertyName, p.Copy() );
                        property.KeyFrame.Add( p.PropertyName, new KeyFrame[ 0 ] );
                    }
                }
            }

            return keyFrame;
        }

    }

    [Serializable]
    class PropertyScriptManagerData
    {

        private bool enable;
        private string code = "";

        /// <summary>
        /// Copies the script text and enabled flag at construction; later changes to the manager
        /// are not tracked.
        /// </summary>
        public PropertyScriptManagerData(PropertyManager manager)
        {
            this.code = manager.GetScript();
            this.enable = manager.EnablePropertyScript;
        }

        public string ScriptCode
        {
            get
            {
                return this.code;
            }
            set
            {
                this.code = value;
            }
        }

        public bool EnablePropertyScript
        {
            get
            {
                return enable;
            }
            set
            {
                this.enable = value;
            }
        }

    }

}
