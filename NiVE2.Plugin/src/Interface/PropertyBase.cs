/*
 * Abstract property model for plugins: each property has a fixed name, a boxed value, a set of
 * supported interpolation types, and interpolation over keyframes. Copy and paste produce new
 * instances. Property sets group child properties under a numeric code, an order value and an
 * editable label. Addable properties hold a variable list of sets created from a list of allowed
 * types. Scripting is off unless a property overrides it, and both kinds of set seal it off.
 */
using System;
using System.Runtime.Serialization;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Property;

namespace NiVE2.Plugin.Interface
{
    [Serializable]
    public abstract class PropertyBase
    {
        private String n = "";

        protected PropertyBase(String name)
        {
            // The name is fixed here; no setter exists afterwards.
            n = name;
        }

        public String PropertyName
        {
            get { return n; }
        }

        public virtual Boolean CanUseScript
        {
            get { return false; }
        }


        public abstract Object Value { get; set; }

        /// <summary>
        /// By default there is no script value: reads return null and writes are discarded.
        /// </summary>
        public virtual Object ScriptValue
        {
            get { return null; }
            set { }
        }


        public abstract PropertyInterpolationType SupportInterpolationType { get; }

        public abstract PropertyBase Interpolation(KeyFrame[] keyFrame, Double time);

        public virtual PropertyBase ValidateLoadProperty(PropertyBase property)
        {
            // By default, loading a property runs the paste path, so whatever PasteProperty
            // returns for the input becomes the loaded value.
            return this.PasteProperty(property);
        }


        public abstract PropertyBase Copy();
        public abstract PropertyBase PasteProperty(PropertyBase property);
        public abstract PropertyBase[] PasteProperty(PropertyBase[] property);

        /// <summary>
        /// A typed overload alongside Object.Equals; each implementation decides which fields count
        /// toward equality.
        /// </summary>
        public abstract Boolean Equals(PropertyBase obj);
    }


    [Serializable]
    public abstract class PropertySetBase : PropertyBase, IGetControl
    {
        private Int32 code;

        /// <summary>
        /// Deserialization runs no constructor or field initializer, so a stream without this field
        /// leaves Turn at 0 rather than -1.
        /// </summary>
        [OptionalField]
        private Int32 turn = -1;

        private String labelName = "";

        protected PropertySetBase(String name)
            : base(name)
        {
            // The label starts as the property name but can be changed later while PropertyName
            // stays fixed; the code starts at -1.
            this.labelName = name;
            code = -1;
        }

        public Int32 PropertyCode
        {
            get { return code; }
            set { code = value; }
        }

        public Int32 Turn
        {
            get { return turn; }
            set { turn = value; }
        }



        public String PropertyLabelName
        {
            get { return labelName; }
            set { labelName = value; }
        }

        private String mainCode = "";
        private String methodCode = "";
        private String useNamespace = "";
        private String referenceAssembly = "";
        private Boolean enable;

        /// <summary>
        /// Sealed to false so that no property set can turn scripting on.
        /// </summary>
        public sealed override Boolean CanUseScript
        {
            get { return false; }
        }

        private void Nop()
        {
            mainCode = "";
            methodCode = "";
            useNamespace = "";
            referenceAssembly = "";
            enable = String.IsNullOrEmpty(mainCode) &&
                     String.IsNullOrEmpty(methodCode) &&
                     String.IsNullOrEmpty(useNamespace) &&
                     String.IsNullOrEmpty(referenceAssembly);

        }

        public abstract PropertyBase[] Properties { get; set; }

        public abstract PropertyEditControlBase[] GetControl();

        public abstract void InitializeDefaultProperty();
    }


    [Serializable]
    public abstract class AddablePropertyBase : PropertyBase
    {
        protected AddablePropertyBase(String name)
            : base(name)
        {

        }

        public sealed override Boolean CanUseScript
        {
            get { return false; }
        }


        public abstract Type[] PropertyTypes { get; }

        /// <summary>
        /// Null by default, as is the result of GetPropertyPreset, so callers must handle a missing
        /// preset list.
        /// </summary>
        public virtual String[] PropertyPreset
        {
            get { return null; }
        }
        public abstract PropertySetBase[] Properties { get; set; }

        public virtual PropertySetBase[] GetPropertyPreset(String presetName)
        {
            return null;
        }

        public abstract PropertySetBase CreateProperty(Type propertyType);
    }
}
