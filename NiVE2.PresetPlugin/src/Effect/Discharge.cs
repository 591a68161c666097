/*
 * Draws an electric-discharge image: a random lightning line with recursive forks is generated
 * from a seed, widened into filled outlines, optionally blurred into a colored glow, and
 * composited onto the layer image. ProcessingImage builds the main chain with
 * CreateDirectionChain, which calls itself for each fork. It then walks the tree of chains with a
 * stack, turning each chain into a closed polygon with CreateOutline, which uses CheckLineCross to
 * join segment corners. Geometry is generated in unscaled layer units around the origin and mapped
 * to pixels by a translate-then-scale matrix. Initialize must run before GetDefaultProperty or
 * ProcessingImage because both read the stored layer, and the seed kept in inner data makes the
 * shape reproducible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect
{
    [SimulationEffect]
    public class Discharge : EffectBase
    {
        /// <summary>
        /// Layer passed to Initialize; its ResolutionRate converts between layer units and pixels,
        /// and its image bounds place the default points.
        /// </summary>
        private ILayer l;
        /// <summary>
        /// Base random seed; saved and restored through inner data so a reloaded project draws the
        /// same discharge, and mixed with the frame time in ProcessingImage.
        /// </summary>
        private int seed;



        public override string PluginName { get { return "放電"; } }
        public override string Author { get { return "taro"; } }
        public override string InfoLink { get { return ""; } }
        public override string Description { get { return "電気が放電しているようなイメージを描画します。"; } }
        public override string Category { get { return "描画"; } }
        public override bool IsAudioEffect { get { return false; } }
        public override bool IsVideoEffect { get { return true; } }



        public override void Initialize(ILayer layer)
        {
            l = layer;
            // Initial seed comes from this object's hash code; LoadInnerData overwrites it when
            // saved data is restored.
            seed = this.GetHashCode();
        }


        public override object SaveInnerData()
        {
            // Returned as a boxed int, which LoadInnerData casts back.
            return seed;
        }


        public override void LoadInnerData(object data)
        {
            // The data must be the boxed int from SaveInnerData, otherwise the cast throws
            // InvalidCastException.
            seed = (int)data;
        }


        public override PropertyBase[] GetDefaultProperty()
        {
            // Default origin sits at 45% of the width and 5% of the height, the direction point at
            // 50% and 95%, both scaled by ResolutionRate, so the bolt starts near the top and
            // heads down.
            var imageBounds = l.GetImageBounds(0);
            return
                new PropertyBase[] {
                    new VertexProperty("原点", new PointF(imageBounds.Width * (float)(l.ResolutionRate * 0.45), imageBounds.Height * (float)(l.ResolutionRate * 0.05)), float.MaxValue, float.MinValue),
                    new VertexProperty("方向", new PointF(imageBounds.Width * (float)(l.ResolutionRate * 0.50), imageBounds.Height * (float)(l.ResolutionRate * 0.95)), float.MaxValue, float.MinValue),
                    new NumberProperty("コアの半径", 2, 1000, 0),
                    new ColorProperty("コアのカラー", Color.White),
                    new NumberProperty("コアの不透明度", 75, 100, 0),
                    new ColorProperty("グローのカラー", Color.FromArgb(50, 50, 255)),
                    new NumberProperty("グロー半径", 100, 1000, 0),
                    new NumberProperty("グロー強度", 10, 100, 0),
                    new BooleanProperty("浮動小数点モード", false),
                    new NumberProperty("フォーク", 25, 100, 0),
                    new NumberProperty("最小フォーク距離", 64, 10000, 8),
                    new NumberProperty("フォークの強さ", 70, 100, 0),
                    new NumberProperty("複雑度", 6, 20, 1),
                    new NumberProperty("減衰", 0.3, 100, 0),
                    new BooleanProperty("メインコアの減衰", false),
                    new BooleanProperty("イメージと合成", true),
                };
        }


        /// <summary>
        /// Controls reuse the property names from GetDefaultProperty and group the core, glow and
        /// fork settings between nest begin and end pairs, so names must be kept in step with that
        /// list.
        /// </summary>
        public override PropertyEditControlBase[] GetControl()
        {
            return
                new PropertyEditControlBase[] {
                    new VertexPropertyEditControl("原点", 1, VertexPropertyEditControlType.PointFOrSizeF),
                    new VertexPropertyEditControl("方向", 1, VertexPropertyEditControlType.PointFOrSizeF),
                    new PropertyNestBeginControl("コアの設定"),
                    new NumberPropertyEditControl("コアの半径", 0.1, NumberPropertyEditControlType.Double),
                    new ColorPropertyEditControl("コアのカラー"),
                    new NumberPropertyEditControl("コアの不透明度", 1, NumberPropertyEditControlType.Double),
                    new PropertyNestEndControl(),
                    new PropertyNestBeginControl("グローの設定"),
                    new ColorPropertyEditControl("グローのカラー"),
                    new NumberPropertyEditControl("グロー半径", 1, NumberPropertyEditControlType.Double),
                    new NumberPropertyEditControl("グロー強度", 1, NumberPropertyEditControlType.Double),
                    new BooleanPropertyEditControl("浮動小数点モード"),
                    new PropertyNestEndControl(),
                    new PropertyNestBeginControl("フォークの設定"),
                    new NumberPropertyEditControl("フォーク", 0.1, NumberPropertyEditControlType.Double),
                    new NumberPropertyEditControl("最小フォーク距離", 1, NumberPropertyEditControlType.Double),
                    new NumberPropertyEditControl("フォークの強さ", 1, NumberPropertyEditControlType.Double),
                    new PropertyNestEndControl(),
                    new NumberPropertyEditControl("複雑度", 1, NumberPropertyEditControlType.Double),
                    new NumberPropertyEditControl("減衰", 0.01, NumberPropertyEditControlType.Double),
                    new BooleanPropertyEditControl("メインコアの減衰"),
                    new BooleanPropertyEditControl("イメージと合成"),
                };
        }


        /// <summary>
        /// The ROI is returned unchanged: the effect draws only inside the requested interest area
        /// and asks for no extra input pixels.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }


        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            float radius = ((NumberProperty)property["コアの半径"]).SingleValue;
            float glowPower = ((NumberProperty)property["グロー強度"]).SingleValue;

            // A zero radius or an empty interest area returns the image untouched.
            if (radius > 0 && roi.InterestWidth > 0 && roi.InterestHeight > 0)
            {
                PointF start = ((VertexProperty)property["原点"]).PointFValue;
                PointF end = ((VertexProperty)property["方向"]).PointFValue;

                // Shifts both points by the image offset held in roi, divided by ResolutionRate so
                // they stay in layer units until the matrix scales them.
                start.X += roi.ImageX / (float)l.ResolutionRate;
                end.X += roi.ImageX / (float)l.ResolutionRate;
                start.Y += roi.ImageY / (float)l.ResolutionRate;
                end.Y += roi.ImageY / (float)l.ResolutionRate;

                // Number of chain steps, equal to the image diagonal in layer units rounded up,
                // e.g. 1920x1080 at rate 1 gives sqrt(4852800) ≈ 2202.9, so 2203. Each step
                // advances one unit, so the main chain spans about the diagonal wherever the
                // direction point lies; that point only sets the angle.
                int octave = Util.Ceiling((Math.Sqrt((roi.ImageWidth * roi.ImageWidth) / (l.ResolutionRate * l.ResolutionRate) + (roi.ImageHeight * roi.ImageHeight) / (l.ResolutionRate * l.ResolutionRate))));
                // Makes the noise input run from 0 to 1 over the full main chain.
                float noiseScale = 1.0f / octave;

                ChainParameter forkParam = new ChainParameter();
                // Property values are rescaled here: 減衰 0.3 becomes 0.003 width lost per step,
                // フォーク 25 becomes Branch 0.9875, フォークの強さ 70 becomes 0.7.
                forkParam.Attenuate = ((NumberProperty)property["減衰"]).SingleValue * 0.01f;
                forkParam.Branch = 1 - ((NumberProperty)property["フォーク"]).DoubleValue * 0.0005;
                forkParam.ForkLength = ((NumberProperty)property["最小フォーク距離"]).Int32Value;
                forkParam.ForkPower = ((NumberProperty)property["フォークの強さ"]).SingleValue * 0.01f;
                forkParam.NoiseScale = noiseScale;
                forkParam.Octave = ((NumberProperty)property["複雑度"]).Int32Value;

                PointChain chain = null;

                // Angle from origin to direction point; it is passed as both heading and bend
                // direction, so the main chain itself never bends.
                double direction = Math.Atan2(end.Y - start.Y, end.X - start.X);

                // Amplitude is 50 layer units. Adding the time hash to the saved seed varies the
                // pattern per frame while the same seed and time redraw the same shape.
                chain = CreateDirectionChain(new PointF(), forkParam, direction, direction, radius, 50, octave, seed + time.GetHashCode(), ((BooleanProperty)property["メインコアの減衰"]).Boolean);

                NBitmap glowImage = null;

                Rectangle interest = roi.Interest;
                // Glow radius converted to pixels.
                float blur = ((NumberProperty)property["グロー半径"]).SingleValue * (float)l.ResolutionRate;

                if (glowPower > 0)
                {
                    NBitmap coreImage = null;

                    // Reserves cache memory for two full-size bitmaps while drawing; Unlock in
                    // finally releases it even when drawing throws.
                    LockTemporalCache cache = new LockTemporalCache(image.DataSize * 2);
                    try
                    {
                        cache.Lock();

                        using (Bitmap coreBitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
                        using (Bitmap glowBitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
                        {
                            using (GraphicsPath path = new GraphicsPath(FillMode.Winding))
                            using (Matrix matrix = new Matrix())
                            using (Region interestArea = new Region(roi.Interest))
                            {
                                // With Append order a point p maps to (p + start) * rate, so chain
                                // coordinates stay relative to the origin in layer units.
                                matrix.Translate(start.X, start.Y, MatrixOrder.Append);
                                matrix.Scale((float)l.ResolutionRate, (float)l.ResolutionRate, MatrixOrder.Append);

                                Stack<PointChain> buffer = new Stack<PointChain>();

                                // CreateOutline pushes every fork it meets onto buffer, so this
                                // loop runs until each chain in the tree has become its own
                                // figure. StartFigure keeps the polygons separate, and the Winding
                                // fill mode fills their overlaps as one area.
                                buffer.Push(chain);
                                do
                                {
                                    PointChain c = buffer.Pop();
                                    path.AddLines(CreateOutline(c, buffer));
                                    path.StartFigure();
                                }
                                while (buffer.Count > 0);//コアの線を作る

                                path.Transform(matrix);

                                // Core alpha comes from the opacity percentage, e.g. 75 * 2.55 =
                                // 191.25, stored as 191. At 0 the core bitmap stays transparent.
                                if (((NumberProperty)property["コアの不透明度"]).DoubleValue > 0)
                                {
                                    using (Graphics g = Graphics.FromImage(coreBitmap))
                                    using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)Util.RoundToEvenByte(((NumberProperty)property["コアの不透明度"]).DoubleValue * 2.55), ((ColorProperty)property["コアのカラー"]).Color)))
                                    {
                                        g.SmoothingMode = SmoothingMode.HighQuality;
                                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                        g.Clip = interestArea;

                                        g.FillPath(brush, path);
                                    }
                                }

                                // The same path is filled again, this time in the glow color, on
                                // the second bitmap.
                                using (Graphics g = Graphics.FromImage(glowBitmap))
                                using (SolidBrush brush = new SolidBrush(((ColorProperty)property["グローのカラー"]).Color))
                                {
                                    g.SmoothingMode = SmoothingMode.HighQuality;
                                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                    g.Clip = interestArea;

                                    g.FillPath(brush, path);
                                }

                                // Narrows the interest area to the path bounds grown by twice the
                                // glow pixel radius so blur and alpha scaling skip empty pixels,
                                // e.g. radius 100 at rate 1 adds a 200 px margin.
                                RectangleF bounds = path.GetBounds();
                                bounds.Inflate(blur * 2, blur * 2);
                                interest.Intersect(new Rectangle(Util.Floor(bounds.X), Util.Floor(bounds.Y), Util.Ceiling(bounds.Width), Util.Ceiling(bounds.Height)));

                            }

                            // glowImage is built from the core-color bitmap and coreImage from the
                            // glow-color bitmap; the latter is blurred below and then added onto
                            // the former.
                            CacheManager.Manager.DemandTemporalMemory(coreBitmap.Width * coreBitmap.Height * 4);
                            glowImage = new NBitmap(coreBitmap);
                            CacheManager.Manager.AddWeakCache(glowImage, glowImage.DataSize);

                            CacheManager.Manager.DemandTemporalMemory(glowBitmap.Width * glowBitmap.Height * 4);
                            coreImage = new NBitmap(glowBitmap);
                            CacheManager.Manager.AddWeakCache(coreImage, coreImage.DataSize);
                        }
                    }
                    finally
                    {
                        cache.Unlock();
                    }

                    // Floating mode runs the blur and alpha scaling on a FloatingBitmap, keeping
                    // values as floats until they are copied back into coreImage.
                    if (((BooleanProperty)property["浮動小数点モード"]).Boolean)
                    {
                        CacheManager.Manager.DemandTemporalMemory(coreImage.DataSize * 4);
                        FloatingBitmap lightImg = new FloatingBitmap(coreImage);
                        CacheManager.Manager.AddWeakCache(lightImg, lightImg.DataSize);

                        if (blur > 0)
                        {
                            // The blur routine receives the square root of the pixel radius and
                            // runs twice, e.g. 100 becomes 10 applied in two passes.
                            blur = (float)Math.Sqrt(blur);
                            Blur.NormalBlur(lightImg, interest, blur);
                            Blur.NormalBlur(lightImg, interest, blur);
                        }

                        // A multiplier of exactly 1 would change nothing, so the pass is skipped.
                        if (glowPower != 1)
                        {
                            float[] lightdata = lightImg.GetData();
                            int lLeft = interest.Left;
                            int lTop = interest.Top;
                            int lRight = interest.Right;
                            int lBottom = interest.Bottom;
                            int lWidth = coreImage.Width;

                            if (Parallel.CanMultiThreading)
                            {
                                // Rows are independent. Each pixel holds four values with alpha at
                                // offset 3, and a row starts at (h * width + left) * 4. Only alpha
                                // is scaled, so the glow color stays the same, and a strength of
                                // 10 makes faint blurred edges ten times more opaque.
                                Parallel.For(lTop, lBottom, delegate(int h)
                                {
                                    int lw = lLeft;
                                    int ls = (h * lWidth + lLeft) * 4;
                                    while (lw < lRight)
                                    {
                                        lightdata[ls + 3] = lightdata[ls + 3] * glowPower;

                                        lw++;
                                        ls += 4;
                                    }
                                });
                            }
                            else
                            {
                                for (int lh = lTop; lh < lBottom; lh++)
                                {
                                    int lw = lLeft;
                                    int ls = (lh * lWidth + lLeft) * 4;
                                    while (lw < lRight)
                                    {
                                        lightdata[ls + 3] = lightdata[ls + 3] * glowPower;

                                        lw++;
                                        ls += 4;
                                    }
                                }
                            }
                        }

                        // Writes the float result back into the byte image used for blending.
                        lightImg.CopyTo(coreImage);
                    }
                    else
                    {
                        if (blur > 0)
                        {
                            blur = (float)Math.Sqrt(blur);
                            Blur.NormalBlur(coreImage, interest, blur);
                            Blur.NormalBlur(coreImage, interest, blur);
                        }

                        if (glowPower != 1)
                        {
                            byte[] lightdata = coreImage.GetData();
                            int lLeft = interest.Left;
                            int lTop = interest.Top;
                            int lRight = interest.Right;
                            int lBottom = interest.Bottom;
                            int lWidth = coreImage.Width;

                            if (Parallel.CanMultiThreading)
                            {
                                Parallel.For(lTop, lBottom, delegate(int h)
                                {
                                    int lw = lLeft;
                                    int ls = (h * lWidth + lLeft) * 4;
                                    while (lw < lRight)
                                    {
                                        // RoundToEvenByte turns the scaled alpha back into a byte.
                                        lightdata[ls + 3] = Util.RoundToEvenByte(lightdata[ls + 3] * glowPower);

                                        lw++;
                                        ls += 4;
                                    }
                                });
                            }
                            else
                            {
                                for (int lh = lTop; lh < lBottom; lh++)
                                {
                                    int lw = lLeft;
                                    int ls = (lh * lWidth + lLeft) * 4;
                                    while (lw < lRight)
                                    {
                                        lightdata[ls + 3] = Util.RoundToEvenByte(lightdata[ls + 3] * glowPower);

                                        lw++;
                                        ls += 4;
                                    }
                                }
                            }
                        }
                    }

                    // Adds the blurred glow onto the sharp core fill (blend method 2), clipped to
                    // the narrowed interest area and without interpolation, since both images have
                    // the same size and are drawn at the origin.
                    BlendableGraphics bg = new BlendableGraphics(glowImage);
                    bg.Clip = interest;
                    bg.BlendMethod = 2; // Add
                    bg.Interpolation = false;
                    bg.DrawImage(coreImage, new PointF());

                    // coreImage is no longer needed; glowImage is disposed after the final
                    // composite.
                    coreImage.Dispose();
                }
                else
                {
                    // Without glow, only one bitmap is reserved and drawn.
                    LockTemporalCache cache = new LockTemporalCache(image.DataSize);
                    try
                    {
                        cache.Lock();
                        using (Bitmap glowBitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
                        {
                            using (GraphicsPath path = new GraphicsPath(FillMode.Winding))
                            using (Matrix matrix = new Matrix())
                            using (Region interestArea = new Region(roi.Interest))
                            {
                                matrix.Translate(start.X, start.Y, MatrixOrder.Append);
                                matrix.Scale((float)l.ResolutionRate, (float)l.ResolutionRate, MatrixOrder.Append);

                                Stack<PointChain> buffer = new Stack<PointChain>();

                                buffer.Push(chain);
                                do
                                {
                                    PointChain c = buffer.Pop();
                                    path.AddLines(CreateOutline(c, buffer));
                                    path.StartFigure();
                                }
                                while (buffer.Count > 0);//コアの線を作る

                                path.Transform(matrix);

                                using (Graphics g = Graphics.FromImage(glowBitmap))
                                using (SolidBrush brush = new SolidBrush(((ColorProperty)property["コアのカラー"]).Color))
                                {
                                    g.SmoothingMode = SmoothingMode.HighQuality;
                                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                    g.Clip = interestArea;

                                    g.FillPath(brush, path);
                                }

                                RectangleF bounds = path.GetBounds();
                                // Bounds are not inflated here because nothing is blurred.
                                interest.Intersect(new Rectangle(Util.Floor(bounds.X), Util.Floor(bounds.Y), Util.Ceiling(bounds.Width), Util.Ceiling(bounds.Height)));
                            }

                            CacheManager.Manager.DemandTemporalMemory(glowBitmap.Width * glowBitmap.Height * 4);
                            glowImage = new NBitmap(glowBitmap);
                            CacheManager.Manager.AddWeakCache(glowImage, glowImage.DataSize);
                        }
                    }
                    finally
                    {
                        cache.Unlock();
                    }

                }
                {
                    // The final composite is clipped to the full interest area from roi.
                    BlendableGraphics g = new BlendableGraphics(image);
                    g.Clip = roi.Interest;

                    // When not combining with the image, the interest area is cleared to
                    // transparent and Replace mode is used, so only the discharge remains there.
                    if (!((BooleanProperty)property["イメージと合成"]).Boolean)
                    {
                        g.BlendMethod = 1; // Replace
                        Util.FillRect(image.GetData(), Color.Transparent.ToArgb(), roi.Interest.Left, roi.Interest.Top, roi.Interest.Right, roi.Interest.Bottom, image.Width * 4);
                    }

                    g.DrawImage(glowImage, new PointF());

                    glowImage.Dispose();
                }

            }
            return image;
        }


        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            // The effect declares itself video-only, so audio processing is refused.
            throw new NotSupportedException();
        }


        /// <summary>
        /// Nothing is held between calls; every bitmap is disposed inside ProcessingImage.
        /// </summary>
        public override void Dispose()
        {

        }







        /// <summary>
        /// Builds a linked chain of up to count + 1 nodes. Step i places a point i units along the
        /// current heading with a sideways offset from two turbulence noises. Points are computed
        /// from start rather than from the previous point, so a heading change swings the remaining
        /// points around start. Forks recurse with fewer remaining steps.
        /// </summary>
        private PointChain CreateDirectionChain(PointF start, ChainParameter param, double rad, double bendDir, float width, float amp, int count, int seed, bool attenuation, bool isBranch = false)
        {
            int octave = param.Octave;
            int branchStart = param.ForkLength;
            float px = start.X;
            float py = start.Y;
            float sinX = (float)Math.Sin(rad);
            float cosX = (float)Math.Cos(rad);

            float noiseScale = param.NoiseScale;

            float attenuate = param.Attenuate;

            double branchProb = param.Branch;
            // The fork threshold falls linearly from about 1 at i = 0 to branchProb at the end.
            // With Branch 0.9875 and count 2203, at i = 1102 it is about 0.99375, giving roughly a
            // 0.6% fork chance at that step.
            double branchProbW = (1 - branchProb) / count;

            // The difference is wrapped to [-π, π]. It is zero for the main chain; forks start
            // ±π/2 off the main direction, so they curve back toward it.
            double bendRad = Math.IEEERemainder(bendDir - rad, Math.PI * 2);

            // Both noise generators are seeded from the same XorShift, so the whole chain, forks
            // included, follows deterministically from seed.
            XorShift rand = new XorShift(seed);
            PerlinNoise1 noiseX = new PerlinNoise1(rand.Next());
            PerlinNoise1 noiseY = new PerlinNoise1(rand.Next());

            PointChain chain;
            PointChain current;

            // The first node sits at start with the initial width; IsMainCore is set only when
            // attenuation is off.
            chain = new PointChain(start, !attenuation, width);
            current = chain;
            for (int i = 0; i < count; i++)
            {
                float dtX = i;
                // Sideways offset: noise sampled ten times faster with amplitude amp, plus slower
                // noise with amplitude 2 * amp.
                float dtY = noiseX.Turbulence(noiseScale * 10 * i, octave) * amp + noiseY.Turbulence(noiseScale * i, octave) * amp * 2;

                // Rotates the local offset (dtX, dtY) by the current heading and translates it by
                // start.
                PointChain next = new PointChain(new PointF(cosX * dtX - sinX * dtY + px, sinX * dtX + cosX * dtY + py), !attenuation, width);
                if (attenuation)
                {
                    // Width drops after the node is created, so node k (k ≥ 1) gets the initial
                    // width minus (k - 1) * attenuate.
                    width -= attenuate;
                }
                next.Prev = current;
                current.Next = next;
                current = next;

                // Attenuating chains stop once their width runs out, e.g. width 1.05 losing 0.003
                // per step lasts about 350 nodes. A non-attenuating chain with positive width
                // never stops here.
                if (next.Power < 0.0001)
                {
                    break;
                }

                if (bendRad != 0)
                {
                    // The bend grows as (i / count)^0.25, e.g. i / count = 0.0625 gives sqrt 0.25
                    // = 0.5, so half the bend has already applied early on.
                    double dir = Math.Pow(Math.Sqrt((double)i / count), 0.5) * bendRad;
                    sinX = (float)Math.Sin(rad + dir);
                    cosX = (float)Math.Cos(rad + dir);
                }

                // Forks appear only after ForkLength steps, and only when the random value beats
                // the position-dependent threshold.
                if (branchStart < i && rand.NextDouble() > branchProb + branchProbW * (count - i))
                {
                    // The fork heads perpendicular to this chain's starting angle, left or right
                    // at random, from the current point. Its width is the current width * 0.75 *
                    // ForkPower, e.g. 2 * 0.75 * 0.7 = 1.05. It gets the remaining step count and
                    // always attenuates.
                    current.Branch = CreateDirectionChain(
                        current.Point,
                        param,
                        Math.IEEERemainder(rad + Util.Sign(rand.NextDouble() - 0.5) * 0.5 * Math.PI, Math.PI * 2),
                        bendDir,
                        width * 0.75f * param.ForkPower,
                        amp,
                        count - i,
                        rand.Next(),
                        true,
                        true);
                    // The fork's first node links back to the node it branches from.
                    current.Branch.Prev = current;
                }
            }
            return chain;
        }


        /// <summary>
        /// Turns one chain into a closed ribbon polygon and pushes each fork it meets onto branch
        /// for the caller. The chain needs at least two nodes; CreateDirectionChain with count ≥ 1
        /// adds one before it can stop.
        /// </summary>
        private static PointF[] CreateOutline(PointChain chain, Stack<PointChain> branch)
        {
            List<PointF> pointsL = new List<PointF>();
            List<PointF> pointsR = new List<PointF>();

            PointF lastPoint = chain.Point;
            chain = chain.Next;
            while (chain != null)
            {
                if (chain.Branch != null)
                {
                    branch.Push(chain.Branch);
                }

                // Half-width comes from the node at the segment's start, so the full ribbon width
                // equals that node's Power.
                float pow = chain.Prev.Power * 0.5f;
                PointF pf = chain.Point;
                float dx = pf.X - lastPoint.X;
                float dy = pf.Y - lastPoint.Y;

                float length = (float)Math.Sqrt(dx * dx + dy * dy);
                double angle = Math.Atan2(dy, dx);

                // sin holds cos(angle) and cos holds sin(angle). The four points offset the
                // segment ends by pow on each side, perpendicular to it: for a segment along +x,
                // lastL = (x, y + pow) and pL = (x + length, y + pow).
                float sin = (float)Math.Cos(angle);
                float cos = (float)Math.Sin(angle);
                PointF lastL = new PointF(-cos * pow + lastPoint.X, sin * pow + lastPoint.Y);
                PointF lastR = new PointF(-cos * -pow + lastPoint.X, sin * -pow + lastPoint.Y);
                PointF pL = new PointF(-cos * pow + sin * length + lastPoint.X, sin * pow + cos * length + lastPoint.Y);
                PointF pR = new PointF(-cos * -pow + sin * length + lastPoint.X, sin * -pow + cos * length + lastPoint.Y);

                // If the new side segment crosses the previous one (the inner side of a turn), the
                // previous end is replaced by the crossing point. Otherwise both ends are kept and
                // the polygon bridges the outer gap with a straight edge.
                if (pointsL.Count > 1)
                {
                    PointF cross = CheckLineCross(pointsL[pointsL.Count - 2], pointsL[pointsL.Count - 1], lastL, pL);
                    if (!float.IsNaN(cross.X))
                    {
                        pointsL.RemoveAt(pointsL.Count - 1);
                        pointsL.Add(cross);
                        pointsL.Add(pL);
                    }
                    else
                    {
                        pointsL.Add(lastL);
                        pointsL.Add(pL);
                    }
                    cross = CheckLineCross(pointsR[pointsR.Count - 2], pointsR[pointsR.Count - 1], lastR, pR);
                    if (!float.IsNaN(cross.X))
                    {
                        pointsR.RemoveAt(pointsR.Count - 1);
                        pointsR.Add(cross);
                        pointsR.Add(pR);
                    }
                    else
                    {
                        pointsR.Add(lastR);
                        pointsR.Add(pR);
                    }
                }
                else
                {
                    pointsL.Add(lastL);
                    pointsL.Add(pL);
                    pointsR.Add(lastR);
                    pointsR.Add(pR);
                }

                lastPoint = pf;
                chain = chain.Next;
            }
            // If the first and last side segments cross, as when a chain loops back, both ends are
            // pinned to that crossing.
            lastPoint = CheckLineCross(pointsL[0], pointsL[1], pointsL[pointsL.Count - 2], pointsL[pointsL.Count - 1]);
            if (!float.IsNaN(lastPoint.X))
            {
                pointsL[0] = lastPoint;
                pointsL[pointsL.Count - 1] = lastPoint;
            }
            lastPoint = CheckLineCross(pointsR[0], pointsR[1], pointsR[pointsR.Count - 2], pointsR[pointsR.Count - 1]);
            if (!float.IsNaN(lastPoint.X))
            {
                pointsR[0] = lastPoint;
                pointsR[pointsR.Count - 1] = lastPoint;
            }
            // The right side is reversed and appended so the outline runs out along one side and
            // back along the other, then closes at the first point.
            pointsR.Reverse();
            pointsL.AddRange(pointsR);
            pointsL.Add(pointsL[0]);//パスを#で閉じる
            return pointsL.ToArray();
        }


        /// <summary>
        /// Segment intersection found by a parametric solve. ta is the cross product of the two
        /// directions, and tb and tc are fractions along each segment. Returns the point on p1-p2
        /// when both fractions lie in [0, 1], and NaN when the segments are parallel (ta = 0) or
        /// miss each other; callers test X for NaN.
        /// </summary>
        private static PointF CheckLineCross(PointF p1, PointF p2, PointF p3, PointF p4)
        {
            float ta = (p2.X - p1.X) * (p4.Y - p3.Y) - (p2.Y - p1.Y) * (p4.X - p3.X);
            float p31X = p3.X - p1.X;
            float p31Y = p3.Y - p1.Y;
            float tb = (p4.Y - p3.Y) * p31X - (p4.X - p3.X) * p31Y;
            float tc = (p2.Y - p1.Y) * p31X - (p2.X - p1.X) * p31Y;
            if (ta != 0)
            {
                tb /= ta;
                tc /= ta;
                if (tb >= 0f && tb <= 1f && tc >= 0f && tc <= 1f)
                {
                    return new PointF(p1.X + (p2.X - p1.X) * tb, p1.Y + (p2.Y - p1.Y) * tb);
                }
                else
                {
                    return new PointF(float.NaN, float.NaN);
                }
            }
            else
            {
                return new PointF(float.NaN, float.NaN);
            }
        }
    }



    /// <summary>
    /// Values are rescaled by ProcessingImage and shared unchanged by the main chain and every
    /// fork.
    /// </summary>
    class ChainParameter
    {
        public int Octave;
        public int ForkLength;
        /// <summary>
        /// Base value a random draw must exceed to fork; values closer to 1 mean fewer forks.
        /// </summary>
        public double Branch;

        public float ForkPower;
        public float NoiseScale;
        public float Attenuate;
    }

    /// <summary>
    /// One node of a chain. Next and Prev link the line, Branch holds the first node of a fork
    /// starting here, and Power is the width in layer units used by CreateOutline.
    /// </summary>
    class PointChain
    {
        public float Power = 1;
        public bool IsMainCore;
        public PointF Point = new PointF();
        public PointChain Branch;
        public PointChain Next;
        public PointChain Prev;

        public PointChain(PointF pos, bool isMain, float pow)
        {
            this.Point = pos;
            this.IsMainCore = isMain;
            this.Power = pow;
        }
    }
}
