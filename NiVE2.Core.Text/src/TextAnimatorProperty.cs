/*
 * Defines the text selector, the list of animators a selector carries, and three of the animator
 * property sets. A selector picks characters by percentages of the whole string, and GetWeight
 * turns its Start, End and Offset into a 0 to 1 coverage for one character. Its アニメータ entry holds
 * a TextAnimatorAddableProperty, whose CreateProperty builds each listed animator under a fixed
 * name. Every set keeps its values as named sub-properties, so the name in the constructor, the
 * typed getter, the edit control and the default must match for lookups to succeed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Property;

namespace NiVE2.Core.Text
{
    /// <summary>
    /// 文字の範囲を選ぶセレクタ
    /// 開始・終了・オフセットは文字列全体に対する百分率で、その範囲の文字にアニメータを掛けます。
    /// </summary>
    [Serializable]
    public class TextSelectorProperty : PluginPropertySetBase
    {
        /// <summary>
        /// The four names are the keys the getters below read, and GetControl and
        /// InitializeDefaultProperty use them in the same order.
        /// </summary>
        public TextSelectorProperty(string name)
            : base(name, new string[] { "開始", "終了", "オフセット", "アニメータ" }, typeof(TextSelectorProperty))
        {
        }

        public NumberProperty Start
        {
            get { return (NumberProperty)GetProperty("開始"); }
            set { SetProperty(value); }
        }

        public NumberProperty End
        {
            get { return (NumberProperty)GetProperty("終了"); }
            set { SetProperty(value); }
        }

        public NumberProperty Offset
        {
            get { return (NumberProperty)GetProperty("オフセット"); }
            set { SetProperty(value); }
        }

        public TextAnimatorAddableProperty Animator
        {
            // Holds the animators attached to this selector, as an addable list of the types
            // TextAnimatorAddableProperty accepts.
            get { return (TextAnimatorAddableProperty)GetProperty("アニメータ"); }
            set { SetProperty(value); }
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            // Only the name is carried into the fresh selector.
            return new TextSelectorProperty(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            // There is one row per sub-property, in the constructor's order; the last row lets the
            // user add animators of the listed types.
            return new PropertyEditControlBase[] {
                new NumberPropertyEditControl("開始", 1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("終了", 1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("オフセット", 1, NumberPropertyEditControlType.Double),
                new AddablePropertyEditControl("アニメータ", typeof(TextAnimatorAddableProperty))
            };
        }

        public override void InitializeDefaultProperty()
        {
            // Start 0 and End 100 with Offset 0 select the whole text, so every character gets
            // weight 1. Start and End range over 0 to 100, and Offset over -100 to 100.
            SetProperty(new NumberProperty("開始", 0, 100, 0));
            SetProperty(new NumberProperty("終了", 100, 100, 0));
            SetProperty(new NumberProperty("オフセット", 0, 100, -100));
            SetProperty(new TextAnimatorAddableProperty("アニメータ"));
        }

        /// <summary>
        /// 文字に掛かる割合を返します。
        /// 文字iは全n文字のうち[i/n, (i+1)/n]×100の区間を占め、[開始+オフセット, 終了+オフセット]と
        /// 重なる長さの割合が0～1で返ります。
        /// </summary>
        /// <param name="index">何文字目か</param>
        /// <param name="count">全文字数</param>
        internal double GetWeight(int index, int count)
        {
            // For example, with 5 characters, start 20 and end 60 cover the 2nd and 3rd fully
            // and no others; start 30 covers half of the 2nd.
            double s = Start.DoubleValue + Offset.DoubleValue;
            // Offset shifts both ends equally, so the width of the range stays End minus Start.
            double e = End.DoubleValue + Offset.DoubleValue;
            // With 4 characters, index 1 gives a = 25 and b = 50.
            double a = index * 100.0 / count;
            double b = (index + 1) * 100.0 / count;

            // Taking the smaller and larger of s and e means the order of Start and End does not
            // matter. Take 4 characters with Start 0, End 50 and Offset 30, so the range is 30 to
            // 80. Index 1 covers 50 − 30 = 20 of 25, weight 0.8. Index 3 covers 80 − 75 = 5,
            // weight 0.2. Index 0 gives 25 − 30 = −5.
            double covered = Math.Min(Math.Max(s, e), b) - Math.Max(Math.Min(s, e), a);
            // A zero or negative overlap means the character lies outside the range and gets 0.
            // When count is 0 the bounds are not finite and 0 is returned.
            return covered > 0 ? covered / (b - a) : 0;
        }

    }

    /// <summary>
    /// セレクタに追加できるアニメータの一覧
    /// </summary>
    [Serializable]
    public class TextAnimatorAddableProperty : TextListPropertyBase
    {
        private static readonly Type[] propertyTypes;

        static TextAnimatorAddableProperty()
        {
            // These are the types PropertyTypes reports. Each one needs a matching branch in
            // CreateProperty, or adding it yields null.
            propertyTypes = new Type[] {
                typeof(AnchorPointAnimatorPropertySet),
                typeof(ScaleAnimatorPropertySet),
                typeof(RadianAnimatorPropertySet),
                typeof(PositionAnimatorPropertySet),
                typeof(TextColorAnimatorPropertySet),
            };
        }

        public TextAnimatorAddableProperty(string name)
            : base(name)
        {
        }

        public override Type[] PropertyTypes
        {
            get { return propertyTypes; }
        }

        protected override TextListPropertyBase CreateCopyProperty()
        {
            return new TextAnimatorAddableProperty(PropertyName);
        }

        /// <summary>
        /// Each animator is created under its fixed display name; an unlisted type gives null.
        /// </summary>
        public override PropertySetBase CreateProperty(Type propertyType)
        {
            // Types are compared exactly, so a subclass of a listed set falls through to null.
            if (propertyType == typeof(AnchorPointAnimatorPropertySet))
            {
                return new AnchorPointAnimatorPropertySet("アンカーポイント");
            }
            else if (propertyType == typeof(ScaleAnimatorPropertySet))
            {
                return new ScaleAnimatorPropertySet("スケール");
            }
            else if (propertyType == typeof(RadianAnimatorPropertySet))
            {
                return new RadianAnimatorPropertySet("回転");
            }
            else if (propertyType == typeof(PositionAnimatorPropertySet))
            {
                return new PositionAnimatorPropertySet("位置");
            }
            else if (propertyType == typeof(TextColorAnimatorPropertySet))
            {
                return new TextColorAnimatorPropertySet("文字色");
            }
            else
            {
                return null;
            }
        }

    }

    #region TextAnimatorのセットプロパティ

    /// <summary>
    /// 選ばれた文字のアンカーポイントをずらすアニメータ
    /// </summary>
    [Serializable]
    public class AnchorPointAnimatorPropertySet : PluginPropertySetBase
    {
        public AnchorPointAnimatorPropertySet(string name)
            : base(name, new string[] { "アンカーポイント" }, typeof(AnchorPointAnimatorPropertySet))
        {
        }

        public VertexProperty AnchorPoint
        {
            get { return (VertexProperty)GetProperty("アンカーポイント"); }
            set { SetProperty(value); }
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new AnchorPointAnimatorPropertySet(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] { new VertexPropertyEditControl("アンカーポイント", 1, VertexPropertyEditControlType.PointFOrSizeF) };
        }

        public override void InitializeDefaultProperty()
        {
            // The anchor offset is (0, 0) by default, so a new animator leaves the anchor where it
            // is.
            SetProperty(new VertexProperty("アンカーポイント", new PointF(0f, 0f), float.MaxValue, -float.MaxValue));
        }
    }

    /// <summary>
    /// 選ばれた文字を拡大縮小するアニメータ（百分率）
    /// </summary>
    [Serializable]
    public class ScaleAnimatorPropertySet : PluginPropertySetBase
    {
        public ScaleAnimatorPropertySet(string name)
            : base(name, new string[] { "スケール" }, typeof(ScaleAnimatorPropertySet))
        {
        }

        public VertexProperty Scale
        {
            get { return (VertexProperty)GetProperty("スケール"); }
            set { SetProperty(value); }
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new ScaleAnimatorPropertySet(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] { new VertexPropertyEditControl("スケール", 1, VertexPropertyEditControlType.PointFOrSizeF) };
        }

        public override void InitializeDefaultProperty()
        {
            // 100 on both axes is full size, so a new scale animator changes nothing until it is
            // edited.
            SetProperty(new VertexProperty("スケール", new PointF(100, 100), float.MaxValue, -float.MaxValue));
        }
    }

    /// <summary>
    /// 選ばれた文字を回転するアニメータ
    /// </summary>
    [Serializable]
    public class RadianAnimatorPropertySet : PluginPropertySetBase
    {
        public RadianAnimatorPropertySet(string name)
            : base(name, new string[] { "回転" }, typeof(RadianAnimatorPropertySet))
        {
        }

        public RadianProperty Radian
        {
            get { return (RadianProperty)GetProperty("回転"); }
            set { SetProperty(value); }
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new RadianAnimatorPropertySet(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] { new RadianPropertyEditControl("回転") };
        }

        public override void InitializeDefaultProperty()
        {
            SetProperty(new RadianProperty("回転", 0, 0));
        }
    }

    #endregion
}
