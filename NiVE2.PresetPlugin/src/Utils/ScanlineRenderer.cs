/*
 * Collects flat-colored or textured triangles and rectangles and hands each one, with the current
 * model and the world matrix, to ScanlineRenderingObject for setup. It then composites them into
 * one canvas row by row. Each accepted primitive gets a rising integer key. When lights exist at
 * add time, the primitive is also registered with a shared LightingRayTrace, which the object then
 * consults. Rasterize picks one of eight paths: clipped or full-canvas, single- or multi-threaded,
 * and plain or blurred. In the blurred paths, samples of objects that share a code above -1 are
 * averaged by weight before blending. In every path, the samples at each pixel are sorted by depth
 * and blended from largest depth to smallest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using NiVE2.Drawing;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Owns one canvas whose size is read once at construction. All primitives, lights and the clip
    /// rectangle refer to that size.
    /// </summary>
    internal class ScanlineRenderer
    {
        private int width;
        private int height;
        /// <summary>
        /// Copied into each object as SupreSampling when the object is added, so later changes do
        /// not reach objects already held.
        /// </summary>
        private int superSample = 1;
        /// <summary>
        /// Last key handed out. It starts at 0, so the first key is 1. It is pre-incremented on
        /// every add that reaches either the object dictionary or the lighting, and Clear does not
        /// reset it, so keys are not reused.
        /// </summary>
        private int key;
        /// <summary>
        /// Divisor for the summed alpha in the blurred paths. It starts at 0, so it must be set to
        /// a positive value before Rasterize whenever any object has a code above -1.
        /// </summary>
        private int frameSample;
        /// <summary>
        /// Written only by the Clip setter; it selects the clipped rasterize paths.
        /// </summary>
        private bool clipped;
        /// <summary>
        /// Copied into each object at add time, like superSample.
        /// </summary>
        private bool interpolation = true;
        /// <summary>
        /// When set, SetTexture also forwards the new texture to the lighting entry that has the
        /// same key.
        /// </summary>
        private bool applyImageLighting;
        private Rectangle clip = new Rectangle();
        private NBitmap image;
        private Matrix4D world;
        /// <summary>
        /// Read at the moment a primitive or a positional light is added, so it must be set before
        /// the matching Add call.
        /// </summary>
        private Matrix4D model;
        /// <summary>
        /// Holds only primitives whose SetRectangle or SetTriangle returned true, keyed by their
        /// issued key.
        /// </summary>
        private Dictionary<int, ScanlineRenderingObject> ro;
        private LightingRayTrace lighting;

        private static readonly double DepthMapGradient = 255.0 / (Util.Abs(ScanlineRenderingObject.NearZ) - ScanlineRenderingObject.ClipZ);

        /// <summary>
        /// The clip starts as the whole canvas, so clipped stays false until Clip is assigned a
        /// smaller rectangle.
        /// </summary>
        public ScanlineRenderer(NBitmap canvas, Matrix4D worldMatrix)
        {
            this.image = canvas;
            this.width = image.Width;
            this.height = image.Height;
            this.clip = new Rectangle(0, 0, this.width, this.height);
            this.world = worldMatrix;
            this.model = new Matrix4D();
            this.ro = new Dictionary<int, ScanlineRenderingObject>();
            // The lighting receives the two diagonal entries [0,0] and [1,1] of the world matrix.
            this.lighting = new LightingRayTrace(worldMatrix[0, 0], worldMatrix[1, 1]);
        }

        public int Width { get { return this.width; } }

        public int Height { get { return this.height; } }

        public int Count { get { return this.ro.Count; } }

        /// <summary>
        /// Must be positive before Rasterize when blurred groups exist, because each group's summed
        /// alpha is divided by this value.
        /// </summary>
        public int FrameSample { get { return this.frameSample; } set { this.frameSample = value; } }

        /// <summary>
        /// Affects only primitives added after it is set.
        /// </summary>
        public int SuperSample { get { return this.superSample; } set { this.superSample = value; } }

        public bool Interpolation { get { return this.interpolation; } set { this.interpolation = value; } }

        public bool ApplyImageLighting { get { return this.applyImageLighting; } set { this.applyImageLighting = value; } }

        /// <summary>
        /// X and Y are clamped to at least 0, and Width and Height so the clip ends inside the canvas. Any
        /// clip that differs from the full canvas switches Rasterize to the clipped paths.
        /// </summary>
        public Rectangle Clip
        {
            get { return this.clip; }
            set
            {
                // Example on a 640x480 canvas: value (-10, 20, 700, 100) gives cx 0 and cy 20. The
                // width becomes Min(700, 640) = 640 and the height Min(100, 460) = 100, so the
                // clip is (0, 20, 640, 100). clipped becomes true because Y is not 0 and Height is
                // not 480.
                int cx = Util.Max(value.X, 0);
                int cy = Util.Max(value.Y, 0);
                this.clip = new Rectangle(cx, cy, Util.Min(value.Width, this.width - cx), Util.Min(value.Height, this.height - cy));
                this.clipped = (this.clip.X != 0 || this.clip.Y != 0 || this.clip.Width != this.width || this.clip.Height != this.height);
            }
        }

        /// <summary>
        /// Changing Model does not move primitives or lights already added; each one used the
        /// matrix current at its own Add call.
        /// </summary>
        public Matrix4D Model { get { return this.model; } set { this.model = value; } }

        /// <summary>
        /// Empties only the object dictionary. Lights, the geometry registered with the lighting,
        /// and the key counter are kept.
        /// </summary>
        public void Clear()
        {
            this.ro.Clear();
        }

        /// <summary>
        /// The light is transformed with the current model. Only primitives added after a light
        /// exists get a Lighting reference, so lights should be added before geometry.
        /// </summary>
        public void AddPointLight(Vertex position, float power, Color color, bool dropShadow)
        {
            lighting.AddPointLight(position, power, color, dropShadow, this.model);
        }

        public void AddSpotLight(Vertex position, Vertex direction, float angle, float softness, float power, Color color, bool dropShadow)
        {
            lighting.AddSpotLight(position, direction, angle, softness, power, color, dropShadow, this.model);
        }

        public void AddDirectionalLight(Vertex position, Vertex direction, float power, Color color, bool dropShadow)
        {
            lighting.AddDirectionalLight(position, direction, power, color, dropShadow, this.model);
        }

        /// <summary>
        /// No model is passed, unlike the positional lights.
        /// </summary>
        public void AddAmbientLight(float power, Color color)
        {
            lighting.AddAmbientLight(power, color);
        }

        /// <summary>
        /// Builds a quad at z = 0 with corners (0,0), (0,h), (w,h), (w,0). UVs run over the same
        /// corners from 0 to 1.
        /// </summary>
        public int AddRectangle(double width, double height, NBitmap texture, BlendMethod blend)
        {
            UVVertex[] rect = new[] { new UVVertex(0, 0, 0, 0, 0),
                new UVVertex(0, height, 0, 0, 1),
                new UVVertex(width, height, 0, 1, 1),
                new UVVertex(width, 0, 0, 1, 0) };
            // Object code -1 with weight 0 marks the quad as outside any blurred group.
            return this.AddRectangle(rect, texture, blend, -1, 0);
        }

        public int AddRectangle(double width, double height, NBitmap texture, BlendMethod blend, int objCode, float weight)
        {
            UVVertex[] rect = new[] { new UVVertex(0, 0, 0, 0, 0),
                new UVVertex(0, height, 0, 0, 1),
                new UVVertex(width, height, 0, 1, 1),
                new UVVertex(width, 0, 0, 1, 0) };
            return this.AddRectangle(rect, texture, blend, objCode, weight);
        }

        /// <summary>
        /// Returns the new key when the object is set up or when lighting exists, and -1 when
        /// neither applies. Example: the first accepted primitive returns 1, and the next returns
        /// 2.
        /// </summary>
        public int AddRectangle(UVVertex[] rectangle, NBitmap texture, BlendMethod blend, int objCode, float weight)
        {
            ScanlineRenderingObject obj = new ScanlineRenderingObject(width, height, texture, blend, objCode, weight);
            // SetRectangle reports whether the shape can be drawn. Only then is it stored for
            // rasterizing.
            if (obj.SetRectangle(rectangle, this.model, this.world))
            {
                // The key is incremented before use, so the object and its lighting entry share
                // the same new key.
                this.key++;
                obj.Interpolation = this.interpolation;
                obj.SupreSampling = this.superSample;
                obj.KeyCode = key;
                // Geometry is registered with the lighting only while at least one light exists;
                // otherwise obj.Lighting stays unset.
                if (lighting.LightCount > 0)
                {
                    lighting.AddRectangle(rectangle[0], rectangle[1], rectangle[2], rectangle[3], key, objCode, this.model);
                    obj.Lighting = lighting;
                }
                this.ro.Add(key, obj);
                return this.key;
            }
            else if (lighting.LightCount > 0)
            {
                // The shape is not stored for drawing, yet it still consumes a key and is
                // registered with the lighting. Contains will return false for this key.
                this.key++;
                lighting.AddRectangle(rectangle[0], rectangle[1], rectangle[2], rectangle[3], key, objCode, this.model);
                return this.key;
            }
            else
            {
                // No key is consumed in this case, so the counter does not advance.
                return -1;
            }
        }

        /// <summary>
        /// Follows the same accept, light-register and key rules as the rectangle overload, using
        /// three vertices.
        /// </summary>
        public int AddTriangle(UVVertex[] triangle, NBitmap texture, BlendMethod blend, int objCode, float weight)
        {
            ScanlineRenderingObject obj = new ScanlineRenderingObject(width, height, texture, blend, objCode, weight);
            if (obj.SetTriangle(triangle, this.model, this.world))
            {
                this.key++;
                obj.Interpolation = this.interpolation;
                obj.SupreSampling = this.superSample;
                obj.KeyCode = key;
                if (lighting.LightCount > 0)
                {
                    lighting.AddTriangle(triangle[0], triangle[1], triangle[2], key, objCode, this.model);
                    obj.Lighting = lighting;
                }
                this.ro.Add(key, obj);
                return this.key;
            }
            else if (lighting.LightCount > 0)
            {
                this.key++;
                lighting.AddTriangle(triangle[0], triangle[1], triangle[2], key, objCode, this.model);
                return this.key;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Flat-color counterpart of the textured quad builder, with the same corners and UVs.
        /// </summary>
        public int AddRectangle(double width, double height, Color color, BlendMethod blend)
        {
            UVVertex[] rect = new[] { new UVVertex(0, 0, 0, 0, 0),
                new UVVertex(0, height, 0, 0, 1),
                new UVVertex(width, height, 0, 1, 1),
                new UVVertex(width, 0, 0, 1, 0) };
            return this.AddRectangle(rect, color, blend, -1, 0);
        }

        public int AddRectangle(double width, double height, Color color, BlendMethod blend, int objCode, float weight)
        {
            UVVertex[] rect = new[] { new UVVertex(0, 0, 0, 0, 0),
                new UVVertex(0, height, 0, 0, 1),
                new UVVertex(width, height, 0, 1, 1),
                new UVVertex(width, 0, 0, 1, 0) };
            return this.AddRectangle(rect, color, blend, objCode, weight);
        }

        /// <summary>
        /// Same flow as the textured rectangle overload, but the object is built from a solid
        /// color.
        /// </summary>
        public int AddRectangle(UVVertex[] rectangle, Color color, BlendMethod blend, int objCode, float weight)
        {
            ScanlineRenderingObject obj = new ScanlineRenderingObject(width, height, color, blend, objCode, weight);
            if (obj.SetRectangle(rectangle, model, world))
            {
                this.key++;
                obj.Interpolation = this.interpolation;
                obj.SupreSampling = this.superSample;
                obj.KeyCode = key;
                if (lighting.LightCount > 0)
                {
                    lighting.AddRectangle(rectangle[0], rectangle[1], rectangle[2], rectangle[3], key, objCode, this.model);
                    obj.Lighting = lighting;
                }
                this.ro.Add(key, obj);
                return this.key;
            }
            else if (lighting.LightCount > 0)
            {
                this.key++;
                lighting.AddRectangle(rectangle[0], rectangle[1], rectangle[2], rectangle[3], key, objCode, this.model);
                return this.key;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Flat-color triangle, using the same key and lighting rules as the other Add methods.
        /// </summary>
        public int AddTriangle(UVVertex[] triangle, Color color, BlendMethod blend, int objCode, float weight)
        {
            ScanlineRenderingObject obj = new ScanlineRenderingObject(width, height, color, blend, objCode, weight);
            if (obj.SetTriangle(triangle, model, world))
            {
                this.key++;
                obj.Interpolation = this.interpolation;
                obj.SupreSampling = this.superSample;
                obj.KeyCode = key;
                if (lighting.LightCount > 0)
                {
                    lighting.AddTriangle(triangle[0], triangle[1], triangle[2], key, objCode, this.model);
                    obj.Lighting = lighting;
                }
                this.ro.Add(key, obj);
                return this.key;
            }
            else if (lighting.LightCount > 0)
            {
                this.key++;
                lighting.AddTriangle(triangle[0], triangle[1], triangle[2], key, objCode, this.model);
                return this.key;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Checks only the object dictionary. Keys issued only to the lighting report false.
        /// </summary>
        public bool Contains(int index)
        {
            return this.ro.ContainsKey(index);
        }

        /// <summary>
        /// A key absent from both the dictionary and the lighting is ignored without error.
        /// </summary>
        public void SetTexture(int index, NBitmap texture)
        {
            if (ro.ContainsKey(index))
            {
                ro[index].SetTexture(texture);
            }
            // The lighting copy of the image is updated only when ApplyImageLighting is on.
            if (this.applyImageLighting && lighting.Contains(index))
            {
                lighting.SetImage(index, texture);
            }
        }

        /// <summary>
        /// Forwards to the lighting for any key, including keys held only by the lighting.
        /// </summary>
        public void SetLightProperty(int index, bool dropShadow, bool acceptShadow, bool acceptLight, float lightTransmission, float weight)
        {
            lighting.SetLightProperty(index, dropShadow, acceptShadow, acceptLight, lightTransmission, weight);
        }

        /// <summary>
        /// Removing a key absent from the dictionary is harmless, since Dictionary.Remove just
        /// returns false.
        /// </summary>
        public void Remove(int index)
        {
            this.ro.Remove(index);
            lighting.Remove(index);
        }

        /// <summary>
        /// Does nothing when no objects are stored. Lights alone produce no output.
        /// </summary>
        public void Rasterize()
        {
            if (this.ro.Count > 0)
            {
                // Snapshots the values into an array, so the row passes see a fixed order and
                // count.
                var ra = new ScanlineRenderingObject[this.ro.Count];
                this.ro.Values.CopyTo(ra, 0);
                bool blured = false;
                // One object with a code above -1 is enough to send the whole frame through the
                // blurred paths.
                for (int i = 0; i < ra.Length; i++)
                {
                    if (ra[i].ObjectCode > -1)
                    {
                        blured = true;
                        break;
                    }
                }
                if (blured)
                {
                    // Grouped objects with weight at or below 0 are dropped, so they add no sample
                    // to any group. Ungrouped objects are always kept.
                    List<ScanlineRenderingObject> list = new List<ScanlineRenderingObject>(ra);
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].ObjectCode > -1 && list[i].Weight <= 0)
                        {
                            list.RemoveAt(i);
                            // Steps back after RemoveAt so the element that shifted into slot i is
                            // still tested.
                            i--;
                        }
                    }
                    ra = list.ToArray();
                    if (clipped)
                    {
                        // The threaded paths are chosen only when Parallel reports that
                        // multithreading is possible.
                        if (Parallel.CanMultiThreading)
                        {
                            ClippedRasterizeBluredMT(ra);
                        }
                        else
                        {
                            ClippedRasterizeBluredST(ra);
                        }
                    }
                    else
                    {
                        if (Parallel.CanMultiThreading)
                        {
                            RasterizeBluredMT(ra);
                        }
                        else
                        {
                            RasterizeBluredST(ra);
                        }
                    }
                }
                else
                {
                    if (clipped)
                    {
                        if (Parallel.CanMultiThreading)
                        {
                            ClippedRasterizeMT(ra);
                        }
                        else
                        {
                            ClippedRasterizeST(ra);
                        }
                    }
                    else
                    {
                        if (Parallel.CanMultiThreading)
                        {
                            RasterizeMT(ra);
                        }
                        else
                        {
                            RasterizeST(ra);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws only triangle edges, not filled pixels. Objects held only by the lighting are not
        /// drawn.
        /// </summary>
        public void DrawWireFlame(ColorPenBase pen)
        {
            var ra = new ScanlineRenderingObject[this.ro.Count];
            this.ro.Values.CopyTo(ra, 0);
            for (int i = 0; i < ra.Length; i++)
            {
                Triangle[] ptria = ra[i].GetTriangles();
                for (int t = 0; t < ptria.Length; t++)
                {
                    // Vertex coordinates are scaled by half the canvas size. Example: on a
                    // 640-wide canvas, X = 1 maps to 320 and X = 0.5 maps to 160.
                    PointF p1 = new PointF((float)(ptria[t].Vertex1.X * width * 0.5), (float)(ptria[t].Vertex1.Y * height * 0.5));
                    PointF p2 = new PointF((float)(ptria[t].Vertex2.X * width * 0.5), (float)(ptria[t].Vertex2.Y * height * 0.5));
                    PointF p3 = new PointF((float)(ptria[t].Vertex3.X * width * 0.5), (float)(ptria[t].Vertex3.Y * height * 0.5));
                    // Each edge is drawn through Util.DrawLine against the current clip, so the
                    // wire frame respects Clip as the filled paths do.
                    Util.DrawLine(this.image, this.clip, p1, p2, pen);
                    Util.DrawLine(this.image, this.clip, p2, p3, pen);
                    Util.DrawLine(this.image, this.clip, p3, p1, pen);
                }
            }
        }

        #region non-blured rastrize methods
        
        /// <summary>
        /// Full-canvas single-threaded pass. ys is the byte offset of the current pixel, advancing
        /// 4 bytes per pixel across rows.
        /// </summary>
        private void RasterizeST(ScanlineRenderingObject[] ra)
        {
            byte[] s = this.image.GetData();
            for (int y = 0, ys = 0; y < this.height; y++)
            {
                // Gathers, for this row, one enumerator per object that covers the row.
                List<IEnumerator<RenderingPixel>> e = new List<IEnumerator<RenderingPixel>>(this.ro.Count);
                for (int i = 0; i < ra.Length; i++)
                {
                    IEnumerable<RenderingPixel> res = null;
                    // Objects whose TryGetRenderingLine returns false for row y add no enumerator
                    // and are skipped for the whole row.
                    if (ra[i].TryGetRenderingLine(y, out res))
                    {
                        e.Add(res.GetEnumerator());
                    }
                }
                if (e.Count > 0)
                {
                    RenderingPixel[] rp = new RenderingPixel[e.Count];
                    for (int x = 0; x < this.width; x++)
                    {
                        int count = 0;
                        for (int p = 0; p < rp.Length; p++)
                        {
                            // Each enumerator is advanced exactly once per column, so its Current
                            // belongs to column x. A line must therefore yield one entry per
                            // column, with NullPixel where it does not cover.
                            e[p].MoveNext();
                            RenderingPixel res = e[p].Current;
                            // Uncovered entries are dropped, so rp[0..count) holds only the real
                            // samples at this pixel.
                            if (res != ScanlineRenderingObject.NullPixel)
                            {
                                rp[count] = res;
                                count++;
                            }
                        }
                        // Insertion Sort
                        for (int i = 1; i < count; i++)
                        {
                            // Orders samples by descending Depth. Because the comparison is
                            // strict, equal depths keep enumerator order. Example: depths 0.2,
                            // 0.7, 0.5 become 0.7, 0.2, 0.5 after i = 1 and 0.7, 0.5, 0.2 after i
                            // = 2.
                            int j = i;
                            RenderingPixel tmp = rp[i];
                            while (j > 0 && tmp.Depth > rp[j - 1].Depth)
                            {
                                rp[j] = rp[j - 1];
                                j--;
                            }
                            rp[j] = tmp;
                        }
                        // Blends from largest depth to smallest, so each later sample is
                        // composited over the earlier ones at the same byte offset.
                        for (int p = 0; p < count; p++)
                        {
                            rp[p].Blend(s, ys);
                        }
                        // Advances one 4-byte pixel even when count is 0, keeping ys aligned with
                        // x.
                        ys += 4;
                    }
                    // The enumerators of this row are released before the next row builds new
                    // ones.
                    for (int i = 0; i < e.Count; i++)
                    {
                        e[i].Dispose();
                    }
                }
                else
                {
                    // An empty row still has to move ys past it. Example: width 640 skips 2560
                    // bytes.
                    ys += (this.width << 2);
                }
            }
        }

        /// <summary>
        /// Threaded version of RasterizeST. Each row computes its own byte offset, so no running
        /// counter is shared between rows.
        /// </summary>
        private void RasterizeMT(ScanlineRenderingObject[] ra)
        {
            byte[] data = this.image.GetData();
            object sync = new object();
            // Rows run in parallel and each writes only its own byte range, h*width*4 up to
            // (h+1)*width*4, so rows never overlap.
            Parallel.For(0, this.height, (h) =>
            {
                List<IEnumerator<RenderingPixel>> en = new List<IEnumerator<RenderingPixel>>(this.ro.Count);
                // Calls to TryGetRenderingLine from different rows are serialized by this lock.
                // Enumerating the returned lines happens outside it.
                lock (sync)
                {
                    for (int i = 0; i < ra.Length; i++)
                    {
                        IEnumerable<RenderingPixel> res = null;
                        if (ra[i].TryGetRenderingLine(h, out res))
                        {
                            en.Add(res.GetEnumerator());
                        }
                    }
                }
                // An empty row needs no else branch here, because the offset is derived from h.
                if (en.Count > 0)
                {
                    RenderingPixel[] rp = new RenderingPixel[en.Count];
                    // Shift binds looser than multiply, so this is (h*width)<<2. Example: h = 2
                    // and width 640 give 5120.
                    for (int x = 0, xd = h * width << 2; x < this.width; x++)
                    {
                        int count = 0;
                        for (int p = 0; p < rp.Length; p++)
                        {
                            en[p].MoveNext();
                            RenderingPixel res = en[p].Current;
                            if (res != ScanlineRenderingObject.NullPixel)
                            {
                                rp[count] = res;
                                count++;
                            }
                        }
                        // Insertion Sort
                        for (int i = 1; i < count; i++)
                        {
                            int j = i;
                            RenderingPixel tmp = rp[i];
                            while (j > 0 && tmp.Depth > rp[j - 1].Depth)
                            {
                                rp[j] = rp[j - 1];
                                j--;
                            }
                            rp[j] = tmp;
                        }
                        for (int p = 0; p < count; p++)
                        {
                            rp[p].Blend(data, xd);
                        }
                        xd += 4;
                    }
                    for (int i = 0; i < en.Count; i++)
                    {
                        en[i].Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// Same per-pixel steps as RasterizeST, but only the rows and columns inside the clip are
        /// visited. Pixels outside the clip are left as they are.
        /// </summary>
        private void ClippedRasterizeST(ScanlineRenderingObject[] ra)
        {
            int bottom = clip.Bottom;
            int left = clip.Left;
            int right = clip.Right;
            byte[] s = this.image.GetData();
            // Rows run from clip.Top up to, but not including, clip.Bottom.
            for (int y = this.clip.Top; y < bottom; y++)
            {
                List<IEnumerator<RenderingPixel>> e = new List<IEnumerator<RenderingPixel>>(this.ro.Count);
                for (int i = 0; i < ra.Length; i++)
                {
                    IEnumerable<RenderingPixel> res = null;
                    // This overload also takes the clip's left edge, so each enumerator's first
                    // entry is taken for column left rather than column 0.
                    if (ra[i].TryGetRenderingLine(y, left, out res))
                    {
                        e.Add(res.GetEnumerator());
                    }
                }
                if (e.Count > 0)
                {
                    RenderingPixel[] rp = new RenderingPixel[e.Count];
                    // The offset starts at the clip's left edge. Example: y 10, left 5, width 640
                    // give (6400+5)*4 = 25620.
                    for (int x = left, xd = ((y * width) + left) << 2; x < right; x++)
                    {
                        int count = 0;
                        for (int p = 0; p < rp.Length; p++)
                        {
                            e[p].MoveNext();
                            RenderingPixel res = e[p].Current;
                            if (res != ScanlineRenderingObject.NullPixel)
                            {
                                rp[count] = res;
                                count++;
                            }
                        }
                        // Insertion Sort
                        for (int i = 1; i < count; i++)
                        {
                            int j = i;
                            RenderingPixel tmp = rp[i];
                            while (j > 0 && tmp.Depth > rp[j - 1].Depth)
                            {
                                rp[j] = rp[j - 1];
                                j--;
                            }
                            rp[j] = tmp;
                        }
                        for (int p = 0; p < count; p++)
                        {
                            rp[p].Blend(s, xd);
                        }
                        xd += 4;
                    }
                    for (int i = 0; i < e.Count; i++)
                    {
                        e[i].Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Threaded clipped pass. It combines the per-row offset of RasterizeMT with the column
        /// window of ClippedRasterizeST.
        /// </summary>
        private void ClippedRasterizeMT(ScanlineRenderingObject[] ra)
        {
            int left = clip.Left;
            int right = clip.Right;
            byte[] data = this.image.GetData();
            object sync = new object();
            // Only rows inside the clip are scheduled. Each row writes only between its left and
            // right offsets.
            Parallel.For(clip.Top, clip.Bottom, (h) =>
            {
                List<IEnumerator<RenderingPixel>> en = new List<IEnumerator<RenderingPixel>>(this.ro.Count);
                lock (sync)
                {
                    for (int i = 0; i < ra.Length; i++)
                    {
                        IEnumerable<RenderingPixel> res = null;
                        // Line fetches stay under the shared lock, as in RasterizeMT.
                        if (ra[i].TryGetRenderingLine(h, left, out res))
                        {
                            en.Add(res.GetEnumerator());
                        }
                    }
                }
                if (en.Count > 0)
                {
                    RenderingPixel[] rp = new RenderingPixel[en.Count];
                    for (int x = left, xd = ((h * width) + left) << 2; x < right; x++)
                    {
                        int count = 0;
                        for (int p = 0; p < rp.Length; p++)
                        {
                            en[p].MoveNext();
                            RenderingPixel res = en[p].Current;
                            if (res != ScanlineRenderingObject.NullPixel)
                            {
                                rp[count] = res;
                                count++;
                            }
                        }
                        // Insertion Sort
                        for (int i = 1; i < count; i++)
                        {
                            int j = i;
                            RenderingPixel tmp = rp[i];
                            while (j > 0 && tmp.Depth > rp[j - 1].Depth)
                            {
                                rp[j] = rp[j - 1];
                                j--;
                            }
                            rp[j] = tmp;
                        }
                        for (int p = 0; p < count; p++)
                        {
                            rp[p].Blend(data, xd);
                        }
                        xd += 4;
                    }
                    for (int i = 0; i < en.Count; i++)
                    {
                        en[i].Dispose();
                    }
                }
            });
        }

        #endregion

        #region blured rastrize methods

        /// <summary>
        /// Full-canvas single-threaded pass that also averages samples of grouped objects. A run of
        /// depth-adjacent samples with the same code above -1 is merged into one weighted pixel
        /// before blending.
        /// </summary>
        private void RasterizeBluredST(ScanlineRenderingObject[] ra)
        {
            // Orders objects by code first. After the stable depth sort at each pixel, equal-depth
            // samples then stay grouped by code, which keeps runs together.
            Array.Sort(ra, (x, y) => x.ObjectCode.CompareTo(y.ObjectCode));
            byte[] s = this.image.GetData();
            for (int y = 0, ys = 0; y < this.height; y++)
            {
                List<IEnumerator<RenderingPixel>> e = new List<IEnumerator<RenderingPixel>>(this.ro.Count);
                for (int i = 0; i < ra.Length; i++)
                {
                    IEnumerable<RenderingPixel> res = null;
                    if (ra[i].TryGetRenderingLine(y, out res))
                    {
                        e.Add(res.GetEnumerator());
                    }
                }
                if (e.Count > 0)
                {
                    RenderingPixel[] rp = new RenderingPixel[e.Count];
                    for (int x = 0; x < this.width; x++)
                    {
                        int count = 0;
                        for (int p = 0; p < rp.Length; p++)
                        {
                            e[p].MoveNext();
                            RenderingPixel res = e[p].Current;
                            if (res != ScanlineRenderingObject.NullPixel)
                            {
                                rp[count] = res;
                                count++;
                            }
                        }
                        // Insertion Sort
                        for (int i = 1; i < count; i++)
                        {
                            int j = i;
                            RenderingPixel tmp = rp[i];
                            while (j > 0 && tmp.Depth > rp[j - 1].Depth)
                            {
                                rp[j] = rp[j - 1];
                                j--;
                            }
                            rp[j] = tmp;
                        }
                        // oc is the code of the run being gathered, with -1 meaning none. w and
                        // the s sums hold the run's total weight and weight-scaled channels, and
                        // bm is the run's blend method.
                        int oc = -1;
                        float w = 0, sa = 0, sr = 0, sg = 0, sb = 0;
                        BlendMethod bm = null;
                        for (int p = 0; p < count; p++)
                        {
                            RenderingPixel rendp = rp[p];
                            // An ungrouped sample ends any open run. The run is blended first, so
                            // this sample lands on top of it.
                            if (rendp.ObjectCode == -1)
                            {
                                if (oc != -1)
                                {
                                    bm(s, Util.RoundToEvenByte(sr / w), Util.RoundToEvenByte(sg / w), Util.RoundToEvenByte(sb / w), Util.RoundToEvenByte(sa / this.frameSample), ys);
                                }
                                oc = -1;
                                rendp.Blend(s, ys);
                            }
                            else
                            {
                                // A new code starts a new run, after flushing the previous one.
                                // The same code separated by another code in depth order forms a
                                // separate run.
                                if (oc != rendp.ObjectCode)
                                {
                                    if (oc != -1)
                                    {
                                        bm(s, Util.RoundToEvenByte(sr / w), Util.RoundToEvenByte(sg / w), Util.RoundToEvenByte(sb / w), Util.RoundToEvenByte(sa / this.frameSample), ys);
                                    }
                                    oc = rendp.ObjectCode;
                                    w = rendp.Weight;
                                    // The blend method of a run comes from its first sample in
                                    // depth order.
                                    bm = rendp.BlendMethod;
                                    sa = rendp.A * rendp.Weight;
                                    sr = rendp.R * rendp.Weight;
                                    sg = rendp.G * rendp.Weight;
                                    sb = rendp.B * rendp.Weight;
                                }
                                else
                                {
                                    // Example: two samples of one code with weights 1 and 1, R 200
                                    // and 100, and A 255 and 155, with FrameSample 2. This gives w
                                    // 2 and sr 300, so R is 150; sa is 410, so A is 205.
                                    w += rendp.Weight;
                                    sa += rendp.A * rendp.Weight;
                                    sr += rendp.R * rendp.Weight;
                                    sg += rendp.G * rendp.Weight;
                                    sb += rendp.B * rendp.Weight;
                                }
                            }
                        }
                        // Flushes the last open run. Alpha is divided by FrameSample rather than
                        // by w, so a group present in fewer samples than FrameSample gets lower
                        // alpha.
                        if (oc != -1)
                        {
                            bm(s, Util.RoundToEvenByte(sr / w), Util.RoundToEvenByte(sg / w), Util.RoundToEvenByte(sb / w), Util.RoundToEvenByte(sa / this.frameSample), ys);
                        }
                        ys += 4;
                    }
                    for (int i = 0; i < e.Count; i++)
                    {
                        e[i].Dispose();
                    }
                }
                else
                {
                    ys += (this.width << 2);
                }
            }
        }

        /// <summary>
        /// Threaded version of RasterizeBluredST. It uses the per-row offset and the locked line
        /// fetch of RasterizeMT.
        /// </summary>
        private void RasterizeBluredMT(ScanlineRenderingObject[] ra)
        {
            // The sort runs once before the parallel loop, so every row reads the same object
            // order.
            Array.Sort(ra, (x, y) => x.ObjectCode.CompareTo(y.ObjectCode));
            byte[] data = this.image.GetData();
            object sync = new object();
            Parallel.For(0, this.height, (h) =>
            {
                List<IEnumerator<RenderingPixel>> en = new List<IEnumerator<RenderingPixel>>(this.ro.Count);
                lock (sync)
                {
                    for (int i = 0; i < ra.Length; i++)
                    {
                        IEnumerable<RenderingPixel> res = null;
                        if (ra[i].TryGetRenderingLine(h, out res))
                        {
                            en.Add(res.GetEnumerator());
                        }
                    }
                }
                if (en.Count > 0)
                {
                    RenderingPixel[] rp = new RenderingPixel[en.Count];
                    for (int x = 0, xd = h * this.width << 2; x < this.width; x++)
                    {
                        int count = 0;
                        for (int p = 0; p < rp.Length; p++)
                        {
                            en[p].MoveNext();
                            RenderingPixel res = en[p].Current;
                            if (res != ScanlineRenderingObject.NullPixel)
                            {
                                rp[count] = res;
                                count++;
                            }
                        }
                        // Insertion Sort
                        for (int i = 1; i < count; i++)
                        {
                            int j = i;
                            RenderingPixel tmp = rp[i];
                            while (j > 0 && tmp.Depth > rp[j - 1].Depth)
                            {
                                rp[j] = rp[j - 1];
                                j--;
                            }
                            rp[j] = tmp;
                        }
                        int oc = -1;
                        float w = 0, sa = 0, sr = 0, sg = 0, sb = 0;
                        BlendMethod bm = null;
                        for (int p = 0; p < count; p++)
                        {
                            RenderingPixel rendp = rp[p];
                            if (rendp.ObjectCode == -1)
                            {
                                if (oc != -1)
                                {
                                    bm(data, Util.RoundToEvenByte(sr / w), Util.RoundToEvenByte(sg / w), Util.RoundToEvenByte(sb / w), Util.RoundToEvenByte(sa / this.frameSample), xd);
                                }
                                oc = -1;
                                rendp.Blend(data, xd);
                            }
                            else
                            {
                                if (oc != rendp.ObjectCode)
                                {
                                    if (oc != -1)
                                    {
                                        bm(data, Util.RoundToEvenByte(sr / w), Util.RoundToEvenByte(sg / w), Util.RoundToEvenByte(sb / w), Util.RoundToEvenByte(sa / this.frameSample), xd);
                                    }
                                    oc = rendp.ObjectCode;
                                    w = rendp.Weight;
                                    bm = rendp.BlendMethod;
                                    sa = rendp.A * rendp.Weight;
                                    sr = rendp.R * rendp.Weight;
                                    sg = rendp.G * rendp.Weight;
                                    sb = rendp.B * rendp.Weight;
                                }
                                else
                                {
                                    w += rendp.Weight;
                                    sa += rendp.A * rendp.Weight;
                                    sr += rendp.R * rendp.Weight;
                                    sg += rendp.G * rendp.Weight;
                                    sb += rendp.B * rendp.Weight;
                                }
                            }
                        }
                        if (oc != -1)
                        {
                            bm(data, Util.RoundToEvenByte(sr / w), Util.RoundToEvenByte(sg / w), Util.RoundToEvenByte(sb / w), Util.RoundToEvenByte(sa / this.frameSample), xd);
                        }
                        xd += 4;
                    }
                    for (int i = 0; i < en.Count; i++)
                    {
                        en[i].Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// Single-threaded blurred pass limited to the clip, with the run merging of
        /// RasterizeBluredST and the column window of ClippedRasterizeST.
        /// </summary>
        private void ClippedRasterizeBluredST(ScanlineRenderingObject[] ra)
        {
            Array.Sort(ra, (x, y) => x.ObjectCode.CompareTo(y.ObjectCode));
            int bottom = clip.Bottom;
            int left = clip.Left;
            int right = clip.Right;
            byte[] s = this.image.GetData();
            for (int y = clip.Top; y < bottom; y++)
            {
                List<IEnumerator<RenderingPixel>> e = new List<IEnumerator<RenderingPixel>>(this.ro.Count);
                for (int i = 0; i < ra.Length; i++)
                {
                    IEnumerable<RenderingPixel> res = null;
                    if (ra[i].TryGetRenderingLine(y, left, out res))
                    {
                        e.Add(res.GetEnumerator());
                    }
                }
                if (e.Count > 0)
                {
                    RenderingPixel[] rp = new RenderingPixel[e.Count];
                    // Both the offset and the enumerators start at the clip's left edge, as in
                    // ClippedRasterizeST.
                    for (int x = left, xd = ((y * width) + left) << 2; x < right; x++)
                    {
                        int count = 0;
                        for (int p = 0; p < rp.Length; p++)
                        {
                            e[p].MoveNext();
                            RenderingPixel res = e[p].Current;
                            if (res != ScanlineRenderingObject.NullPixel)
                            {
                                rp[count] = res;
                                count++;
                            }
                        }
                        // Insertion Sort
                        for (int i = 1; i < count; i++)
                        {
                            int j = i;
                            RenderingPixel tmp = rp[i];
                            while (j > 0 && tmp.Depth > rp[j - 1].Depth)
                            {
                                rp[j] = rp[j - 1];
                                j--;
                            }
                            rp[j] = tmp;
                        }
                        int oc = -1;
                        float w = 0, sa = 0, sr = 0, sg = 0, sb = 0;
                        BlendMethod bm = null;
                        for (int p = 0; p < count; p++)
                        {
                            RenderingPixel rendp = rp[p];
                            if (rendp.ObjectCode == -1)
                            {
                                if (oc != -1)
                                {
                                    bm(s, Util.RoundToEvenByte(sr / w), Util.RoundToEvenByte(sg / w), Util.RoundToEvenByte(sb / w), Util.RoundToEvenByte(sa / this.frameSample), xd);
                                }
                                oc = -1;
                                rendp.Blend(s, xd);
                            }
                            else
                            {
                                if (oc != rendp.ObjectCode)
                                {
                                    if (oc != -1)
                                    {
                                        bm(s, Util.RoundToEvenByte(sr / w), Util.RoundToEvenByte(sg / w), Util.RoundToEvenByte(sb / w), Util.RoundToEvenByte(sa / this.frameSample), xd);
                                    }
                                    oc = rendp.ObjectCode;
                                    w = rendp.Weight;
                                    bm = rendp.BlendMethod;
                                    sa = rendp.A * rendp.Weight;
                                    sr = rendp.R * rendp.Weight;
                                    sg = rendp.G * rendp.Weight;
                                    sb = rendp.B * rendp.Weight;
                                }
                                else
                                {
                                    w += rendp.Weight;
                                    sa += rendp.A * rendp.Weight;
                                    sr += rendp.R * rendp.Weight;
                                    sg += rendp.G * rendp.Weight;
                                    sb += rendp.B * rendp.Weight;
                                }
                            }
                        }
                        if (oc != -1)
                        {
                            bm(s, Util.RoundToEvenByte(sr / w), Util.RoundToEvenByte(sg / w), Util.RoundToEvenByte(sb / w), Util.RoundToEvenByte(sa / this.frameSample), xd);
                        }
                        xd += 4;
                    }
                    for (int i = 0; i < e.Count; i++)
                    {
                        e[i].Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Threaded blurred pass limited to the clip. Rows inside the clip run in parallel, with
        /// line fetches under the shared lock.
        /// </summary>
        private void ClippedRasterizeBluredMT(ScanlineRenderingObject[] ra)
        {
            Array.Sort(ra, (x, y) => x.ObjectCode.CompareTo(y.ObjectCode));
            int left = clip.Left;
            int right = clip.Right;
            byte[] data = this.image.GetData();
            object sync = new object();
            Parallel.For(clip.Top, clip.Bottom, (h) =>
            {
                List<IEnumerator<RenderingPixel>> en = new List<IEnumerator<RenderingPixel>>(this.ro.Count);
                lock (sync)
                {
                    for (int i = 0; i < ra.Length; i++)
                    {
                        IEnumerable<RenderingPixel> res = null;
                        if (ra[i].TryGetRenderingLine(h, left, out res))
                        {
                            en.Add(res.GetEnumerator());
                        }
                    }
                }
                if (en.Count > 0)
                {
                    RenderingPixel[] rp = new RenderingPixel[en.Count];
                    for (int x = left, xd = ((h * width) + left) << 2; x < right; x++)
                    {
                        int count = 0;
                        for (int p = 0; p < rp.Length; p++)
                        {
                            en[p].MoveNext();
                            RenderingPixel res = en[p].Current;
                            if (res != ScanlineRenderingObject.NullPixel)
                            {
                                rp[count] = res;
                                count++;
                            }
                        }
                        // Insertion Sort
                        for (int i = 1; i < count; i++)
                        {
                            int j = i;
                            RenderingPixel tmp = rp[i];
                            while (j > 0 && tmp.Depth > rp[j - 1].Depth)
                            {
                                rp[j] = rp[j - 1];
                                j--;
                            }
                            rp[j] = tmp;
                        }
                        int oc = -1;
                        float w = 0, sa = 0, sr = 0, sg = 0, sb = 0;
                        BlendMethod bm = null;
                        for (int p = 0; p < count; p++)
                        {
                            RenderingPixel rendp = rp[p];
                            if (rendp.ObjectCode == -1)
                            {
                                if (oc != -1)
                                {
                                    bm(data, Util.RoundToEvenByte(sr / w), Util.RoundToEvenByte(sg / w), Util.RoundToEvenByte(sb / w), Util.RoundToEvenByte(sa / this.frameSample), xd);
                                }
                                oc = -1;
                                rendp.Blend(data, xd);
                            }
                            else
                            {
                                if (oc != rendp.ObjectCode)
                                {
                                    if (oc != -1)
                                    {
                                        bm(data, Util.RoundToEvenByte(sr / w), Util.RoundToEvenByte(sg / w), Util.RoundToEvenByte(sb / w), Util.RoundToEvenByte(sa / this.frameSample), xd);
                                    }
                                    oc = rendp.ObjectCode;
                                    w = rendp.Weight;
                                    bm = rendp.BlendMethod;
                                    sa = rendp.A * rendp.Weight;
                                    sr = rendp.R * rendp.Weight;
                                    sg = rendp.G * rendp.Weight;
                                    sb = rendp.B * rendp.Weight;
                                }
                                else
                                {
                                    w += rendp.Weight;
                                    sa += rendp.A * rendp.Weight;
                                    sr += rendp.R * rendp.Weight;
                                    sg += rendp.G * rendp.Weight;
                                    sb += rendp.B * rendp.Weight;
                                }
                            }
                        }
                        if (oc != -1)
                        {
                            bm(data, Util.RoundToEvenByte(sr / w), Util.RoundToEvenByte(sg / w), Util.RoundToEvenByte(sb / w), Util.RoundToEvenByte(sa / this.frameSample), xd);
                        }
                        xd += 4;
                    }
                    for (int i = 0; i < en.Count; i++)
                    {
                        en[i].Dispose();
                    }
                }
            });
        }

        #endregion
    }
}
