/*
 * Defines two animator property sets, one moving selected characters and one recolouring them,
 * each holding a single named sub-property. The name given to the base constructor is the key that
 * the typed getter looks up, that the edit control is labelled with and that the default is
 * created under, so all four must stay identical.
 */
using System;
using System.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Property;

namespace NiVE2.Core.Text
{
    /// <summary>
    /// 選ばれた文字を移動するアニメータ
    /// </summary>
    [Serializable]
    public class PositionAnimatorPropertySet : PluginPropertySetBase
    {
        public PositionAnimatorPropertySet(string name)
            : base(name, new string[] { "位置" }, typeof(PositionAnimatorPropertySet))
        {
        }

        public VertexProperty Position
        {
            get { return (VertexProperty)GetProperty("位置"); }
            set { SetProperty(value); }
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            // Only the name is carried over here; the result is a fresh instance of the same type.
            return new PositionAnimatorPropertySet(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] { new VertexPropertyEditControl("位置", 1, VertexPropertyEditControlType.PointFOrSizeF) };
        }

        public override void InitializeDefaultProperty()
        {
            // The default offset is (0, 0), so a newly added position animator moves nothing; the
            // bounds are the extremes of float.
            SetProperty(new VertexProperty("位置", new PointF(0f, 0f), float.MaxValue, float.MinValue));
        }
    }

    /// <summary>
    /// 選ばれた文字の色を変えるアニメータ
    /// </summary>
    [Serializable]
    public class TextColorAnimatorPropertySet : PluginPropertySetBase
    {
        public TextColorAnimatorPropertySet(string name)
            : base(name, new string[] { "文字色" }, typeof(TextColorAnimatorPropertySet))
        {
        }

        public ColorProperty TextColor
        {
            get { return (ColorProperty)GetProperty("文字色"); }
            set { SetProperty(value); }
        }

        protected override PluginPropertySetBase CreateCopyProperty()
        {
            return new TextColorAnimatorPropertySet(PropertyName);
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] { new ColorPropertyEditControl("文字色") };
        }

        public override void InitializeDefaultProperty()
        {
            // Black is the colour a newly added colour animator starts with.
            SetProperty(new ColorProperty("文字色", Color.Black));
        }
    }
}
