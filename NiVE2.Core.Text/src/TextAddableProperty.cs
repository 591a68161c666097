/*
 * Holds the list of text selectors, the single kind of set this list accepts.
 */
using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Core.Text
{
    /// <summary>
    /// テキストのセレクタを保持するプロパティ
    /// NiVE2.Core.TextAddableProperty.ConvertProperty()の変換先です。
    /// </summary>
    [Serializable]
    public class TextAddableProperty : TextListPropertyBase
    {
        private static readonly Type[] propertyTypes;

        static TextAddableProperty()
        {
            // Only one addable type, the text selector.
            propertyTypes = new Type[] { typeof(TextSelectorProperty) };
        }

        public TextAddableProperty(string name)
            : base(name)
        {
        }

        public override Type[] PropertyTypes
        {
            get { return propertyTypes; }
        }

        protected override TextListPropertyBase CreateCopyProperty()
        {
            // Copy in the base class fills the copied sets into this empty list of the same name.
            return new TextAddableProperty(PropertyName);
        }

        /// <summary>
        /// propertyType is not checked: every call gives a new selector named セレクタ, which matches
        /// the only entry PropertyTypes lists.
        /// </summary>
        public override PropertySetBase CreateProperty(Type propertyType)
        {
            return new TextSelectorProperty("セレクタ");
        }
    }
}
