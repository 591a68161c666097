/*
 * Defines the abstract plugin contracts for writing a composition out and for rendering its
 * layers. Output plugins keep a start and end time, each rounded to a fixed number of decimals,
 * plus a target file name. They report progress and completion through two events raised by
 * protected helpers, and a progress handler can ask the plugin to abort. Renderer plugins get
 * default parent transforms built from a layer's property dictionary: a 3D one in canvas-width
 * units and a 2D one in pixels. They also get a default layer picker built from their own support
 * switch.
 */
using System;
using System.Drawing;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;
using NiVE2.Drawing;

namespace NiVE2.Plugin.Interface
{
    public abstract class OutputBase : PluginBase
    {
        public abstract Boolean CanVideo { get; }
        public abstract Boolean CanAudio { get; }

        /// <summary>
        /// Times start at 0 and the file name at an empty string until a caller sets them.
        /// </summary>
        private Double start = 0;
        private Double end = 0;
        private String file = "";

        public Double StartTime
        {
            get { return start; }
            set
            {
                // Rounds to ReferenceData.MinimumTimeDigit decimals with banker's rounding, so a
                // midpoint goes to the even digit: at two digits 0.125 becomes 0.12 and 0.375
                // becomes 0.38.
                start = Math.Round(value, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
            }
        }

        public Double EndTime
        {
            get { return end; }
            set
            {
                // Uses the same rounding as StartTime, so both ends of the range are held at one
                // precision.
                end = Math.Round(value, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
            }
        }

        public String FileName
        {
            get { return file; }
            set { this.file = value; }
        }


        public abstract void Initialize(IComposition composition);

        public abstract Boolean HaveSettingWindow { get; }
        public abstract void Setting(IntPtr hwnd);
        public abstract OutputSetting GetSetting();
        public abstract void SetSetting(OutputSetting setting);

        public abstract String CorrespondingType { get; }

        public abstract String DefaultExtension { get; }

        public abstract void StartRendering();

        /// <summary>
        /// Backing delegates for the explicit event accessors below; subscribers are combined here
        /// and are invoked only through the protected On helpers.
        /// </summary>
        private EventHandler<RenderingCompleteEventArgs> RenderingCompleteEvent;

        private EventHandler<RenderingProgressEventArgs> RenderingProgressEvent;

        public event EventHandler<RenderingCompleteEventArgs> RenderingComplete
        {
            add { RenderingCompleteEvent += value; }
            remove { RenderingCompleteEvent -= value; }
        }

        public event EventHandler<RenderingProgressEventArgs> RenderingProgress
        {
            add { RenderingProgressEvent += value; }
            remove { RenderingProgressEvent -= value; }
        }


        /// <summary>
        /// Raises RenderingComplete with the abort and error flags; with no subscribers nothing
        /// happens.
        /// </summary>
        protected void OnRenderingComplete(Boolean abort, Boolean error)
        {
            if (RenderingCompleteEvent != null)
                RenderingCompleteEvent(this, new RenderingCompleteEventArgs(abort, error));
        }

        /// <summary>
        /// Every handler receives the same event args, so the Abort flag left after all handlers
        /// have run is returned and true asks the caller to stop. With no subscribers it returns
        /// false and rendering goes on.
        /// </summary>
        protected Boolean OnRenderingProgress(Double time)
        {
            if (RenderingProgressEvent != null)
            {
                RenderingProgressEventArgs e = new RenderingProgressEventArgs(time);
                RenderingProgressEvent(this, e);
                return e.Abort;
            }
            return false;
        }
    }


    public abstract class RendererBase : PluginBase, IGetControl
    {
        public virtual LayerPickerBase GetLayerPicker()
        {
            // The 3D mode follows Enable3D of this renderer's own GetSupportSwitch, so that method
            // must return a switch before a picker can be built.
            return new DefaultLayerPicker(this.GetSupportSwitch().Enable3D);
        }

        public abstract Size MaxSize { get; }
        public abstract Size MinSize { get; }

        public abstract void Initialize(IComposition composition);
        public abstract void Reinitialize();
        public abstract PropertyBase[] GetDefaultProperty();
        public abstract PropertyEditControlBase[] GetControl();
        public abstract LayerSwitch GetSupportSwitch();

        public virtual Matrix4D GetParentMatrix3D(ILayer layer, Double time, ReadOnlyDictionary<String, PropertyBase> property)
        {
            // The new matrix is returned untouched when the layer has no parent, or when the
            // parent has no video and is neither an image nor a special item. Otherwise it is
            // filled from entries of the given property dictionary, not from the parent object.
            Matrix4D mat = new Matrix4D();
            ILayer parent = layer.ParentLayer;
            Double canvasWidth = layer.Composition.Size.Width;
            if (parent != null)
            {
                if (parent.HaveVideo || parent.IsImage || parent.IsSpecialItem)
                {
                    if (parent.SpecialItemType == SpecialItemType.Camera || parent.SpecialItemType == SpecialItemType.Light)
                    {
                        // A camera or light parent contributes the inverse of the camera matrix
                        // built from the property entries and the canvas width.
                        Matrix4D mat2 = InternalUtils.CreateCameraMatrix(property, canvasWidth, null, null);
                        mat2.Invert();
                        mat.Multiple(mat2);
                    }
                    else
                    {
                        Vertex pos = ((VertexProperty)property["位置"]).VertexValue;
                        Double xrot = ((RadianProperty)property["X回転"]).Angle;
                        Double yrot = ((RadianProperty)property["Y回転"]).Angle;
                        Double zrot = ((RadianProperty)property["Z回転"]).Angle;
                        Vertex anchor = ((VertexProperty)property["アンカーポイント"]).VertexValue;
                        Vertex scale = ((VertexProperty)property["スケール"]).VertexValue;
                        // Anchor and position are divided by the canvas width, so on a 640-wide
                        // composition an x of 320 becomes 0.5; rotations and scale are not
                        // rescaled.
                        anchor.Multiple(1 / canvasWidth);
                        pos.Multiple(1 / canvasWidth);

                        // The steps run as anchor offset, scale, rotation, then position. Only the
                        // anchor's X and Y are negated here, while the position's Z is negated
                        // later, so the Z signs differ from X and Y throughout.
                        mat.Translate(-anchor.X, -anchor.Y, anchor.Z);

                        // Scale is stored in percent, so 100 gives a factor of 1 and 50 gives 0.5.
                        mat.Scale(scale.X * 0.01, scale.Y * 0.01, scale.Z * 0.01);

                        // The X and Y rotations are negated while Z is passed as it is.
                        mat.Rotate(-xrot, -yrot, zrot, true);

                        mat.Translate(pos.X, pos.Y, -pos.Z);
                    }
                }
            }
            return mat;
        }

        public virtual Matrix3D GetParentMatrix2D(ILayer layer, Double time, ReadOnlyDictionary<String, PropertyBase> property)
        {
            // The 2D counterpart works in pixel units with a Matrix3D; the same parent checks
            // decide whether the matrix stays as created.
            Matrix3D mat = new Matrix3D();
            ILayer parent = layer.ParentLayer;
            if (parent != null)
            {
                if (parent.HaveVideo || parent.IsImage || parent.IsSpecialItem)
                {
                    PointF pos = ((VertexProperty)property["位置"]).PointFValue;

                    Single zrot = (Single)((RadianProperty)property["Z回転"]).Angle;

                    PointF anchor = new PointF();
                    SizeF scale = new SizeF(100, 100);
                    // For a camera or light parent the "目標点" entry serves as the anchor, and the
                    // scale stays at 100 percent in both axes.
                    if (parent.SpecialItemType == SpecialItemType.Camera || parent.SpecialItemType == SpecialItemType.Light)
                    {
                        anchor = ((VertexProperty)property["目標点"]).PointFValue;
                    }
                    else
                    {
                        anchor = ((VertexProperty)property["アンカーポイント"]).PointFValue;
                        scale = ((VertexProperty)property["スケール"]).SizeFValue;
                    }

                    // A scale within plus or minus 1e-10 is forced to 1e-10, so the factor after
                    // dividing by 100 is never exactly zero: 0 percent becomes a factor of 1e-12.
                    // Larger negative scales pass through unchanged.
                    if (scale.Width <= 0.0000000001f && scale.Width > -0.0000000001f)
                        scale.Width = 0.0000000001f;

                    if (scale.Height <= 0.0000000001f && scale.Height > -0.0000000001f)
                        scale.Height = 0.0000000001f;

                    // The steps apply as anchor offset, scale, Z rotation, then position; unlike
                    // the 3D path, no axis is negated.
                    mat.Translate(-anchor.X, -anchor.Y);

                    mat.Scale(scale.Width / 100, scale.Height / 100);

                    mat.Rotate(zrot);

                    mat.Translate(pos.X, pos.Y);
                }
            }
            return mat;
        }

        public abstract NBitmap RenderingImage(ILayer[] layer, Double time, ReadOnlyDictionary<Int32, LayerPropertyContainer> property, ReadOnlyDictionary<Int32, LayerPropertyContainer>[] motionProperty);
        public abstract NBitmap RenderingBoundingBox(NBitmap image, ILayer selected, Double time, ReadOnlyDictionary<Int32, LayerPropertyContainer> property, Color color);

        public abstract Boolean Setting();
        public abstract RendererSetting GetSetting();
        public abstract void SetSetting(RendererSetting setting);
    }


    /// <summary>
    /// Hit-tests and measures layers of a composition. PickLayer maps a point to a layer, and the
    /// other two give a layer's camera matrix and its transformed bounds at a given time.
    /// </summary>
    public abstract class LayerPickerBase
    {
        public abstract void Initialize(IComposition composition);
        public abstract void Reinitialize();
        public abstract ILayer PickLayer(Single x, Single y, Double time, ReadOnlyDictionary<Int32, LayerPropertyContainer> property);
        public abstract Matrix4D GetCameraMatrix(ILayer layer, Double time, ReadOnlyDictionary<Int32, LayerPropertyContainer> property);
        public abstract RectangleF GetTransformedLayerBounds(ILayer layer, Double time, ReadOnlyDictionary<Int32, LayerPropertyContainer> property);
    }
}
