using System;
using System.Collections.Generic;
using System.Drawing;

using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Utils;

namespace NiVE2.Core.Input
{
    /// <summary>
    /// 旧形式のテキストのソースです。
    /// Built into InputManager so that layers saved with it still load; it is its own parent and
    /// only child. Its properties are those of Text.AnimatableTextInput except that the selectors
    /// are the older TextAddableProperty, and it draws through AnimatableTextInput with them
    /// converted.
    /// </summary>
    internal class TextInput : InputChild
    {
        private const string AnimatorName = "アニメータ";

        private Text.AnimatableTextInput text = new Text.AnimatableTextInput();

        public override string PluginName
        {
            get { return "TextInput"; }
        }
        public override string Author
        {
            get { return ""; }
        }
        public override string InfoLink
        {
            get { return ""; }
        }
        public override string Description
        {
            get { return "TextInput"; }
        }
        /// <summary>
        /// Child code 1 together with FileName "Text" is what GetInputFromData matches on.
        /// </summary>
        public override int ChildCode
        {
            get { return 1; }
        }
        public override string MediaName
        {
            get { return "テキスト"; }
        }
        public override bool HaveVideo
        {
            get { return false; }
        }
        public override bool HaveAudio
        {
            get { return false; }
        }
        public override bool IsImage
        {
            get { return true; }
        }
        public override double Length
        {
            get { return 0; }
        }
        public override InputBase Parent
        {
            get { return this; }
        }
        public override string CorrespondingType
        {
            get { return ""; }
        }
        public override string FileName
        {
            get { return "Text"; }
        }

        public override void Initialize()
        {
        }
        public override bool Load(string file)
        {
            return true;
        }
        public override InputChild[] GetChildInput()
        {
            return new InputChild[] { this };
        }

        /// <summary>
        /// The text of each layer is in its properties, so nothing is saved here.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }
        public override void LoadInnerData(object data)
        {
        }

        public override MediaInfo GetMedaiInfo()
        {
            return this.text.GetMedaiInfo();
        }
        /// <summary>
        /// The selectors are the last property and the last control of AnimatableTextInput.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            PropertyBase[] property = this.text.GetDefaultProperty();
            property[property.Length - 1] = new TextAddableProperty(AnimatorName);
            return property;
        }
        public override PropertyEditControlBase[] GetControl()
        {
            PropertyEditControlBase[] control = this.text.GetControl();
            control[control.Length - 1] = new AddablePropertyEditControl(AnimatorName, typeof(TextAddableProperty));
            return control;
        }

        public override RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            return this.text.GetBounds(time, composition, property);
        }
        /// <summary>
        /// Draws the text, font, colour and size as AnimatableTextInput does, with the older
        /// selectors converted to the newer form.
        /// </summary>
        public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            Dictionary<string, PropertyBase> converted = new Dictionary<string, PropertyBase>(property);
            converted[AnimatorName] = ((TextAddableProperty)property[AnimatorName]).ConvertProperty();
            return this.text.GetImage(time, composition, new ReadOnlyDictionary<string, PropertyBase>(converted));
        }
        public override byte[] GetAudio(double time, int length, IComposition composition)
        {
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
            this.text.Dispose();
        }
    }
}
