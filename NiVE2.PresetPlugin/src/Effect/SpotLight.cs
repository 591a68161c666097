/*
 * Lights a layer with any number of spotlights on top of an ambient term. ProcessingImage has
 * DrawLight add each spotlight into a float buffer that holds four floats per pixel, laid out like
 * the image bytes. Once all lights are summed, it either writes that light as an opaque image or
 * multiplies each colour byte by light/255 plus the ambient colour. The layer kept by Initialize
 * supplies the default spotlight area and the resolution rate, so Initialize must run before
 * GetDefaultProperty. All per-pixel work stays inside the ROI's interest rectangle.
 */
using System;
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Property;
using System.Drawing;
using System.Drawing.Drawing2D;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;
using NiVE2.Drawing;
using NiVE2.PresetPlugin.Utils;
using System.Drawing.Imaging;

namespace NiVE2.PresetPlugin.Effect
{
    public class SpotLight : EffectBase
    {
        public override string PluginName { get { return "スポットライト"; } }
        public override string Author { get { return "Taro Example"; } }
        public override string InfoLink { get { return ""; } }
        public override string Description { get { return "イメージにスポットライトを当てたような効果を適用します。"; } }
        public override string Category { get { return "スタイライズ"; } }
        public override bool IsAudioEffect { get { return false; } }
        public override bool IsVideoEffect { get { return true; } }

        /// <summary>
        /// Layer from Initialize. GetDefaultProperty reads its size and ProcessingImage reads its
        /// resolution rate.
        /// </summary>
        private ILayer l;

        public override void Initialize(ILayer layer)
        {
            l = layer;
        }
        public override object SaveInnerData()
        {
            return null;
        }
        public override void LoadInnerData(object data)
        {
        }

