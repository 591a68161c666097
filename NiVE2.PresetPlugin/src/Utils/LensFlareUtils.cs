using System;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Drawing helpers of the lens-flare effects. Pixel (x, y) is the square from (x, y) to
    /// (x + 1, y + 1) and is sampled at its centre.
    /// </summary>
    internal static class LensFlareUtils
    {
        /// <summary>
        /// Point on the line from the image centre through position: distance 1 is position
        /// itself, 0 the centre and -1 position mirrored through the centre. Example: in a 100x100
        /// image, position (20, 30) at distance -1 gives (80, 70).
        /// </summary>
        public static PointF GetPosition(PointF position, float distance, Size imageSize)
        {
            float cx = imageSize.Width * 0.5F;
            float cy = imageSize.Height * 0.5F;
            return new PointF(cx + (position.X - cx) * distance, cy + (position.Y - cy) * distance);
        }

        /// <summary>
        /// Draws a disc of the given radius around center, inside clip. The pen gets the distance
        /// from the centre divided by the radius (0 at the centre, 1 at the rim).
        /// </summary>
        public static void DrawCircle(NBitmap image, PointF center, Rectangle clip, int radius, ColorPenBase pen)
        {
            if (radius <= 0)
            {
                return;
            }
            clip.Intersect(new Rectangle(0, 0, image.Width, image.Height));
            clip.Intersect(Rectangle.FromLTRB(
                (int)Math.Floor(center.X - radius), (int)Math.Floor(center.Y - radius),
                (int)Math.Ceiling(center.X + radius) + 1, (int)Math.Ceiling(center.Y + radius) + 1));
            if (clip.Width <= 0 || clip.Height <= 0)
            {
                return;
            }
            byte[] data = image.GetData();
            int width = image.Width;
            float inv = 1F / radius;
            Action<int> row = y =>
            {
                float dy = y + 0.5F - center.Y;
                for (int x = clip.Left, offset = (y * width + clip.Left) << 2; x < clip.Right; x++, offset += 4)
                {
                    float dx = x + 0.5F - center.X;
                    float p = (float)Math.Sqrt(dx * dx + dy * dy) * inv;
                    if (p < 1F)
                    {
                        pen.Draw(data, offset, p);
                    }
                }
            };
            if (Parallel.CanMultiThreading)
            {
                Parallel.For(clip.Top, clip.Bottom, row);
            }
            else
            {
                for (int y = clip.Top; y < clip.Bottom; y++)
                {
                    row(y);
                }
            }
        }

        /// <summary>
        /// Draws count thin rays out of center, inside clip. Each ray starts start pixels from the
        /// centre and ends between a fifth of length and length from it. Angles and lengths come
        /// from a fixed random sequence, so every frame and every call gives the same rays, and a
        /// call with fewer rays repeats the first rays of a call with more. The pen gets 0 at the
        /// start of a ray and 1 at its tip.
        /// </summary>
        public static void DrawSpike(NBitmap image, PointF center, Rectangle clip, int length, int start, int count, ColorPenBase pen)
        {
            clip.Intersect(new Rectangle(0, 0, image.Width, image.Height));
            if (clip.Width <= 0 || clip.Height <= 0 || length <= start)
            {
                return;
            }
            byte[] data = image.GetData();
            XorShift rand = new XorShift(0);
            for (int i = 0; i < count; i++)
            {
                double angle = rand.NextDouble(0, Math.PI * 2);
                double end = rand.NextDouble(length * 0.2, length);
                if (end <= start)
                {
                    continue;
                }
                float cos = (float)Math.Cos(angle);
                float sin = (float)Math.Sin(angle);
                DrawRay(data, image.Width, clip,
                    new PointF(center.X + cos * start, center.Y + sin * start),
                    new PointF(center.X + cos * (float)end, center.Y + sin * (float)end), pen);
            }
        }

        /// <summary>
        /// One-pixel anti-aliased line from p0 to p1: one step per pixel along the longer axis,
        /// shared between the two nearest pixels across it.
        /// </summary>
        private static void DrawRay(byte[] data, int width, Rectangle clip, PointF p0, PointF p1, ColorPenBase pen)
        {
            float dx = p1.X - p0.X;
            float dy = p1.Y - p0.Y;
            bool steep = Math.Abs(dy) > Math.Abs(dx);
            float a0 = steep ? p0.Y : p0.X;
            float a1 = steep ? p1.Y : p1.X;
            float b0 = steep ? p0.X : p0.Y;
            float da = steep ? dy : dx;
            float db = steep ? dx : dy;
            int from = (int)Math.Floor(Math.Min(a0, a1));
            int to = (int)Math.Floor(Math.Max(a0, a1));
            for (int a = from; a <= to; a++)
            {
                float t = (a + 0.5F - a0) / da;
                if (t < 0F)
                {
                    t = 0F;
                }
                else if (t > 1F)
                {
                    t = 1F;
                }
                float b = b0 + db * t - 0.5F;
                int bi = (int)Math.Floor(b);
                float frac = b - bi;
                DrawRayPixel(data, width, clip, steep, a, bi, t, 1F - frac, pen);
                DrawRayPixel(data, width, clip, steep, a, bi + 1, t, frac, pen);
            }
        }

        private static void DrawRayPixel(byte[] data, int width, Rectangle clip, bool steep, int a, int b, float position, float opacity, ColorPenBase pen)
        {
            int x = steep ? b : a;
            int y = steep ? a : b;
            if (opacity > 0F && clip.Contains(x, y))
            {
                pen.Draw(data, (y * width + x) << 2, position, opacity);
            }
        }

        /// <summary>
        /// New transparent width x height image holding an elliptical streak that fills it. The
        /// pen gets the elliptical distance from the image centre (0 at the centre, 1 on the
        /// ellipse touching the edges).
        /// </summary>
        public static NBitmap CreateStripe(int width, int height, ColorPenBase pen)
        {
            NBitmap image = new NBitmap(width, height);
            byte[] data = image.GetData();
            float hw = width * 0.5F;
            float hh = height * 0.5F;
            for (int y = 0, offset = 0; y < height; y++)
            {
                float py = (y + 0.5F - hh) / hh;
                for (int x = 0; x < width; x++, offset += 4)
                {
                    float px = (x + 0.5F - hw) / hw;
                    float p = (float)Math.Sqrt(px * px + py * py);
                    if (p < 1F)
                    {
                        pen.Draw(data, offset, p);
                    }
                }
            }
            return image;
        }

        /// <summary>
        /// Mask of 2 * size pixels square with an anti-aliased disc of the given radius in its
        /// centre; the rest of the square is the room the blur spreads into.
        /// </summary>
        public static SpreadMask CreateCircleSpreadMask(int size, int radius)
        {
            SpreadMask mask = new SpreadMask(size * 2, size * 2);
            byte[] data = mask.Data;
            for (int y = 0, i = 0; y < mask.Height; y++)
            {
                float dy = y + 0.5F - size;
                for (int x = 0; x < mask.Width; x++, i++)
                {
                    float dx = x + 0.5F - size;
                    data[i] = Coverage(radius - (float)Math.Sqrt(dx * dx + dy * dy));
                }
            }
            return mask;
        }

        /// <summary>
        /// Mask of 2 * size pixels square with an anti-aliased regular polygon in its centre.
        /// radius is the distance from the centre to a corner; the first corner points straight up
        /// when angle is 0, and angle (degrees) turns the polygon clockwise.
        /// </summary>
        public static SpreadMask CreatePolygonSpreadMask(int size, int radius, int vertex, double angle)
        {
            SpreadMask mask = new SpreadMask(size * 2, size * 2);
            byte[] data = mask.Data;
            double sector = Math.PI * 2 / vertex;
            double apothem = radius * Math.Cos(Math.PI / vertex);
            double turn = angle * Math.PI / 180;
            for (int y = 0, i = 0; y < mask.Height; y++)
            {
                double dy = y + 0.5 - size;
                for (int x = 0; x < mask.Width; x++, i++)
                {
                    double dx = x + 0.5 - size;
                    // Angle clockwise from straight up, measured from the first corner and folded
                    // into one sector; m is the angle from the middle of that sector's edge.
                    double rel = Math.Atan2(dx, -dy) - turn;
                    rel -= Math.Floor(rel / sector) * sector;
                    double m = rel - sector * 0.5;
                    double d = Math.Sqrt(dx * dx + dy * dy) * Math.Cos(m);
                    data[i] = Coverage((float)(apothem - d));
                }
            }
            return mask;
        }

        /// <summary>
        /// Coverage byte of a pixel whose centre lies inside distance pixels from an edge
        /// (negative outside), with a one-pixel ramp across the edge.
        /// </summary>
        private static byte Coverage(float inside)
        {
            float v = inside + 0.5F;
            if (v <= 0F)
            {
                return 0;
            }
            if (v >= 1F)
            {
                return 255;
            }
            return (byte)(v * 255F + 0.5F);
        }

        /// <summary>
        /// Draws count shapes (光芒) of the colour through g, clipped to the interest area of roi.
        /// Each one takes, from a sequence seeded with seed, a place on the line from the light
        /// position through the image centre (GetPosition with a distance in -1..1), one of the
        /// masks, and a strength of 0.2..1 that scales the mask into the alpha. Shapes before start
        /// still take their random numbers but are not drawn. position is in image coordinates and
        /// padding moves it onto g's canvas.
        /// </summary>
        public static void DrawSpread(BlendableGraphics g, SpreadMask[] masks, int count, Color color, PointF position, PointF padding, int start, Roi roi, int seed)
        {
            XorShift rand = new XorShift(seed);
            g.Clip = roi.Interest;
            Size size = roi.Image.Size;
            for (int i = 0; i < count; i++)
            {
                float distance = (float)rand.NextDouble(-1, 1);
                SpreadMask mask = masks[rand.Next() % masks.Length];
                float strength = (float)rand.NextDouble(0.2, 1);
                if (i < start || mask.Width <= 0 || mask.Height <= 0)
                {
                    continue;
                }
                PointF c = GetPosition(position, distance, size);
                using (NBitmap shape = new NBitmap(mask.Width, mask.Height))
                {
                    byte[] src = mask.Data;
                    byte[] dst = shape.GetData();
                    for (int p = 0, o = 0; p < src.Length; p++, o += 4)
                    {
                        dst[o] = color.B;
                        dst[o + 1] = color.G;
                        dst[o + 2] = color.R;
                        dst[o + 3] = (byte)(src[p] * strength + 0.5F);
                    }
                    g.DrawImage(shape, new PointF(c.X + padding.X - mask.Width * 0.5F, c.Y + padding.Y - mask.Height * 0.5F));
                }
            }
        }
    }
}
