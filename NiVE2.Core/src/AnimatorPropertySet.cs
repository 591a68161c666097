/*
 * Two property sets each hold a single animatable value, a vertex position or a colour, and expose
 * it through Value and Properties as a one-element array whose setters cast element 0 back to the
 * held type. Interpolation picks a keyframe rather than blending, which matches the None
 * interpolation type both report. ConvertProperty builds the same-named class in NiVE2.Core.Text
 * with the code, label and a copy of the value, so the text layer gets its own instance.
 */
using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Utils;


namespace NiVE2.Core
{
  [Serializable]
  public class PositionAnimatorPropertySet : PropertySetBase
  {
    /// <summary>
    /// The only state; it stays null until InitializeDefaultProperty, a Value, Properties or
    /// Position setter, or Copy assigns it.
    /// </summary>
    private VertexProperty p;

    public PositionAnimatorPropertySet(string name)
      : base(name)
    { }

    public override object Value
    {
      get => new PropertyBase[] { p };
      // Throws InvalidCastException if value is not a PropertyBase[] or element 0 is not a
      // VertexProperty; extra elements are ignored.
      set => p = (VertexProperty)((PropertyBase[])value)[0];
    }

    public override PropertyInterpolationType SupportInterpolationType => PropertyInterpolationType.None;

    public override PropertyBase[] Properties
    {
      get => new PropertyBase[] { p };
      set => p = (VertexProperty)value[0];
    }

        public VertexProperty Position { get => p; set => p = value; }

        public override PropertyEditControlBase[] GetControl()
      => new PropertyEditControlBase[] { new VertexPropertyEditControl("位置", 1,
          VertexPropertyEditControlType.PointFOrSizeF) };

    public override void InitializeDefaultProperty()
      => p = new VertexProperty("位置", default(NiVE2.Drawing.Vertex), float.MaxValue, float.MinValue);

    public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
    {
      // FindLast takes the last element in array order whose Time is at or before time, so with
      // keyframes sorted at 0, 1 and 2, time 1.5 yields the one at 1, and that value holds until
      // 2.
      var i = Array.FindLast(keyFrame, x => x.Time <= time);
      if (i != null)
      {
        return i.Property.Copy();
      }
      // Reached when time precedes every keyframe, e.g. time -0.5 with the list above, so the
      // earliest value is held; an empty array throws here.
      return keyFrame[0].Property.Copy();
    }

    /// <summary>
    /// Only the name and a copy of the vertex are carried over; PropertyCode and PropertyLabelName
    /// are not assigned here, whereas ConvertProperty assigns them.
    /// </summary>
    public override PropertyBase Copy()
      => new PositionAnimatorPropertySet(PropertyName)
      {
        Position = (VertexProperty)p.Copy(),
      };

    public override PropertyBase PasteProperty(PropertyBase property)
    {
      // Accepts only another position set and returns that same instance, not a copy; any other
      // property yields null.
      if (property is PositionAnimatorPropertySet p)
      {
        return property;
      }

      return null;
    }

    public override PropertyBase[] PasteProperty(PropertyBase[] property)
    {
      var array = new List<PropertyBase>();
      // Keeps the position sets in their original order and drops the rest, so the result may be
      // shorter than the input or empty.
      for (int i = 0; i < property.Length; i++)
      {
        if (property[i] is PositionAnimatorPropertySet p)
        {
          array.Add(property[i]);
        }
      }
      return array.ToArray();
    }

    /// <summary>
    /// Only the held vertices are compared; names and codes play no part.
    /// </summary>
    public override bool Equals(PropertyBase obj)
      => obj is PositionAnimatorPropertySet p && this.p.Equals(p.Position);

    public override bool Equals(object obj)
    {
      if (obj is PositionAnimatorPropertySet p && this.Equals((PropertyBase)p))
        return true;
      else
        return false;
    }

    public override int GetHashCode()
      => base.GetHashCode();

    public override string ToString()
      => p.ToString();

    public PropertySetBase ConvertProperty()
    {
      var text = new NiVE2.Core.Text.PositionAnimatorPropertySet(PropertyName)
      {
        PropertyCode = PropertyCode,
        PropertyLabelName = PropertyLabelName,
        Position = (VertexProperty)p.Copy(),
      };
      return text;
    }
  }

  /// <summary>
  /// Mirrors the position set with a colour in place of the vertex, and applies the same keyframe
  /// selection, paste filtering and conversion rules.
  /// </summary>
  [Serializable]
  public class TextColorAnimatorPropertySet : PropertySetBase
  {
    private ColorProperty p;

    public TextColorAnimatorPropertySet(string name)
      : base(name)
    { }

    public override object Value
    {
      get => new PropertyBase[] { p };
      set => p = (ColorProperty)((PropertyBase[])value)[0];
    }

    public override PropertyInterpolationType SupportInterpolationType => PropertyInterpolationType.None;

    public ColorProperty TextColor { get => p; set => p = value; }

    public override PropertyBase[] Properties
    {
      get => new PropertyBase[] { p };
      set => p = (ColorProperty)value[0];
    }

    public override PropertyEditControlBase[] GetControl()
      => new PropertyEditControlBase[] { new ColorPropertyEditControl("文字色") };

    public override void InitializeDefaultProperty()
      => p = new ColorProperty("文字色", System.Drawing.Color.Black);

    public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
    {
      var i = Array.FindLast(keyFrame, x => x.Time <= time);
      if (i != null)
      {
        return i.Property.Copy();
      }
      return keyFrame[0].Property.Copy();
    }

    public override PropertyBase Copy()
      => new TextColorAnimatorPropertySet(PropertyName)
      {
        TextColor = (ColorProperty)p.Copy(),
      };

    public override PropertyBase PasteProperty(PropertyBase property)
    {
      if (property is TextColorAnimatorPropertySet p)
      {
        return property;
      }

      return null;
    }

    public override PropertyBase[] PasteProperty(PropertyBase[] property)
    {
      var array = new List<PropertyBase>();
      for (int i = 0; i < property.Length; i++)
      {
        if (property[i] is TextColorAnimatorPropertySet p)
        {
          array.Add(property[i]);
        }
      }
      return array.ToArray();
    }

    public override bool Equals(PropertyBase obj)
      => obj is TextColorAnimatorPropertySet p && this.p.Equals(p.TextColor);

    public override bool Equals(object obj)
    {
      if (obj is TextColorAnimatorPropertySet p && this.Equals((PropertyBase)p))
        return true;
      else
        return false;
    }

    public override int GetHashCode()
        => base.GetHashCode();

    public override string ToString()
      => p.ToString();

    /// <summary>
    /// The colour is copied so the text-layer set and this one do not share a ColorProperty
    /// instance.
    /// </summary>
    public PropertySetBase ConvertProperty()
    {
      var text = new NiVE2.Core.Text.TextColorAnimatorPropertySet(PropertyName)
      {
        PropertyCode = PropertyCode,
        PropertyLabelName = PropertyLabelName,
        TextColor = (ColorProperty)p.Copy(),
      };
      return text;
    }
  }
}
