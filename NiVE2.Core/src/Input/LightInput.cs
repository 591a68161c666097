/*
 * Describes a light as an input with no file, video, audio or image and zero length, which is its
 * own parent and its only child. Its content is the set of six editable settings returned by
 * GetDefaultProperty. Each setting is paired with an edit control from GetControl under the same
 * caption and in the same order. Loading, initialising, saving inner data and disposing do
 * nothing, and the image, bounds and audio calls throw.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Utils;
using NiVE2.Drawing;
using NiVE2.Utils;

using CE = NiVE2.Core.Properties.Resources;

namespace NiVE2.Core.Input
{
    class LightInput : InputChild
    {

        public override string PluginName
        {
            get
            {
                return "LightInput";
            }
        }

        public override string Author
        {
            get
            {
                return "Sample Author";
            }
        }

        public override string InfoLink
        {
            get
            {
                return "";
            }
        }

        public override string Description
        {
            get
            {
                return "LightInput";
            }
        }

        public override int ChildCode
        {
            get
            {
                return 1;
            }
        }

        public override string MediaName
        {
            get
            {
                return "ライト";
            }
        }

        public override bool HaveVideo
        {
            get
            {
                return false;
            }
        }

        public override bool HaveAudio
        {
            get
            {
                return false;
            }
        }

        public override bool IsImage
        {
            get
            {
                return false;
            }
        }

        public override double Length
        {
            get
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Returns itself, so walking up from the light ends at the light.
        /// </summary>
        public override InputBase Parent
        {
            get
            {
                return this;
            }
        }

        public override string CorrespondingType
        {
            get
            {
                return "";
            }
        }

        public override string FileName
        {
            get
            {
                return "Light";
            }
        }

        public override void Initialize()
        {

        }

        /// <summary>
        /// Reports success without reading the file, so any path loads.
        /// </summary>
        public override bool Load(string file)
        {
            return true;
        }

        /// <summary>
        /// The light is its only child, matching Parent returning this instance.
        /// </summary>
        public override InputChild[] GetChildInput()
        {
            return new InputChild[] { this };
        }

        /// <summary>
        /// Nothing beyond the properties is kept, so null is saved and LoadInnerData ignores
        /// whatever it is given.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {

        }

        /// <summary>
        /// A new MediaInfo with an empty Size is built on each call.
        /// </summary>
        public override MediaInfo GetMedaiInfo()
        {
            return new MediaInfo(0.0, 1.0, false, false, false, new Size());
        }

        public override PropertyBase[] GetDefaultProperty()
        {
            // Each call builds new property objects, so no two callers share them. The type
            // selector starts at 1 with four entries. Strength defaults to 100 with the full
            // Single range as bounds. Cone vertex defaults to 90 between 0 and 360, and cone blur
            // defaults to 25 between 0 and 100. The shadow switch starts off.
            return new PropertyBase[] {
                new SelectableProperty( CE.LightInput_CaptionA_Light_Type, 1, new string[] { CE.LightInput_CaptionA_Light_Type_Entry01, CE.LightInput_CaptionA_Light_Type_Entry02, CE.LightInput_CaptionA_Light_Type_Entry03, CE.LightInput_CaptionA_Light_Type_Entry04 } ),
                new NumberProperty( CE.General_CaptionA_Strength, 100.0, Single.MaxValue, Single.MinValue ),
                new ColorProperty( CE.General_CaptionA_Color, Color.White ),
                new NumberProperty( CE.LightInput_CaptionA_Cone_Vertex, 90.0, 360.0, 0.0 ),
                new NumberProperty( CE.LightInput_CaptionA_Cone_Blur, 25.0, 100.0, 0.0 ),
                new BooleanProperty( CE.LightInput_CaptionA_Shadow1, false )
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            // Uses the same captions in the same order as GetDefaultProperty; every numeric
            // control steps by 1.0 and edits a double.
            return new PropertyEditControlBase[] {
                      new SelectablePropertyEditControl(CE.LightInput_CaptionA_Light_Type),
                      new NumberPropertyEditControl(CE.General_CaptionA_Strength, 1.0, NumberPropertyEditControlType.Double),
                      new ColorPropertyEditControl(CE.General_CaptionA_Color),
                      new NumberPropertyEditControl(CE.LightInput_CaptionA_Cone_Vertex, 1.0, NumberPropertyEditControlType.Double),
                      new NumberPropertyEditControl(CE.LightInput_CaptionA_Cone_Blur, 1.0, NumberPropertyEditControlType.Double),
                      new BooleanPropertyEditControl(CE.LightInput_CaptionA_Shadow1)
            };
        }

        /// <summary>
        /// A light has no image, bounds or audio, as the camera. Callers check HaveVideo, IsImage
        /// and HaveAudio before calling these.
        /// </summary>
        public override RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            throw new NotSupportedException();
        }

        public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            throw new NotSupportedException();
        }

        public override byte[] GetAudio(double time, int length, IComposition composition)
        {
            throw new NotSupportedException();
        }

        public override void Dispose()
        {

        }

    }

}
