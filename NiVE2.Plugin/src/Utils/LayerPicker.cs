/*
 * Finds which layer of a composition lies under a point at a given time, and computes a layer's
 * on-screen bounding box and a camera matrix. DefaultLayerPicker holds the composition given to
 * Initialize and a 3D switch fixed when it is built. With 3D on, visible 3D layers are projected
 * through the active or default camera and a perspective matrix and handed to a LayerPicker, which
 * keeps the hit nearest in Z; 2D layers are tested only when no 3D layer is hit. A 2D test inverts
 * the layer's 2D transform and checks the point against its clip rectangle. Initialize must run
 * before any other call, since every path reads the stored composition.
 */
using System.Collections.Generic;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Utils;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Plugin.Utils
{
    class DefaultLayerPicker : LayerPickerBase
    {
        /// <summary>
        /// Set only by Initialize; every method except the constructor and Reinitialize reads it,
        /// so it must be assigned first.
        /// </summary>
        private IComposition comp;
        /// <summary>
        /// Fixed at construction. When false, PickLayer tests every layer as 2D and
        /// GetTransformedLayerBounds ignores each layer's own 3D flag.
        /// </summary>
        private bool e3D;

        public DefaultLayerPicker(bool enable3D)
        {
            e3D = enable3D;
        }

        public override void Initialize(IComposition composition)
        {
            comp = composition;
        }

        /// <summary>
        /// Does nothing; the composition stored by Initialize stays in use.
        /// </summary>
        public override void Reinitialize() { }

        /// <summary>
        /// The mode chosen in the constructor decides the path, not the 3D flags of individual
        /// layers.
        /// </summary>
        public override ILayer PickLayer(float x, float y, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property)
        {
            if (e3D)
                return PickLayer3D(x, y, time, property);
            else
                return PickLayer2D(x, y, time, property);
        }

        /// <summary>
        /// Builds the camera matrix from the given camera layer, or from the composition's default
        /// camera properties when layer is null. The time argument is not read; the camera layer's
        /// properties come from the dictionary entry under its ItemCode.
        /// </summary>
        public override Drawing.Matrix4D GetCameraMatrix(ILayer layer, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property)
        {
            Size imgSize = comp.Size;

            Matrix4D matrix = new Matrix4D();

            // The camera's parent transform is accumulated into lm and inverted, then passed with
            // the parent 3D matrix to CreateCameraMatrix. The default camera has no parent, so
            // both are passed as null.
            if (layer != null)
            {
                Matrix4D lm = new Matrix4D();
                InternalUtils.TransformLayer3D(layer.ParentLayer, lm, imgSize.Width, property);
                lm.Invert();
                matrix.Multiple(InternalUtils.CreateCameraMatrix(property[layer.ItemCode].LayerProperty, imgSize.Width, lm, layer.GetParentMatrix3D()));
            }
            else
            {
                matrix.Multiple(InternalUtils.CreateCameraMatrix(comp.GetDefaultCameraProperty(), imgSize.Width, null, null));
            }

            // Negates the four entries that couple the Z row and column with X and Y. All other
            // entries, including the diagonal, are left unchanged, so the result differs from the
            // camera matrix built in GetTransformedLayerBounds and PickLayer3D.
            matrix[0, 2] *= -1;
            matrix[1, 2] *= -1;
            matrix[2, 0] *= -1;
            matrix[2, 1] *= -1;

            return matrix;
        }

        /// <summary>
        /// Returns the layer's axis-aligned bounds after its transform. A layer with video
        /// disabled, or with neither video nor an image, gets an empty RectangleF.
        /// </summary>
        public override RectangleF GetTransformedLayerBounds(ILayer layer, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property)
        {
            if (layer.EnableVideo && (layer.HaveVideo || layer.IsImage))
            {
                if (e3D && layer.Enable3D)
                {
                    Size imgSize = comp.Size;
                    // The camera active at this time is used, with the composition's default
                    // camera as the fallback. This matches the camera setup in PickLayer3D, so
                    // bounds and picking project layers the same way.
                    ILayer cLayer = comp.GetActiveCamera(time);
                    ReadOnlyDictionary<string, PropertyBase> cProperty = null;

                    Matrix4D cameraMatrix = new Matrix4D();
                    if (cLayer != null)
                    {
                        cProperty = property[cLayer.ItemCode].LayerProperty;
                        Matrix4D lm = new Matrix4D();
                        InternalUtils.TransformLayer3D(cLayer.ParentLayer, lm, imgSize.Width, property);
                        lm.Invert();
                        cameraMatrix.Multiple(InternalUtils.CreateCameraMatrix(cProperty, imgSize.Width, lm, cLayer.GetParentMatrix3D()));
                    }
                    else
                    {
                        cProperty = comp.GetDefaultCameraProperty();
                        cameraMatrix.Multiple(InternalUtils.CreateCameraMatrix(cProperty, imgSize.Width, null, null));
                    }

                    // The field of view comes from the camera's "ズーム" number property. The aspect
                    // ratio is width over height. The far plane is double.MaxValue and the near
                    // plane is PickerObject.NearZ.
                    Matrix4D worldMatrix = InternalUtils.Perspective(comp.GetFieldOfView(((NumberProperty)cProperty["ズーム"]).DoubleValue, true), ((double)imgSize.Width / imgSize.Height), double.MaxValue, PickerObject.NearZ);
                    worldMatrix.Scale(comp.ResolutionRate, comp.ResolutionRate, comp.ResolutionRate);
                    // Offset per axis is (size × ResolutionRate − size) / size. At rate 1 it is 0;
                    // at rate 0.5 with a 640×360 composition it is −0.5 on both X and Y.
                    worldMatrix.Translate((-imgSize.Width + (imgSize.Width * comp.ResolutionRate)) / imgSize.Width, (-imgSize.Height + (imgSize.Height * comp.ResolutionRate)) / imgSize.Height, 0);
                    Matrix4D matrix = new Matrix4D();
                    RectangleF clipBounds = layer.GetImageBounds(layer.ToLocalTime(time));
                    // Both offsets are divided by the width, not by width and height, so one 3D
                    // unit equals the composition width on both axes and the aspect ratio is kept.
                    matrix.Translate(clipBounds.X / (double)imgSize.Width, clipBounds.Y / (double)imgSize.Width, 0);
                    // The layer transform is wrapped between scales by 1/ResolutionRate and
                    // ResolutionRate. At rate 1 both scales are identity.
                    matrix.Scale(1 / comp.ResolutionRate, 1 / comp.ResolutionRate, 1 / comp.ResolutionRate);
                    InternalUtils.TransformLayer3D(layer, matrix, imgSize.Width, property);
                    matrix.Multiple(cameraMatrix);
                    matrix.Scale(comp.ResolutionRate, comp.ResolutionRate, comp.ResolutionRate);
                    // The height is also divided by the width, matching the units used for the
                    // clip offset above.
                    return LayerPicker.GetRectangleBounds(clipBounds.Width / (double)imgSize.Width, clipBounds.Height / (double)imgSize.Width, matrix, worldMatrix);
                }
                else
                {
                    Matrix3D matrix = new Matrix3D();
                    RectangleF clipBounds = layer.GetImageBounds(layer.ToLocalTime(time));
                    matrix.Translate(clipBounds.X, clipBounds.Y);
                    matrix.Scale(1f / (float)comp.ResolutionRate, 1f / (float)comp.ResolutionRate);
                    InternalUtils.TransformLayer2D(layer, matrix, property);
                    matrix.Scale((float)comp.ResolutionRate, (float)comp.ResolutionRate);

                    // Starts at opposite extremes so the first corner sets all four bounds.
                    float x0 = float.MaxValue;
                    float y0 = float.MaxValue;
                    float x1 = float.MinValue;
                    float y1 = float.MinValue;

                    // Maps all four clip corners. Taking their minimum and maximum gives a box
                    // that encloses the transformed rectangle even when it is rotated or sheared.
                    PointF pf = matrix.GetPoint(0, 0);
                    x0 = InternalUtils.Min(x0, pf.X);
                    y0 = InternalUtils.Min(y0, pf.Y);
                    x1 = InternalUtils.Max(x1, pf.X);
                    y1 = InternalUtils.Max(y1, pf.Y);

                    pf = matrix.GetPoint(clipBounds.Width, 0);
                    x0 = InternalUtils.Min(x0, pf.X);
                    y0 = InternalUtils.Min(y0, pf.Y);
                    x1 = InternalUtils.Max(x1, pf.X);
                    y1 = InternalUtils.Max(y1, pf.Y);

                    pf = matrix.GetPoint(clipBounds.Width, clipBounds.Height);
                    x0 = InternalUtils.Min(x0, pf.X);
                    y0 = InternalUtils.Min(y0, pf.Y);
                    x1 = InternalUtils.Max(x1, pf.X);
                    y1 = InternalUtils.Max(y1, pf.Y);

                    pf = matrix.GetPoint(0, clipBounds.Height);
                    x0 = InternalUtils.Min(x0, pf.X);
                    y0 = InternalUtils.Min(y0, pf.Y);
                    x1 = InternalUtils.Max(x1, pf.X);
                    y1 = InternalUtils.Max(y1, pf.Y);

                    return new RectangleF(x0, y0, x1 - x0, y1 - y0);
                }
            }
            else
            {
                // A layer that draws nothing has no bounds.
                return new RectangleF();
            }
        }

        /// <summary>
        /// Tests 3D layers first and returns the nearest hit. Only when none is hit are 2D layers
        /// tested, in list order, so any hit 3D layer wins over every 2D layer. Returns null when
        /// nothing is under the point.
        /// </summary>
        private ILayer PickLayer3D(float x, float y, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property)
        {
            Size imgSize = comp.Size;
            ILayer[] list = comp.GetLayer();

            bool hit = false;
            // The first pass only checks whether any visible 3D layer exists, ignoring time. If
            // none does, no LayerPicker or camera matrices are built.
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i].EnableVideo && (list[i].HaveVideo || list[i].IsImage))
                {
                    if (list[i].Enable3D)
                    {
                        hit = true;
                        break;
                    }
                }
            }

            LayerPicker lp = null;
            ILayer layer = null;
            if (hit)
            {
                // The picker is sized to the full composition; the pick coordinates below are
                // scaled by ResolutionRate to match.
                lp = new LayerPicker(imgSize.Width, imgSize.Height);

                ILayer cLayer = comp.GetActiveCamera(time);
                ReadOnlyDictionary<string, PropertyBase> cProperty = null;

                Matrix4D cameraMatrix = new Matrix4D();
                if (cLayer != null)
                {
                    cProperty = property[cLayer.ItemCode].LayerProperty;
                    Matrix4D lm = new Matrix4D();
                    InternalUtils.TransformLayer3D(cLayer.ParentLayer, lm, imgSize.Width, property);
                    lm.Invert();
                    cameraMatrix.Multiple(InternalUtils.CreateCameraMatrix(cProperty, imgSize.Width, lm, cLayer.GetParentMatrix3D()));
                }
                else
                {
                    cProperty = comp.GetDefaultCameraProperty();
                    cameraMatrix.Multiple(InternalUtils.CreateCameraMatrix(cProperty, imgSize.Width, null, null));
                }

                Matrix4D worldMatrix = InternalUtils.Perspective(comp.GetFieldOfView(((NumberProperty)cProperty["ズーム"]).DoubleValue, true), ((double)imgSize.Width / imgSize.Height), double.MaxValue, PickerObject.NearZ);
                worldMatrix.Scale(comp.ResolutionRate, comp.ResolutionRate, comp.ResolutionRate);
                worldMatrix.Translate((-imgSize.Width + (imgSize.Width * comp.ResolutionRate)) / imgSize.Width, (-imgSize.Height + (imgSize.Height * comp.ResolutionRate)) / imgSize.Height, 0);
                // World must be set before any SetLayer call, because AddRectangle projects with
                // the World value current at that moment.
                lp.World = worldMatrix;

                for (int i = 0; i < list.Length; i++)
                {
                    if (list[i].EnableVideo && (list[i].HaveVideo || list[i].IsImage))
                    {
                        // A layer is active for Position + InPoint ≤ time < Position + OutPoint.
                        // For example, Position 10, InPoint 2 and OutPoint 8 give 12 ≤ time < 18.
                        // Each layer receives its own copy of the camera matrix.
                        if (list[i].Enable3D && time >= list[i].Position + list[i].InPoint && time < list[i].Position + list[i].OutPoint)
                            SetLayer(list[i], time, property, imgSize.Width, lp, cameraMatrix.Copy());
                    }
                }
                layer = lp.Pick(x * comp.ResolutionRate, y * comp.ResolutionRate);
            }

            // Reached when there are no 3D layers or none of them was hit.
            if (layer == null)
            {
                for (int i = 0; i < list.Length; i++)
                {
                    if (list[i].EnableVideo && (list[i].HaveVideo || list[i].IsImage))
                    {
                        if (!list[i].Enable3D && time >= list[i].Position + list[i].InPoint && time < list[i].Position + list[i].OutPoint)
                        {
                            Matrix3D matrix = new Matrix3D();
                            RectangleF clipBounds = list[i].GetImageBounds(list[i].ToLocalTime(time));
                            matrix.Translate(clipBounds.X, clipBounds.Y);
                            matrix.Scale(1f / (float)comp.ResolutionRate, 1f / (float)comp.ResolutionRate);
                            InternalUtils.TransformLayer2D(list[i], matrix, property);
                            matrix.Scale((float)comp.ResolutionRate, (float)comp.ResolutionRate);
                            // Inverting the layer's full 2D transform maps the composition point
                            // back into the layer's own clip coordinates.
                            matrix.Invert();
                            PointF pf = matrix.GetPoint((float)(x * comp.ResolutionRate), (float)(y * comp.ResolutionRate));
                            // The point is inside when 0 ≤ x < width and 0 ≤ y < height. For a
                            // 100×50 clip, a mapped point (120, 10) misses and (99.5, 49.9) hits.
                            if (pf.X >= 0 && pf.X < clipBounds.Width && pf.Y >= 0 && pf.Y < clipBounds.Height)
                            {
                                layer = list[i];
                                break;
                            }
                        }
                    }
                }
            }

            return layer;
        }

        /// <summary>
        /// Used when 3D is off, so even 3D-enabled layers are tested with their 2D transform. The
        /// first active layer in GetLayer order that contains the point is returned.
        /// </summary>
        private ILayer PickLayer2D(float x, float y, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property)
        {
            ILayer[] list = comp.GetLayer();

            for (int i = 0; i < list.Length; i++)
            {
                if (list[i].EnableVideo && (list[i].HaveVideo || list[i].IsImage))
                {
                    if (time >= list[i].Position + list[i].InPoint && time < list[i].Position + list[i].OutPoint)
                    {
                        Matrix3D matrix = new Matrix3D();
                        RectangleF clipBounds = list[i].GetImageBounds(list[i].ToLocalTime(time));
                        matrix.Translate(clipBounds.X, clipBounds.Y);
                        matrix.Scale(1f / (float)comp.ResolutionRate, 1f / (float)comp.ResolutionRate);
                        InternalUtils.TransformLayer2D(list[i], matrix, property);
                        matrix.Scale((float)comp.ResolutionRate, (float)comp.ResolutionRate);
                        matrix.Invert();
                        PointF pf = matrix.GetPoint((float)(x * comp.ResolutionRate), (float)(y * comp.ResolutionRate));
                        if (pf.X >= 0 && pf.X < clipBounds.Width && pf.Y >= 0 && pf.Y < clipBounds.Height)
                        {
                            return list[i];
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the layer's model matrix the same way as the 3D branch of
        /// GetTransformedLayerBounds. Model must be assigned before AddRectangle, which projects
        /// the rectangle with whatever Model is current.
        /// </summary>
        private void SetLayer(ILayer layer, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property, double width, LayerPicker picker, Matrix4D cameraMatrix)
        {
            Matrix4D matrix = new Matrix4D();
            RectangleF clipBounds = layer.GetImageBounds(layer.ToLocalTime(time));
            // X and Y are both divided by width so that 3D units stay square.
            matrix.Translate(clipBounds.X / width, clipBounds.Y / width, 0);
            matrix.Scale(1 / comp.ResolutionRate, 1 / comp.ResolutionRate, 1 / comp.ResolutionRate);
            InternalUtils.TransformLayer3D(layer, matrix, width, property);
            matrix.Multiple(cameraMatrix);
            matrix.Scale(comp.ResolutionRate, comp.ResolutionRate, comp.ResolutionRate);

            picker.Model = matrix;
            picker.AddRectangle(clipBounds.Width / width, clipBounds.Height / width, layer);
        }
    }

    /// <summary>
    /// Collects projected layer rectangles and returns the one nearest in Z at a point. World and
    /// Model must be set before each AddRectangle, since each rectangle is projected when it is
    /// added.
    /// </summary>
    class LayerPicker
    {
        /// <summary>
        /// Passed to every PickerObject this picker creates.
        /// </summary>
        private int w;
        private int h;

        private Matrix4D world;
        private Matrix4D model;

        /// <summary>
        /// Only rectangles whose SetRectangle call succeeded are stored here.
        /// </summary>
        private List<PickerObject> po;

        public LayerPicker(int width, int height)
        {
            w = width;
            h = height;

            world = new Matrix4D();
            model = new Matrix4D();

            po = new List<PickerObject>();
        }

        public Matrix4D Model
        {
            get { return model; }
            set { model = value; }
        }

        public Matrix4D World
        {
            get { return world; }
            set { world = value; }
        }

        /// <summary>
        /// Projects a width×height rectangle at z = 0 through model and world and returns its
        /// bounds. The corners are listed in the same order as in AddRectangle.
        /// </summary>
        public static RectangleF GetRectangleBounds(double width, double height, Matrix4D model, Matrix4D world)
        {
            return PickerObject.GetBounds(new Vertex4D[] { 
                new Vertex4D(0, 0, 0),
                new Vertex4D(0, height, 0),
                new Vertex4D(width, height, 0),
                new Vertex4D(width, 0, 0),
            }, model, world);
        }

        public void AddRectangle(double width, double height, ILayer layer)
        {
            PickerObject p = new PickerObject(w, h, layer);
            bool set = p.SetRectangle(new Vertex4D[] { 
                new Vertex4D(0, 0, 0),
                new Vertex4D(0, height, 0),
                new Vertex4D(width, height, 0),
                new Vertex4D(width, 0, 0),
            }, model, world);

            // A rectangle that SetRectangle rejects is dropped and can never be picked.
            if (set)
                po.Add(p);
        }

        /// <summary>
        /// Collects every object whose hit Z exceeds ClipZ and sorts them by ascending Z, then
        /// returns the first one's layer. For example, hits at Z 0.7, 0.3 and 0.5 pick the second
        /// object. Returns null with no hits.
        /// </summary>
        public ILayer Pick(double x, double y)
        {
            PickerObject[] array = po.ToArray();
            KeyValuePair<Vertex, PickerObject>[] pair = new KeyValuePair<Vertex, PickerObject>[array.Length];

            int c = 0;
            for (int i = 0; i < array.Length; i++)
            {
                Vertex v = array[i].HitTest(x, y);
                if (v.Z > PickerObject.ClipZ)
                {
                    pair[c] = new KeyValuePair<Vertex, PickerObject>(v, array[i]);
                    c++;
                }
            }

            if (c > 0)
            {
                // Insertion sort with a strict less-than comparison, so among equal Z values the
                // object added earlier stays first and wins.
                for (int i = 1; i < c; i++)
                {
                    int j = i;
                    KeyValuePair<Vertex, PickerObject> temp = pair[i];

                    while (j > 0 && temp.Key.Z < pair[j - 1].Key.Z)
                    {
                        pair[j] = pair[j - 1];
                        j--;
                    }

                    pair[j] = temp;
                }

                return pair[0].Value.Layer;
            }

            return null;
        }
    }
}
