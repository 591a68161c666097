using System;
using System.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Property;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Property row of a PointProperty: right of the splitter the colour, picked as
    /// ColorPropertyEditControl picks one, and the position, edited as NumberPropertyEditControl
    /// edits a number. Both are rows of their own inside this one; this row turns their edits into
    /// a new PointProperty for its manager.
    /// </summary>
    public class PointPropertyEditControl : PropertyEditControlBase, IPropertyControlContainer
    {
        private PointProperty pp;
        private ColorPropertyEditControl colorRow;
        private NumberPropertyEditControl positionRow;

        public PointPropertyEditControl(string name, double increment)
        {
            PropertyName = name;
            this.colorRow = new ColorPropertyEditControl("") { SpliterDistance = 0 };
            this.positionRow = new NumberPropertyEditControl("", increment) { SpliterDistance = 0 };
            this.Controls.Add(this.colorRow);
            this.Controls.Add(this.positionRow);
            SpliterDistance = SpliterDistance;
        }

        public override int SpliterDistance
        {
            get { return base.SpliterDistance; }
            set
            {
                base.SpliterDistance = value;
                this.colorRow.Bounds = new Rectangle(value, 0, 52, this.Height);
                this.positionRow.Bounds = new Rectangle(value + 52, 0, 100, this.Height);
            }
        }

        public override Type UseProperetyType()
        {
            return typeof(PointProperty);
        }

        public override void ChangeProperty(PropertyBase property)
        {
            pp = (PointProperty)property;
            colorRow.ChangeProperty(new ColorProperty("", pp.Color));
            positionRow.ChangeProperty(new NumberProperty("", pp.Position, pp.Max, pp.Min));
        }

        public override void SetDefaultProperty(PropertyBase property)
        {
            // A drag of the position is one change of this row's manager.
            colorRow.Manager = positionRow.Manager = Manager;
            ChangeProperty(property);
        }

        /// <summary>
        /// Takes an edit of an inner row: a ColorProperty is the stop's new colour, a NumberProperty
        /// its new position.
        /// </summary>
        public void SetProperty(PropertyBase property, bool makeKeyFrame)
        {
            PointProperty p = (PointProperty)pp.Copy();
            if (property is ColorProperty)
                p.Color = ((ColorProperty)property).Color;
            else
                p.Position = ((NumberProperty)property).DoubleValue;
            pp = p;
            SetProperty(p);
        }
    }
}
