/*
 * Defines serializable property sets for text animation: TextSelectorProperty holds three numbers
 * and a nested animator list, and TextAnimatorAddableProperty holds a variable list of sets built
 * from five known types. AnchorPointAnimatorPropertySet, ScaleAnimatorPropertySet and
 * RadianAnimatorPropertySet each wrap a single child. Every type deep-copies through Copy, returns
 * a stepped keyframe value from Interpolation, and filters pasted items by exact runtime type.
 * ConvertProperty rebuilds the tree as same-named types in NiVE2.Core.Text: the selector calls the
 * animator list's conversion, and that calls each set's. Children are matched by Japanese name
 * strings, which must agree across InitializeDefaultProperty, GetControl and the Properties
 * setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Property;
using NiVE2.Core.Text;
using NiVE2.Plugin;

namespace NiVE2.Core
{
    /// <summary>
    /// Groups start, end and offset with the animator list. The fields stay null until
    /// InitializeDefaultProperty, the Properties setter or the individual setters assign them, and
    /// Copy, Equals and ConvertProperty dereference all four, so all four must be set first.
    /// </summary>
    [Serializable]
    public class TextSelectorProperty : PropertySetBase
    {
        #region プロパティ

        private NumberProperty start;
        private NumberProperty end;
        private NumberProperty offset;
        private TextAnimatorAddableProperty animator;

        #endregion

        public TextSelectorProperty(string name)
            : base(name)
        {
        }

        #region プロパティ

        /// <summary>
        /// Value is another view of Properties: reading returns a fresh four-element array, and
        /// writing needs a PropertyBase[] (anything else throws InvalidCastException), which then
        /// goes through the name-matching setter.
        /// </summary>
        public override object Value
        {
            get
            {
                return Properties;
            }
            set
            {
                Properties = (PropertyBase[])value;
            }
        }

        /// <summary>
        /// Reports no interpolation support, while Interpolation below still returns a stepped
        /// value.
        /// </summary>
        public override PropertyInterpolationType SupportInterpolationType
        {
            get { return PropertyInterpolationType.None; }
        }

        public NumberProperty Start
        {
            get
            {
                return start;
            }
            set
            {
                this.start = value;
            }
        }

        public NumberProperty End
        {
            get
            {
                return end;
            }
            set
            {
                this.end = value;
            }
        }

        public NumberProperty Offset
        {
            get
            {
                return offset;
            }
            set
            {
                this.offset = value;
            }
        }

        public TextAnimatorAddableProperty Animator
        {
            get
            {
                return animator;
            }
            set
            {
                this.animator = value;
            }
        }

        /// <summary>
        /// The getter builds a new array each time in the fixed order start, end, offset, animator,
        /// and it includes null entries for fields not yet set.
        /// </summary>
        public override PropertyBase[] Properties
        {
            get
            {
                return new PropertyBase[] { start, end, offset, animator };
            }
            // Children are matched by PropertyName rather than position, so the array can be in
            // any order. A name that is absent leaves the current field unchanged, and if two
            // entries share a name Array.Find takes the first. A matching entry of the wrong type
            // throws InvalidCastException, and a null entry throws inside the predicate.
            set
            {
                var buf = Array.Find(value, x => "開始".Equals(x.PropertyName));
                if (buf != null) this.start = (NumberProperty)buf;

                buf = Array.Find(value, x => "終了".Equals(x.PropertyName));
                if (buf != null) this.end = (NumberProperty)buf;

                buf = Array.Find(value, x => "オフセット".Equals(x.PropertyName));
                if (buf != null) this.offset = (NumberProperty)buf;

                buf = Array.Find(value, x => "アニメータ".Equals(x.PropertyName));
                if (buf != null) this.animator = (TextAnimatorAddableProperty)buf;
            }
        }

        #endregion

        #region メソッド

        /// <summary>
        /// The editors use the same four names and order as the Properties getter and the children
        /// created in InitializeDefaultProperty.
        /// </summary>
        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] {
                new NumberPropertyEditControl("開始", 1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("終了", 1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("オフセット", 1, NumberPropertyEditControlType.Double),
                new AddablePropertyEditControl("アニメータ", typeof(TextAnimatorAddableProperty))
            };
        }

        /// <summary>
        /// Creates each child under the exact name the Properties setter searches for; renaming one
        /// here without changing the setter would make a later Properties assignment silently skip
        /// it.
        /// </summary>
        public override void InitializeDefaultProperty()
        {
            this.start = new NumberProperty("開始", 0, 100, 0);
            this.end = new NumberProperty("終了", 100, 100, 0);
            this.offset = new NumberProperty("オフセット", 0, 100, -100);
            this.animator = new TextAnimatorAddableProperty("アニメータ");
        }

        /// <summary>
        /// This is a stepped lookup: FindLast returns the last keyframe in array order whose Time
        /// is at or before time. For example, with keyframes at 0, 10 and 20 in ascending order,
        /// time 15 gives the one at 10. When time precedes every keyframe the first element is
        /// used, and an empty array throws IndexOutOfRangeException. The result is a copy, so
        /// callers can change it freely.
        /// </summary>
        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            KeyFrame buf = Array.FindLast(keyFrame, x => x.Time <= time);
            if (buf != null) return buf.Property.Copy();
            else return keyFrame[0].Property.Copy();
        }

        /// <summary>
        /// Makes a deep copy: each child is copied, and the new instance receives the copies
        /// through the name-matching Properties setter, so this relies on the children keeping
        /// their searched names. All four fields must be non-null.
        /// </summary>
        public override PropertyBase Copy()
        {
            return new TextSelectorProperty(this.PropertyName)
            {
                PropertyLabelName = this.PropertyLabelName,
                Properties = new PropertyBase[] { start.Copy(), end.Copy(), offset.Copy(), animator.Copy() }
            };
        }

        /// <summary>
        /// Returns the very same instance, not a copy, when it is a TextSelectorProperty; anything
        /// else, including null, gives null.
        /// </summary>
        public override PropertyBase PasteProperty(PropertyBase property)
        {
            if (property is TextSelectorProperty) return property;
            else return null;
        }

        /// <summary>
        /// Keeps, in their original order, only the elements that are TextSelectorProperty. Null
        /// elements are dropped, and a null array throws.
        /// </summary>
        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            List<PropertyBase> output = new List<PropertyBase>();

            for (int i = 0; i < property.Length; i++)
            {
                if (property[i] is TextSelectorProperty) output.Add(property[i]);
            }

            return output.ToArray();
        }

        /// <summary>
        /// Compares only the four children through their own Equals, not the property name or
        /// label; a null child on this side throws NullReferenceException.
        /// </summary>
        public override bool Equals(PropertyBase obj)
        {
            if (obj is TextSelectorProperty)
            {
                TextSelectorProperty p = (TextSelectorProperty)obj;

                return start.Equals(p.Start) && end.Equals(p.End) && offset.Equals(p.Offset) && animator.Equals(p.Animator);
            }

            return false;
        }

        /// <summary>
        /// Sends any PropertyBase to the typed overload, where a different PropertyBase type yields
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is PropertyBase)
            {
                return Equals((PropertyBase)obj);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
 	         return base.ToString();
        }

        #endregion

        /// <summary>
        /// Builds the NiVE2.Core.Text counterpart. The numeric children are copied, PropertyCode
        /// and label are carried over, and the animator list is converted recursively through
        /// TextAnimatorAddableProperty.ConvertProperty.
        /// </summary>
        public PropertySetBase ConvertProperty()
        {
            return new NiVE2.Core.Text.TextSelectorProperty(PropertyName)
            {
                PropertyCode = this.PropertyCode,
                PropertyLabelName = this.PropertyLabelName,
                Start = (NumberProperty)start.Copy(),
                End = (NumberProperty)end.Copy(),
                Offset = (NumberProperty)offset.Copy(),
                Animator = animator.ConvertProperty()
            };
        }
    }

    /// <summary>
    /// Holds a variable-length list of animator sets. properties is null until assigned, and Copy,
    /// Equals and ConvertProperty each handle that null list without throwing.
    /// </summary>
    [Serializable]
    public class TextAnimatorAddableProperty : AddablePropertyBase
    {
        #region プロパティ

        /// <summary>
        /// Shared by all instances and handed out as-is by PropertyTypes. It lists exactly the
        /// types CreateProperty can build, so the two have to be extended together.
        /// </summary>
        private static readonly Type[] propertyTypes;
        private PropertySetBase[] properties;

        #endregion

        static TextAnimatorAddableProperty()
        {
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

        #region プロパティ

        /// <summary>
        /// Value and Properties expose the same array instance without copying; Value's setter
        /// needs a PropertySetBase[] and throws InvalidCastException otherwise.
        /// </summary>
        public override object Value
        {
            get
            {
                return properties;
            }
            set
            {
                properties = (PropertySetBase[])value;
            }
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get
            {
                return PropertyInterpolationType.None;
            }
        }

        public override Type[] PropertyTypes
        {
            get { return propertyTypes; }
        }

        public override PropertySetBase[] Properties
        {
            get
            {
                return properties;
            }
            set
            {
                properties = value;
            }
        }

        #endregion

        #region メソッド

        /// <summary>
        /// Uses the same stepped lookup as the selector: the last keyframe at or before time, the
        /// first one when none qualifies, and always a copy; an empty array throws.
        /// </summary>
        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            KeyFrame buf = Array.FindLast(keyFrame, x => x.Time <= time);
            if (buf != null) return buf.Property.Copy();
            else return keyFrame[0].Property.Copy();
        }

        /// <summary>
        /// A null list stays null in the copy. Otherwise each element is copied into a new array of
        /// the same length, so a null element throws. Only the name is carried over to the new
        /// instance.
        /// </summary>
        public override PropertyBase Copy()
        {
            TextAnimatorAddableProperty output = new TextAnimatorAddableProperty(PropertyName);

            if (properties != null)
            {
                PropertySetBase[] buf = new PropertySetBase[properties.Length];

                for (int i = 0; i < buf.Length; i++)
                {
                    buf[i] = (PropertySetBase)properties[i].Copy();
                }

                output.Properties = buf;
            }

            return output;
        }

        /// <summary>
        /// Returns the same instance when the type matches, otherwise null.
        /// </summary>
        public override PropertyBase PasteProperty(PropertyBase property)
        {
            if (property is TextAnimatorAddableProperty) return property;
            else return null;
        }

        /// <summary>
        /// Filters by type while keeping the original order; null elements are skipped.
        /// </summary>
        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            List<PropertyBase> output = new List<PropertyBase>();

            for (int i = 0; i < property.Length; i++)
            {
                if (property[i] is TextAnimatorAddableProperty) output.Add(property[i]);
            }

            return output.ToArray();
        }

        /// <summary>
        /// Maps each of the five listed types to a new set with its fixed name. Any other type
        /// gives null, including a subclass of these, because the test is exact type equality.
        /// </summary>
        public override PropertySetBase CreateProperty(Type propertyType)
        {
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

        /// <summary>
        /// Two lists are equal only when their names match and either both lists are null or both
        /// have the same length and pass the element check below. One null list against a non-null
        /// one, or different lengths, gives false.
        /// </summary>
        public override bool Equals(PropertyBase obj)
        {
            if (obj is TextAnimatorAddableProperty)
            {
                if (this.PropertyName.Equals(obj.PropertyName))
                {
                    TextAnimatorAddableProperty ap = (TextAnimatorAddableProperty)obj;

                    if (this.properties == null && ap.Properties == null) return true;
                    if (this.properties != null && ap.Properties != null && this.properties.Length == ap.Properties.Length)
                    {
                        // The element check works on a copy, arr, so that marking matched entries
                        // as null never touches this.properties.
                        PropertySetBase[] arr = new PropertySetBase[this.properties.Length];
                        PropertySetBase[] apr = ap.Properties;

                        this.properties.CopyTo(arr, 0);

                        bool result = true;

                        // In effect, the other list's element at index i is compared with this
                        // list's element at the same index, so order matters. For example, [scale,
                        // anchor] and [anchor, scale] compare unequal. The first mismatch returns
                        // false. A null at index i of this list lets that index pass, while a null
                        // in the other list against a non-null entry throws.
                        for (int i = 0; i < apr.Length; i++)
                        {
                            PropertySetBase b = apr[i];

                            for (int j = 0; j < arr.Length; j++)
                            {
                                if (arr[i] != null)
                                {
                                    if (b.Equals(arr[i]))
                                    {
                                        arr[i] = null; break;
                                    }
                                    else
                                    {
                                        result = false; break;
                                    }
                                }
                            }
                            if (!result) return false;
                        }

                        return true;
                    }
                    else return false;
                }
                else return false;
            }
            else return false;
        }

        /// <summary>
        /// Unlike the three animator sets below, this accepts any PropertyBase and lets the typed
        /// overload decide.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is PropertyBase)
            {
                return Equals((PropertyBase)obj);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return base.ToString();
        }

        #endregion

        /// <summary>
        /// Converts each element by runtime type into its NiVE2.Core.Text form, keeping list order.
        /// An element that is none of the first four is cast to TextColorAnimatorPropertySet, so
        /// any other type, or a null element, throws. The cast to AddablePropertyBase routes the
        /// assignment through the base class's Properties member, and a null list leaves the
        /// result's list unassigned.
        /// </summary>
        public NiVE2.Core.Text.TextAnimatorAddableProperty ConvertProperty()
        {
            NiVE2.Core.Text.TextAnimatorAddableProperty tap = new NiVE2.Core.Text.TextAnimatorAddableProperty(PropertyName);

            if (properties != null) ((AddablePropertyBase)tap).Properties =
                Array.ConvertAll<PropertySetBase, PropertySetBase>
                (properties, x => x is AnchorPointAnimatorPropertySet ? ((AnchorPointAnimatorPropertySet)x).ConvertProperty()
                    : x is ScaleAnimatorPropertySet ? ((ScaleAnimatorPropertySet)x).ConvertProperty()
                    : x is RadianAnimatorPropertySet ? ((RadianAnimatorPropertySet)x).ConvertProperty()
                    : x is PositionAnimatorPropertySet ? ((PositionAnimatorPropertySet)x).ConvertProperty()
                    : ((TextColorAnimatorPropertySet)x).ConvertProperty());

            return tap;
        }
    }

    #region TextAnimatorのセットプロパティ

    /// <summary>
    /// Wraps one VertexProperty. p is null until InitializeDefaultProperty or a setter assigns it,
    /// and Copy, Equals, ToString and ConvertProperty all dereference it.
    /// </summary>
    [Serializable]
    public class AnchorPointAnimatorPropertySet : PropertySetBase
    {
        private VertexProperty p;

        public AnchorPointAnimatorPropertySet(string name)
            : base(name)
        {
        }

        #region プロパティ

        /// <summary>
        /// Value and Properties read and write only index 0, as a VertexProperty. Extra entries are
        /// ignored, an empty array throws IndexOutOfRangeException, and another type throws
        /// InvalidCastException.
        /// </summary>
        public override object Value
        {
            get
            {
                return new PropertyBase[] { p };
            }
            set
            {
                this.p = (VertexProperty)((PropertyBase[])value)[0];
            }
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get
            {
                return PropertyInterpolationType.None;
            }
        }

        public override PropertyBase[] Properties
        {
            get
            {
                return new PropertyBase[] { p };
            }
            set
            {
                this.p = (VertexProperty)value[0];
            }
        }

        public VertexProperty Position
        {
            get
            {
                return this.p;
            }
            set
            {
                this.p = value;
            }
        }

        #endregion

        #region メソッド

        /// <summary>
        /// The editor's name matches the child created in InitializeDefaultProperty.
        /// </summary>
        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] { 
                new VertexPropertyEditControl("アンカーポイント", 1, VertexPropertyEditControlType.PointFOrSizeF)
            };
        }

        public override void InitializeDefaultProperty()
        {
            // Defaults to the vertex (0, 0), under the same name the editor uses.
            this.p = new VertexProperty("アンカーポイント", new PointF(0f, 0f), float.MaxValue, -float.MaxValue);
        }

        /// <summary>
        /// Stepped: the last keyframe at or before time, else the first one, returned as a copy; an
        /// empty array throws.
        /// </summary>
        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            KeyFrame buf = Array.FindLast(keyFrame, x => x.Time <= time);
            if (buf != null) return buf.Property.Copy();
            else return keyFrame[0].Property.Copy();
        }

        /// <summary>
        /// Carries only the name and a copy of p; ConvertProperty also passes PropertyCode and
        /// label.
        /// </summary>
        public override PropertyBase Copy()
        {
            return new AnchorPointAnimatorPropertySet(this.PropertyName)
            {
                Position = (VertexProperty)p.Copy()
            };
        }

        public override PropertyBase PasteProperty(PropertyBase property)
        {
            if (property is AnchorPointAnimatorPropertySet) return property;
            else return null;
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            List<PropertyBase> output = new List<PropertyBase>();

            for (int i = 0; i < property.Length; i++)
            {
                if (property[i] is AnchorPointAnimatorPropertySet) output.Add(property[i]);
            }

            return output.ToArray();
        }

        /// <summary>
        /// Equality depends only on the vertex, not on the set's name or label.
        /// </summary>
        public override bool Equals(PropertyBase obj)
        {
            if (obj is AnchorPointAnimatorPropertySet)
            {
                return p.Equals(((AnchorPointAnimatorPropertySet)obj).Position);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only another AnchorPointAnimatorPropertySet reaches the typed comparison; every other
        /// object, including other PropertyBase types, gives false here.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is AnchorPointAnimatorPropertySet)
            {
                return Equals((PropertyBase)obj);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Shows the vertex's own text, and throws if p is unset.
        /// </summary>
        public override string ToString()
        {
            return p.ToString();
        }

        #endregion

        /// <summary>
        /// Produces the NiVE2.Core.Text anchor set with a copied vertex, assigned there to
        /// AnchorPoint rather than Position, plus PropertyCode and label.
        /// </summary>
        public PropertySetBase ConvertProperty()
        {
            return new NiVE2.Core.Text.AnchorPointAnimatorPropertySet(PropertyName)
            {
                PropertyCode = this.PropertyCode,
                PropertyLabelName = this.PropertyLabelName,
                AnchorPoint = (VertexProperty)p.Copy()
            };
        }
    }

    /// <summary>
    /// Has the same single-VertexProperty shape as the anchor set, but with the child named for
    /// scale.
    /// </summary>
    [Serializable]
    public class ScaleAnimatorPropertySet : PropertySetBase
    {
        private VertexProperty p;

        public ScaleAnimatorPropertySet(string name)
            : base(name)
        {
        }

        #region プロパティ

        public override object Value
        {
            get
            {
                return new PropertyBase[] { p };
            }
            set
            {
                // Only index 0 is used, and it must be a VertexProperty.
                this.p = (VertexProperty)((PropertyBase[])value)[0];
            }
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get
            {
                return PropertyInterpolationType.None;
            }
        }

        public override PropertyBase[] Properties
        {
            get
            {
                return new PropertyBase[] { p };
            }
            set
            {
                this.p = (VertexProperty)value[0];
            }
        }

        public VertexProperty Scale
        {
            get
            {
                return this.p;
            }
            set
            {
                this.p = value;
            }
        }

        #endregion

        #region メソッド

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] { new VertexPropertyEditControl("スケール", 1, VertexPropertyEditControlType.PointFOrSizeF) };
        }

        public override void InitializeDefaultProperty()
        {
            // Defaults to the vertex (100, 100); its name matches the editor in GetControl.
            this.p = new VertexProperty("スケール", new PointF(100, 100), float.MaxValue, -float.MaxValue);
        }

        /// <summary>
        /// Stepped: the last keyframe at or before time, else the first one, always a copy.
        /// </summary>
        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            KeyFrame buf = Array.FindLast(keyFrame, x => x.Time <= time);
            if (buf != null) return buf.Property.Copy();
            else return keyFrame[0].Property.Copy();
        }

        public override PropertyBase Copy()
        {
            // Carries the name and a copy of p only.
            return new ScaleAnimatorPropertySet(this.PropertyName)
            {
                Scale = (VertexProperty)p.Copy()
            };
        }

        public override PropertyBase PasteProperty(PropertyBase property)
        {
            if (property is ScaleAnimatorPropertySet) return property;
            else return null;
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            List<PropertyBase> output = new List<PropertyBase>();

            for (int i = 0; i < property.Length; i++)
            {
                if (property[i] is ScaleAnimatorPropertySet) output.Add(property[i]);
            }

            return output.ToArray();
        }

        public override bool Equals(PropertyBase obj)
        {
            // Compares only the vertex, not the name.
            if (obj is ScaleAnimatorPropertySet)
            {
                return p.Equals(((ScaleAnimatorPropertySet)obj).Scale);
            }
            else
            {
                return false;
            }
        }

        public override bool Equals(object obj)
        {
            // Only same-type objects reach the typed comparison; other PropertyBase types give
            // false.
            if (obj is ScaleAnimatorPropertySet)
            {
                return Equals((PropertyBase)obj);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return p.ToString();
        }

        #endregion

        public PropertySetBase ConvertProperty()
        {
            // Builds the NiVE2.Core.Text scale set with a copied vertex, PropertyCode and label.
            return new NiVE2.Core.Text.ScaleAnimatorPropertySet(PropertyName)
            {
                PropertyCode = this.PropertyCode,
                PropertyLabelName = this.PropertyLabelName,
                Scale = (VertexProperty)p.Copy()
            };
        }
    }

    /// <summary>
    /// Has the same pattern as the vertex sets, with one RadianProperty as its single child.
    /// </summary>
    [Serializable]
    public class RadianAnimatorPropertySet : PropertySetBase
    {
        private RadianProperty p;

        public RadianAnimatorPropertySet(string name)
            : base(name)
        {
        }

        #region プロパティ

        public override object Value
        {
            get
            {
                return new PropertyBase[] { p };
            }
            set
            {
                // Index 0 must be a RadianProperty; an empty array throws
                // IndexOutOfRangeException.
                this.p = (RadianProperty)((PropertyBase[])value)[0];
            }
        }

        public override PropertyInterpolationType SupportInterpolationType
        {
            get { return PropertyInterpolationType.None; }
        }

        public override PropertyBase[] Properties
        {
            get
            {
                return new PropertyBase[] { p };
            }
            set
            {
                this.p = (RadianProperty)value[0];
            }
        }

        public RadianProperty Radian
        {
            get
            {
                return this.p;
            }
            set
            {
                this.p = value;
            }
        }

        #endregion

        #region メソッド

        public override PropertyEditControlBase[] GetControl()
        {
            // The editor's name matches the child created in InitializeDefaultProperty.
            return new PropertyEditControlBase[] { new RadianPropertyEditControl("回転") };
        }

        public override void InitializeDefaultProperty()
        {
            this.p = new RadianProperty("回転", 0, 0);
        }

        /// <summary>
        /// Stepped: the last keyframe at or before time, else the first one, returned as a copy.
        /// </summary>
        public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
        {
            KeyFrame buf = Array.FindLast(keyFrame, x => x.Time <= time);
            if (buf != null) return buf.Property.Copy();
            else return keyFrame[0].Property.Copy();
        }

        public override PropertyBase Copy()
        {
            // Carries the name and a copy of p only.
            return new RadianAnimatorPropertySet(this.PropertyName)
            {
                Radian = (RadianProperty)p.Copy()
            };
        }

        public override PropertyBase PasteProperty(PropertyBase property)
        {
            if (property is RadianAnimatorPropertySet) return property;
            else return null;
        }

        public override PropertyBase[] PasteProperty(PropertyBase[] property)
        {
            List<PropertyBase> output = new List<PropertyBase>();

            for (int i = 0; i < property.Length; i++)
            {
                if (property[i] is RadianAnimatorPropertySet) output.Add(property[i]);
            }

            return output.ToArray();
        }

        public override bool Equals(PropertyBase obj)
        {
            // Equality depends only on the RadianProperty child.
            if (obj is RadianAnimatorPropertySet)
            {
                return p.Equals(((RadianAnimatorPropertySet)obj).Radian);
            }
            else
            {
                return false;
            }
        }

        public override bool Equals(object obj)
        {
            // Only another RadianAnimatorPropertySet reaches the typed comparison.
            if (obj is RadianAnimatorPropertySet)
            {
                return Equals((PropertyBase)obj);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            // Shows the child's text, and throws if p is unset.
            return p.ToString();
        }

        #endregion

        public PropertySetBase ConvertProperty()
        {
            // Builds the NiVE2.Core.Text rotation set with a copied child, PropertyCode and label.
            return new NiVE2.Core.Text.RadianAnimatorPropertySet(PropertyName)
            {
                PropertyCode = this.PropertyCode,
                PropertyLabelName = this.PropertyLabelName,
                Radian = (RadianProperty)p.Copy()
            };
        }
    }

    #endregion
}
