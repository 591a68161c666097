/*
 * Applies a defocus-style blur to a video frame using iris-shaped bitmaps whose radius depends on
 * a depth map taken from another layer of the composition. ProcessingImage fetches that layer's
 * frame and resizes or centres it to the image's size. It then writes the chosen depth channel
 * into the map's alpha byte for the region of interest. Next it builds iris bitmaps per depth
 * level through CreateIrisImage, which draws unit polygons from the static vertex tables using the
 * path and matrix held in instance fields. Image, map and irises then go to Blur.LensBlur.
 * Initialize must run first, since it sets the layer and the drawing objects that later calls use.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;

using NiVE2.Drawing;

using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;

using NiVE2.PresetPlugin.Utils;
using System.Windows.Forms;

namespace NiVE2.PresetPlugin.Effect {
    /// <summary>
    /// Video-only effect that keeps the layer it was initialized with plus a reusable GraphicsPath
    /// and Matrix, so CreateIrisImage calls on one instance share that drawing state and must not
    /// overlap.
    /// </summary>
    [NiVE2.Plugin.Utils.UseLayer]
    public class LensBlur : EffectBase {
        /// <summary>
        /// Vertex tables for regular polygons with 3 to 8 corners, each lying on the unit circle;
        /// filled once by the static constructor and only read afterwards.
        /// </summary>
        private static readonly PointF[] TrianglePoint, RectanglePoint, PentagonPoint, HexagonPoint, HeptagonPoint, OctagonPoint;

        /// <summary>
        /// Places vertex i of an n-gon at angle i·2π/n, so every shape is centred on the origin and
        /// starts at (1, 0); the square, for example, gets (1,0), (0,1), (−1,0), (0,−1) up to float
        /// rounding.
        /// </summary>
        static LensBlur() {
            TrianglePoint = new PointF[3];
            RectanglePoint = new PointF[4];
            PentagonPoint = new PointF[5];
            HexagonPoint = new PointF[6];
            HeptagonPoint = new PointF[7];
            OctagonPoint = new PointF[8];

            double c = 2 * Math.PI / TrianglePoint.Length;
            for (int i = 0; i < TrianglePoint.Length; i++) {
                TrianglePoint[i] = new PointF((float)Math.Cos(c * i), (float)Math.Sin(c * i));
            }
            c = 2 * Math.PI / RectanglePoint.Length;
            for (int i = 0; i < RectanglePoint.Length; i++) {
                RectanglePoint[i] = new PointF((float)Math.Cos(c * i), (float)Math.Sin(c * i));
            }
            c = 2 * Math.PI / PentagonPoint.Length;
            for (int i = 0; i < PentagonPoint.Length; i++) {
                PentagonPoint[i] = new PointF((float)Math.Cos(c * i), (float)Math.Sin(c * i));
            }
            c = 2 * Math.PI / HexagonPoint.Length;
            for (int i = 0; i < HexagonPoint.Length; i++) {
                HexagonPoint[i] = new PointF((float)Math.Cos(c * i), (float)Math.Sin(c * i));
            }
            c = 2 * Math.PI / HeptagonPoint.Length;
            for (int i = 0; i < HeptagonPoint.Length; i++) {
                HeptagonPoint[i] = new PointF((float)Math.Cos(c * i), (float)Math.Sin(c * i));
            }
            c = 2 * Math.PI / OctagonPoint.Length;
            for (int i = 0; i < OctagonPoint.Length; i++) {
                OctagonPoint[i] = new PointF((float)Math.Cos(c * i), (float)Math.Sin(c * i));
            }
        }


        public override String PluginName { get { return "ブラー(レンズ)"; } }
        public override String Author { get { return "taro"; } }
        public override String InfoLink { get { return ""; } }
        public override String Description { get { return "イメージにピンぼけのような効果を適用します。"; } }
        public override String Category { get { return "ブラー"; } }

        public override bool IsAudioEffect { get { return false; } }
        public override bool IsVideoEffect { get { return true; } }

        /// <summary>
        /// Layer set in Initialize; used to reach the composition for the depth map layer and to
        /// convert this layer's time to world time.
        /// </summary>
        private ILayer l;
        /// <summary>
        /// Scratch path and transform reused by every CreateIrisImage call, created in Initialize
        /// and released in Dispose.
        /// </summary>
        private GraphicsPath path;
        private Matrix matrix;

        public override void Initialize(ILayer layer) {
            l = layer;

            path = new GraphicsPath();
            matrix = new Matrix();
        }

        public override Object SaveInnerData() {
            return null;
        }

        public override void LoadInnerData(Object data) {
        }

        /// <summary>
        /// The property names here are the keys ProcessingImage reads, and the option order of the
        /// channel and iris shape lists is what its switch indices rely on.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty() {
            return new PropertyBase[] {
                new LayerSelectableProperty("深度マップレイヤー"),
                new SelectableProperty("深度マップチャンネル", 2, new String[] { "なし", "アルファ", "ルミナンス", "赤", "緑", "青" }),
                new SelectableProperty("レイヤーサイズが異なる場合", 0, new String[] { "フィットさせる", "中心に合わせる" }),
                new BooleanProperty("深度マップを反転", false),
                new NumberProperty("ブラーの焦点距離", 0, 255, 0),
                new SelectableProperty("アイリスの形状", 3, new String[] { "三角形", "四角形", "五角形", "六角形", "七角形", "八角形", "円" }),
                new NumberProperty("アイリスの半径", 5, 100, 0),
                new RadianProperty("アイリスの回転", 0, 0),
                new NumberProperty("基数", 1.1, 1.2, 1.01)
            };
        }

        /// <summary>
        /// Each control binds by name to a property from GetDefaultProperty; the layer picker needs
        /// l.Composition, so Initialize must have run.
        /// </summary>
        public override PropertyEditControlBase[] GetControl() {
            return new PropertyEditControlBase[] {
                new LayerSelectablePropertyEditControl("深度マップレイヤー", l.Composition, true, false, true, false),
                new SelectablePropertyEditControl("深度マップチャンネル"),
                new SelectablePropertyEditControl("レイヤーサイズが異なる場合"),
                new BooleanPropertyEditControl("深度マップを反転"),
                new NumberPropertyEditControl("ブラーの焦点距離", 0.1, NumberPropertyEditControlType.Double),
                new SelectablePropertyEditControl("アイリスの形状"),
                new NumberPropertyEditControl("アイリスの半径", 1, NumberPropertyEditControlType.Double),
                new RadianPropertyEditControl("アイリスの回転"),
                new NumberPropertyEditControl("基数", 0.01, NumberPropertyEditControlType.Double)
            };
        }

        /// <summary>
        /// Returns the region unchanged, so no extra margin is requested around it for the blur.
        /// </summary>
        public override Roi CheckRoi(Roi roi, NiVE2.Utils.ReadOnlyDictionary<String, PropertyBase> property, double time) {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, NiVE2.Utils.ReadOnlyDictionary<String, PropertyBase> property, Roi roi, double time) {
            // A zero or negative iris radius skips all work and returns the image as it came in.
            float size = ((NumberProperty)property["アイリスの半径"]).SingleValue;

            if (size > 0) {
                int mapIndex = ((LayerSelectableProperty)property["深度マップレイヤー"]).ItemCode;
                float f = ((NumberProperty)property["ブラーの焦点距離"]).SingleValue;

                // The depth layer's frame is taken at the world time matching this layer's local
                // time; a null result means there is no map, which the code below handles
                // separately.
                NBitmap map = Util.GetSourceImage(l.Composition, mapIndex, l.ToWorldTime(time));

                if (map != null) {
                    // When sizes differ the map is redrawn into a new bitmap of the image's size,
                    // so later indexing with the image's width stays inside the map buffer.
                    if (map.Width != image.Width || map.Height != image.Height) {
                        CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                        NBitmap n = new NBitmap(image.Width, image.Height);
                        CacheManager.Manager.AddWeakCache(n, n.DataSize);
                        NiVE2.Drawing.Drawing2D.BlendableGraphics dgra = new NiVE2.Drawing.Drawing2D.BlendableGraphics(n);
                        // Option 0 stretches the map on each axis independently; a 960×540 map on
                        // a 1920×1080 image is scaled by 2 on both axes.
                        if (((SelectableProperty)property["レイヤーサイズが異なる場合"]).Selected == 0) {
                            Matrix3D mat = new Matrix3D();
                            mat.Scale((float)image.Width / map.Width, (float)image.Height / map.Height);
                            dgra.Transform = mat;
                            dgra.DrawImage(map, new PointF());
                        } else {
                            // Otherwise the map keeps its own size with its centre on the image
                            // centre; a larger map gets negative offsets and is cropped.
                            dgra.DrawImage(map, new PointF((image.Width - map.Width) * 0.5f, (image.Height - map.Height) * 0.5f));
                        }
                        // The fetched frame is released once redrawn; from here on map always has
                        // the image's dimensions.
                        map.Dispose();
                        map = n;
                    }

                    // The map's bytes are rewritten in place, four per pixel in B, G, R, A order
                    // as the channel cases read them, so that the alpha byte carries the depth for
                    // the region of interest; pixels outside that region keep their original
                    // alpha.
                    byte[] src = map.GetData();
                    int left = roi.Interest.Left;
                    int top = roi.Interest.Top;
                    int right = roi.Interest.Right;
                    int bottom = roi.Interest.Bottom;
                    int width = image.Width;

                    // Index follows the channel list: 0 none, 1 alpha, 2 luminance, 3 red, 4
                    // green, 5 blue.
                    switch (((SelectableProperty)property["深度マップチャンネル"]).Selected) {
                        // No channel selected: the map's data is left untouched.
                        case 0: break;
                        // Alpha already holds the depth, so only the inverted setting needs a
                        // pass, turning a value of 40 into 215.
                        case 1: {
                            if (((BooleanProperty)property["深度マップを反転"]).Boolean) {
                                unsafe {
                                    // Rows run in parallel; each call writes only the pixels of
                                    // its own row, so no two calls touch the same bytes.
                                    Parallel.For(top, bottom, (h) => {
                                        int x = left;
                                        int si = (h * width + x) * 4 + 3;
                                        while (x < right) {
                                            src[si] = (byte)(255 - src[si]);
                                            ++x;
                                            si += 4;
                                        }
                                    });
                                }
                            }
                        } break;
                        case 2: {
                            if (((BooleanProperty)property["深度マップを反転"]).Boolean) {
                                unsafe {
                                    Parallel.For(top, bottom, (h) => {
                                        int x = left;
                                        int si = (h * width + x) * 4;
                                        while (x < right) {
                                            // Weights 0.114, 0.587 and 0.299 on bytes 0, 1 and 2
                                            // give luminance; inverted, a white pixel stores 255 −
                                            // 255 = 0. RoundToEvenByte turns the float into the
                                            // stored byte.
                                            src[si + 3] = Util.RoundToEvenByte(255f - (src[si] * 0.114478f + src[si + 1] * 0.586611f + src[si + 2] * 0.298912f));
                                            ++x;
                                            si += 4;
                                        }
                                    });
                                }
                            } else {
                                unsafe {
                                    Parallel.For(top, bottom, (h) => {
                                        int x = left;
                                        int si = (h * width + x) * 4;
                                        while (x < right) {
                                            src[si + 3] = Util.RoundToEvenByte(src[si] * 0.114478f + src[si + 1] * 0.586611f + src[si + 2] * 0.298912f);
                                            ++x;
                                            si += 4;
                                        }
                                    });
                                }
                            }
                        } break;
                        // Red is the byte just before alpha, so si − 1 is copied into the alpha
                        // byte, inverted when requested.
                        case 3: {
                            if (((BooleanProperty)property["深度マップを反転"]).Boolean) {
                                unsafe {
                                    Parallel.For(top, bottom, (h) => {
                                        int x = left;
                                        int si = (h * width + x) * 4 + 3;
                                        while (x < right) {
                                            src[si] = (byte)(255 - src[si - 1]);
                                            ++x;
                                            si += 4;
                                        }
                                    });
                                }
                            } else {
                                unsafe {
                                    Parallel.For(top, bottom, (h) => {
                                        int x = left;
                                        int si = (h * width + x) * 4 + 3;
                                        while (x < right) {
                                            src[si] = src[si - 1];
                                            ++x;
                                            si += 4;
                                        }
                                    });
                                }
                            }
                        } break;
                        // Green sits two bytes before alpha, at si − 2.
                        case 4: {
                            if (((BooleanProperty)property["深度マップを反転"]).Boolean) {
                                unsafe {
                                    Parallel.For(top, bottom, (h) => {
                                        int x = left;
                                        int si = (h * width + x) * 4 + 3;
                                        while (x < right) {
                                            src[si] = (byte)(255 - src[si - 2]);
                                            ++x;
                                            si += 4;
                                        }
                                    });
                                }
                            } else {
                                unsafe {
                                    Parallel.For(top, bottom, (h) => {
                                        int x = left;
                                        int si = (h * width + x) * 4 + 3;
                                        while (x < right) {
                                            src[si] = src[si - 2];
                                            ++x;
                                            si += 4;
                                        }
                                    });
                                }
                            }
                        } break;
                        // Blue is three bytes before alpha, the pixel's first byte.
                        case 5: {
                            if (((BooleanProperty)property["深度マップを反転"]).Boolean) {
                                unsafe {
                                    Parallel.For(top, bottom, (h) => {
                                        int x = left;
                                        int si = (h * width + x) * 4 + 3;
                                        while (x < right) {
                                            src[si] = (byte)(255 - src[si - 3]);
                                            ++x;
                                            si += 4;
                                        }
                                    });
                                }
                            } else {
                                unsafe {
                                    Parallel.For(top, bottom, (h) => {
                                        int x = left;
                                        int si = (h * width + x) * 4 + 3;
                                        while (x < right) {
                                            src[si] = src[si - 3];
                                            ++x;
                                            si += 4;
                                        }
                                    });
                                }
                            }
                        } break;
                    }
                }

                // One slot per possible depth byte; slots left null mark levels that get no iris.
                NBitmap[] bm = new NBitmap[256];

                if (map != null) {
                    int p = ((SelectableProperty)property["アイリスの形状"]).Selected;
                    float r = (float)((RadianProperty)property["アイリスの回転"]).Angle;
                    // Radius grows linearly with distance from the focal value: |i − f| · size /
                    // 255. With size 5 and f 0, level 255 gets radius 5, level 51 radius 1, and
                    // level 0 radius 0, which leaves a null slot.
                    float sp = size / 255f;
                    for (int i = 0; i < 256; i++) {
                        bm[i] = CreateIrisImage(p, Util.Abs((i - f)) * sp, r);
                    }
                } else {
                    // Without a depth map only slot 0 is filled, using the full radius.
                    bm[0] = CreateIrisImage(((SelectableProperty)property["アイリスの形状"]).Selected, size, (float)((RadianProperty)property["アイリスの回転"]).Angle);
                }

                // Blurs the image in place over the region of interest; map may be null here, and
                // the base value is passed straight from its property.
                Blur.LensBlur(image, map, roi.Interest, bm, ((NumberProperty)property["基数"]).DoubleValue);

                // The map belongs to this method whether it is the fetched frame or the resized
                // copy, so it is disposed after the blur.
                if (map != null) {
                    map.Dispose();
                }
                // Null slots are skipped when the iris bitmaps are released.
                for (int i = 0; i < bm.Length; i++) {
                    if (bm[i] != null) {
                        bm[i].Dispose();
                    }
                }
            }

            return image;
        }

        /// <summary>
        /// Releases the drawing objects created by Initialize; the null checks cover an instance
        /// that was never initialized.
        /// </summary>
        public override void Dispose() {
            if (path != null) {
                path.Dispose();
            }
            if (matrix != null) {
                matrix.Dispose();
            }
        }


        /// <summary>
        /// Returns a white, antialiased iris of the given radius and rotation on a bitmap of odd
        /// width and height, or null when size is not positive; the caller owns the result.
        /// </summary>
        private NBitmap CreateIrisImage(int type, float size, float angle) {
            if (size > 0) {
                matrix.Reset();
                path.Reset();
                // Path and matrix are shared across calls, so both are cleared first to keep
                // shapes from earlier calls from accumulating.
                path.FillMode = FillMode.Winding;

                // type follows the iris shape list: 0 to 5 are the 3- to 8-gons, 6 is a circle of
                // radius 1 centred on the origin.
                switch (type) {
                    case 0: path.AddPolygon(TrianglePoint); break;
                    case 1: path.AddPolygon(RectanglePoint); break;
                    case 2: path.AddPolygon(PentagonPoint); break;
                    case 3: path.AddPolygon(HexagonPoint); break;
                    case 4: path.AddPolygon(HeptagonPoint); break;
                    case 5: path.AddPolygon(OctagonPoint); break;
                    case 6: path.AddEllipse(-1, -1, 2, 2); break;
                }

                // Scales the unit shape to the requested radius, rotates it, then shifts it by the
                // radius; that last offset is superseded below when the path is moved to its
                // bounding box.
                matrix.Scale(size, size, MatrixOrder.Append);
                matrix.Rotate(angle, MatrixOrder.Append);
                matrix.Translate(size, size, MatrixOrder.Append);
                path.Transform(matrix);

                var rectangle = path.GetBounds();
                // Size is rounded up to whole pixels, at least 1, then forced odd so the bitmap
                // has a centre pixel. A size-5 hexagon with no rotation spans 10 × 8.66, giving 11
                // × 9.
                int width = (int)Util.Max(Util.Ceiling(rectangle.Width), 1);
                int height = (int)Util.Max(Util.Ceiling(rectangle.Height), 1);
                if (width % 2 == 0) {
                    width++;
                }
                if (height % 2 == 0) {
                    height++;
                }

                // Moves the path's bounds to the origin, then adds half the padding so the shape
                // sits centred: for the hexagon above, 0.5 and about 0.17 pixels.
                matrix.Reset();
                matrix.Translate(-rectangle.X, -rectangle.Y, MatrixOrder.Append);
                matrix.Translate((width - rectangle.Width) * 0.5f, (height - rectangle.Height) * 0.5f, MatrixOrder.Append);
                path.Transform(matrix);

                // Reserves the GDI+ bitmap's bytes in the temporary cache while it exists; the
                // finally block releases the reservation even if drawing throws.
                LockTemporalCache lck = new LockTemporalCache(width * height * 4);
                try {
                    lck.Lock();
                    using (Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                        CacheManager.Manager.AddWeakCache(bmp, width * height * 4);
                        using (Graphics gra = Graphics.FromImage(bmp)) {
                            gra.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            gra.SmoothingMode = SmoothingMode.HighQuality;
                            // High-quality smoothing and pixel offset give partly covered edge
                            // pixels partial coverage, so the iris edge is soft rather than
                            // stepped.
                            gra.FillPath(Brushes.White, path);
                        }
                        CacheManager.Manager.DemandTemporalMemory(width * height * 4);
                        // The NBitmap is built from bmp inside the using block, before bmp is
                        // disposed.
                        NBitmap bm = new NBitmap(bmp);
                        CacheManager.Manager.AddWeakCache(bm, bm.DataSize);
                        return bm;
                    }
                } finally {
                    lck.Unlock();
                }
            } 
            return null;
        }

        /// <summary>
        /// Video-only effect: audio processing always throws.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<String, PropertyBase>[] property, double time) {
            throw new NotSupportedException();
        }
    }
}