        public override PropertyBase[] GetDefaultProperty()
        {
            SizeF size;
            RectangleF bounds = l.GetImageBounds(0);
            size = bounds.Size;
            // Layer size at time 0 converted from pixels to layer units before it goes to the
            // spotlight property. For example, 640×480 at a rate of 0.5 becomes 1280×960.
            size = new SizeF((float)(size.Width / l.ResolutionRate), (float)(size.Height / l.ResolutionRate));
            return new PropertyBase[] {
                new SpotLightAddableProperty("スポットライト", size),
                new ColorProperty("環境光のカラー", Color.White),
                new NumberProperty("環境光の強さ", 50, float.MaxValue, float.MinValue),
                new BooleanProperty("ライトのみ",false)
            };
        }
        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] { 
                new AddablePropertyEditControl("スポットライト", typeof(SpotLightAddableProperty)),
                new ColorPropertyEditControl("環境光のカラー"),
                new NumberPropertyEditControl("環境光の強さ",1,NumberPropertyEditControlType.Double),
                new BooleanPropertyEditControl("ライトのみ")
            };
        }

        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }
        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // An empty interest rectangle leaves the image untouched.
            if(roi.InterestWidth > 0 && roi.InterestHeight > 0)
            {
                int x = roi.Interest.Left;
                int y = roi.Interest.Top;
                // width and height hold the right and bottom edges, which serve as exclusive ends
                // for loops that start at x and y.
                int width = roi.Interest.Right;
                int height = roi.Interest.Bottom;
                int imageWidth = image.Width;
                byte[] data = image.GetData();
                // The float buffer takes four bytes for every image byte, so four times the
                // image's data size is requested first. The buffer is then registered as a weak
                // cache entry.
                CacheManager.Manager.DemandTemporalMemory(image.DataSize * 4);
                // A new float array starts at zero, so each light adds onto black and pixels no
                // light reaches stay at 0.
                float[] temp = new float[image.Width * image.Height * 4];
                CacheManager.Manager.AddWeakCache(temp,temp.Length * 4);
                // Lights are drawn in list order, each adding onto what earlier ones left in temp.
                // The ROI's image offset is passed as padding so that light positions land in
                // buffer coordinates.
                foreach (SpotLightPropertySet p in ((SpotLightAddableProperty)property["スポットライト"]).Properties)
                {
                    DrawLight(temp, imageWidth,roi.ImageX,roi.ImageY,l.ResolutionRate, roi.Interest, p);
                }
                // Light-only mode replaces each colour with the summed light and sets alpha to
                // 255, ignoring the original pixel.
                if (((BooleanProperty)property["ライトのみ"]).Boolean)
                {
                    if (Parallel.CanMultiThreading)
                    {
                        // Rows write disjoint bytes, so they can be processed on separate threads.
                        Parallel.For(y, height, delegate(int h)
                        {
                            int w = x;
                            int n = (h * imageWidth + x) * 4;
                            while (w < width)
                            {
                                data[n] = Util.RoundToEvenByte(temp[n]);
                                data[n + 1] = Util.RoundToEvenByte(temp[n + 1]);
                                data[n + 2] = Util.RoundToEvenByte(temp[n + 2]);
                                data[n + 3] = 255;
                                w++;
                                n += 4;
                            }
                        });
                    }
                    else
                    {
                        for (int h = y; h < height; h++)
                        {
                            for (int w = x, n = (h * imageWidth + x) * 4; w < width; w++, n += 4)
                            {
                                data[n] = Util.RoundToEvenByte(temp[n]);
                                data[n + 1] = Util.RoundToEvenByte(temp[n + 1]);
                                data[n + 2] = Util.RoundToEvenByte(temp[n + 2]);
                                data[n + 3] = 255;
                            }
                        }
                    }
                }
                else
                {
                    Color color = ((ColorProperty)property["環境光のカラー"]).Color;
                    // Strength is a percent and colour bytes are divided by 255 (0.0039215684 is
                    // 1/255). White at strength 50 therefore gives an ambient factor of 0.5 per
                    // channel.
                    float power = ((NumberProperty)property["環境光の強さ"]).SingleValue * 0.01f * 0.0039215684f;
                    float cr = color.R * power;
                    float cg = color.G * power;
                    float cb = color.B * power;
                    if (Parallel.CanMultiThreading)
                    {
                        Parallel.For(y, height, delegate(int h)
                        {
                            int w = x;
                            int n = (h * imageWidth + x) * 4;

                            while (w < width)
                            {
                                // Each channel is multiplied by its light over 255 plus the
                                // ambient factor. Light 127.5 with ambient 0.5 gives a factor of 1
                                // and keeps the byte, while no light with that ambient turns a
                                // byte of 200 into 100. Alpha is left as it is.
                                data[n] = Util.RoundToEvenByte(data[n] * (temp[n] * 0.0039215684f + cb));
                                data[n + 1] = Util.RoundToEvenByte(data[n + 1] * (temp[n + 1] * 0.0039215684f + cg));
                                data[n + 2] = Util.RoundToEvenByte(data[n + 2] * (temp[n + 2] * 0.0039215684f + cr));
                                w++;
                                n += 4;
                            }
                        });
                    }
                    else
                    {
                        for (int h = y; h < height; h++)
                        {
                            for (int w = x, n = (h * imageWidth + x) * 4; w < width; w++, n += 4)
                            {
                                data[n] = Util.RoundToEvenByte(data[n] * (temp[n] * 0.0039215684f + cb));
                                data[n + 1] = Util.RoundToEvenByte(data[n + 1] * (temp[n + 1] * 0.0039215684f + cg));
                                data[n + 2] = Util.RoundToEvenByte(data[n + 2] * (temp[n + 2] * 0.0039215684f + cr));
                            }
                        }
                    }
                }
            }
            return image;
        }
        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotSupportedException();
        }
        public override void Dispose()
        {

        }

        /// <summary>
        /// Adds one spotlight's colour to every pixel of roi in data, weighted by how close the
        /// pixel lies to the beam axis. Angles are mapped linearly, not through a cosine. A pixel
        /// is fully lit when the dot product d of the beam direction and the light-to-pixel
        /// direction is at least 1 - inner/180. Between 1 - inner/180 and 1 - angle/180 it fades on
        /// a sine ramp, and below that it gets nothing. An angle of 0 or less adds nothing.
        /// </summary>
        private void DrawLight(float[] data, int imageWidth, int paddingX, int paddingY, double resolution, Rectangle roi, SpotLightPropertySet property)
        {
            int x = roi.Left;
            int y = roi.Top;
            int width = roi.Right;
            int height = roi.Bottom;
            double angle = property.Angle.DoubleValue;
            if (angle > 0)
            {
                double outer = (1.0 - angle / 180.0);
                // Softness shrinks the fully lit cone. Angle 60 with softness 50 gives an outer
                // threshold of 0.667 and an inner one of 1 - 30/180 = 0.833.
                angle = 1.0 - (angle - angle * property.Softness.DoubleValue *0.01) / 180.0;
                // Scales the ramp so that sin((d - outer) × length) runs from 0 at the outer edge
                // to 1 at the inner edge; in the example above, length = 6 × π/2 ≈ 9.42. With
                // softness 0, inner equals outer and length becomes infinite, but every lit pixel
                // then takes the full branch, so length is never used.
                double length = 1.0 / (angle - outer) * 3.141592653589793 * 0.5;
                // The light position takes its Z from the height property and is moved into buffer
                // coordinates, as the target is.
                Vertex position = property.Position.VertexValue;
                position.Z = property.Height.DoubleValue;
                position.Multiple(resolution);
                position.Add(new Vertex(paddingX, paddingY, 0));
                Vertex target = property.Target.VertexValue;
                target.Multiple(resolution);
                target.Add(new Vertex(paddingX, paddingY, 0));
                // Unit vector from the light towards its target, which is the beam axis.
                target.Subtract(position);
                target.Normalize();
                double px = position.X;
                double py = position.Y;
                // Pixels lie at z = 0, so the vector from the light to a pixel is (w - px, h - py,
                // -Z).
                double pz = -position.Z;
                // Colour scaled by power as a percent. Colour 255 at power 100 adds 255 where the
                // light is at full strength.
                float r = property.Color.R * property.Power.SingleValue * 0.01f;
                float g = property.Color.G * property.Power.SingleValue * 0.01f;
                float b = property.Color.B * property.Power.SingleValue * 0.01f;
                // Normal used by the non-constant mode. After c is normalized, n·c equals Z
                // divided by the light-to-pixel distance, the cosine of the incidence angle.
                Vertex n = new Vertex(0, 0, -1);
                // Constant mode adds the same colour across the whole lit cone. Otherwise each
                // pixel is also weighted by its incidence cosine.
                if (property.Constant.Boolean)
                {
                    if (Parallel.CanMultiThreading)
                    {
                        Parallel.For(y, height, delegate(int h)
                        {
                            // One scratch vector per row delegate, reused for every pixel in that
                            // row.
                            Vertex c = new Vertex();
                            int w = x;
                            int k = (h * imageWidth + x) * 4;
                            while (w < width)
                            {
                                c.X = w - px;
                                c.Y = h - py;
                                c.Z = pz;
                                c.Normalize();
                                // d is the cosine between the beam axis and the direction from the
                                // light to this pixel.
                                double d = target.DotProduct(c);
                                if (angle <= d)
                                {
                                    data[k] += b;
                                    data[k + 1] += g;
                                    data[k + 2] += r;
                                }
                                else if (outer <= d)
                                {
                                    // Sine ramp across the soft edge. In the example above, d =
                                    // 0.75 gives sin(0.0833 × 9.42) = sin(π/4) ≈ 0.707.
                                    float a2 = (float)Math.Sin((d - outer) * length);
                                    data[k] += b * a2;
                                    data[k + 1] += g * a2;
                                    data[k + 2] += r * a2;
                                }
                                w++;
                                k += 4;
                            }
                        });
                    }
                    else
                    {
                        for (int h = y; h < height; h++)
                        {
                            Vertex c = new Vertex();
                            for (int w = x, k = (h * imageWidth + x) * 4; w < width; w++, k += 4)
                            {
                                c.X = w - px;
                                c.Y = h - py;
                                c.Z = pz;
                                c.Normalize();
                                double d = target.DotProduct(c);
                                if (angle <= d)
                                {
                                    data[k] += b;
                                    data[k + 1] += g;
                                    data[k + 2] += r;
                                }
                                else if (outer <= d)
                                {
                                    float a2 = (float)Math.Sin((d - outer) * length);
                                    data[k] += b * a2;
                                    data[k + 1] += g * a2;
                                    data[k + 2] += r * a2;
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (Parallel.CanMultiThreading)
                    {
                        Parallel.For(y, height, delegate(int h)
                        {
                            Vertex c = new Vertex();
                            int w = x;
                            int k = (h * imageWidth + x) * 4;
                            while (w < width)
                            {
                                c.X = w - px;
                                c.Y = h - py;
                                c.Z = pz;
                                c.Normalize();
                                double d = target.DotProduct(c);

                                if (angle <= d)
                                {
                                    // A pixel straight under the light gets f = 1. One whose
                                    // horizontal distance equals the height gets about 0.707.
                                    float f = (float)n.DotProduct(c);
                                    data[k] += b * f;
                                    data[k + 1] += g * f;
                                    data[k + 2] += r * f;
                                }
                                else if (outer <= d)
                                {
                                    float t = (float)n.DotProduct(c);
                                    float a3 = (float)Math.Sin((d - outer) * length) * t;
                                    data[k] += b * a3;
                                    data[k + 1] += g * a3;
                                    data[k + 2] += r * a3;
                                }
                                w++;
                                k += 4;
                            }
                        });
                    }
                    else
                    {
                        for (int h = y; h < height; h++)
                        {

                            Vertex c = new Vertex();
                            for (int w = x, k = (h * imageWidth + x) * 4; w < width; w++, k += 4)
                            {
                                c.X = w - px;
                                c.Y = h - py;
                                c.Z = pz;
                                c.Normalize();
                                double d = target.DotProduct(c);

                                if (angle <= d)
                                {
                                    float f = (float)n.DotProduct(c);
                                    data[k] += b * f;
                                    data[k + 1] += g * f;
                                    data[k + 2] += r * f;
                                }
                                else if (outer <= d)
                                {
                                    float t = (float)n.DotProduct(c);
                                    float a2 = (float)Math.Sin((d - outer) * length) * t;
                                    data[k] += b * a2;
                                    data[k + 1] += g * a2;
                                    data[k + 2] += r * a2;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
