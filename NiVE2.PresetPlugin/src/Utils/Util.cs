using System;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// プラグインで共通に使う数値・画素・描画のヘルパーです。
    /// </summary>
    internal static class Util
    {
        /// <summary>
        /// UI names of the blend modes. The index is the BlendableGraphics.BlendMethod number and
        /// the one GetBlendMethod takes: 0 Normal, 1 Replace, 2 Add ... 23 Luminance.
        /// </summary>
        private static readonly string[] blendMode = new string[] {
            "通常", "置き換え", "加算", "減算", "乗算", "スクリーン", "オーバーレイ", "ハードライト",
            "ソフトライト", "ビビッドライト", "リニアライト", "ピンライト", "覆い焼きカラー", "覆い焼き(リニア)",
            "焼き込みカラー", "焼き込み(リニア)", "比較(暗)", "比較(明)", "差の絶対値", "除外",
            "色相", "彩度", "カラー", "輝度"
        };

        /// <summary>
        /// ブレンドモードの名前を取得します。
        /// </summary>
        public static string[] BlendMode
        {
            get { return blendMode; }
        }

        /// <summary>
        /// Blend delegate of the numbered mode, in the order of BlendMode. Numbers out of range give
        /// Normal.
        /// </summary>
        public static BlendMethod GetBlendMethod(int index)
        {
            switch (index)
            {
                case 1: return Blend.Replace;
                case 2: return Blend.Add;
                case 3: return Blend.Subtract;
                case 4: return Blend.Multiply;
                case 5: return Blend.Screen;
                case 6: return Blend.Overlay;
                case 7: return Blend.HardLight;
                case 8: return Blend.SoftLight;
                case 9: return Blend.VividLight;
                case 10: return Blend.LinearLight;
                case 11: return Blend.PinLight;
                case 12: return Blend.ColorDodge;
                case 13: return Blend.LinearDodge;
                case 14: return Blend.ColorBurn;
                case 15: return Blend.LinearBurn;
                case 16: return Blend.Darken;
                case 17: return Blend.Lighten;
                case 18: return Blend.Difference;
                case 19: return Blend.Exclusion;
                case 20: return Blend.Hue;
                case 21: return Blend.Saturation;
                case 22: return Blend.Color;
                case 23: return Blend.Luminance;
                default: return Blend.Normal;
            }
        }

        #region 数値

        public static int Abs(int v)
        {
            return v < 0 ? -v : v;
        }

        public static float Abs(float v)
        {
            return v < 0 ? -v : v;
        }

        public static double Abs(double v)
        {
            return v < 0 ? -v : v;
        }

        public static int Sign(double v)
        {
            return v > 0 ? 1 : v < 0 ? -1 : 0;
        }

        public static int Ceiling(float v)
        {
            return (int)Math.Ceiling(v);
        }

        public static int Ceiling(double v)
        {
            return (int)Math.Ceiling(v);
        }

        public static int Floor(float v)
        {
            return (int)Math.Floor(v);
        }

        public static int Floor(double v)
        {
            return (int)Math.Floor(v);
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static double Max(double a, double b)
        {
            return a > b ? a : b;
        }

        public static double Max(double a, double b, double c)
        {
            return Max(Max(a, b), c);
        }

        public static double Max(double a, double b, double c, double d)
        {
            return Max(Max(a, b), Max(c, d));
        }

        public static int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static double Min(double a, double b)
        {
            return a < b ? a : b;
        }

        public static double Min(double a, double b, double c)
        {
            return Min(Min(a, b), c);
        }

        public static double Min(double a, double b, double c, double d)
        {
            return Min(Min(a, b), Min(c, d));
        }

        #endregion

        #region 型変換

        /// <summary>
        /// 0 から 255 に収めます。
        /// </summary>
        public static byte CastToByte(this int v)
        {
            return v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)v;
        }

        /// <summary>
        /// 0 から 255 に収めて小数を切り捨てます。
        /// </summary>
        public static byte CastToByte(this float v)
        {
            return v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)v;
        }

        /// <summary>
        /// 0 から 255 に収めて小数を切り捨てます。
        /// </summary>
        public static byte CastToByte(this double v)
        {
            return v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)v;
        }

        /// <summary>
        /// 偶数丸めを行い、0 から 255 に収めます。
        /// </summary>
        public static byte RoundToEvenByte(this float v)
        {
            return RoundToEvenByte((double)v);
        }

        /// <summary>
        /// 偶数丸めを行い、0 から 255 に収めます。
        /// </summary>
        public static byte RoundToEvenByte(this double v)
        {
            return v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)Math.Round(v, MidpointRounding.ToEven);
        }

        /// <summary>
        /// 偶数丸めで整数にします。
        /// </summary>
        public static int RoundToEvenInt32(this float v)
        {
            return (int)Math.Round((double)v, MidpointRounding.ToEven);
        }

        /// <summary>
        /// 偶数丸めで整数にします。
        /// </summary>
        public static int RoundToEvenInt32(this double v)
        {
            return (int)Math.Round(v, MidpointRounding.ToEven);
        }

        #endregion

        #region バッファ

        /// <summary>
        /// Writes one colour over the rectangle of a BGRA buffer, alpha included, without blending.
        /// Right and bottom are exclusive; stride is the row length in bytes.
        /// </summary>
        public static void FillRect(this byte[] data, int argb, int left, int top, int right, int bottom, int stride)
        {
            byte b = (byte)argb;
            byte g = (byte)(argb >> 8);
            byte r = (byte)(argb >> 16);
            byte a = (byte)(argb >> 24);
            for (int y = top; y < bottom; y++)
            {
                for (int i = y * stride + (left << 2), end = y * stride + (right << 2); i < end; i += 4)
                {
                    data[i] = b;
                    data[i + 1] = g;
                    data[i + 2] = r;
                    data[i + 3] = a;
                }
            }
        }

        /// <summary>
        /// One BGRA sample at a fractional position of the image, bilinearly interpolated.
        /// </summary>
        public static byte[] Bilinear(this byte[] data, PointF point, int width, int height)
        {
            return InterpolationMethods.Bilinear(data, point, width, height);
        }

        public static IntPtr AddIntPtr(IntPtr ptr, int offset)
        {
            return new IntPtr(ptr.ToInt64() + offset);
        }

        /// <summary>
        /// Reduces the samples to count values. Each value is the sample of largest magnitude in its
        /// share of the data, so peaks survive. Data no longer than count is returned as it is.
        /// </summary>
        public static short[] DownSampling(short[] data, int count)
        {
            if (data.Length <= count)
                return data;
            short[] result = new short[count];
            for (int i = 0; i < count; i++)
            {
                int start = (int)((long)data.Length * i / count);
                int end = (int)((long)data.Length * (i + 1) / count);
                short peak = data[start];
                for (int j = start + 1; j < end; j++)
                {
                    if (Abs((int)data[j]) > Abs((int)peak))
                        peak = data[j];
                }
                result[i] = peak;
            }
            return result;
        }

        #endregion

        #region 描画

        /// <summary>
        /// Draws a one-pixel line from p0 to p1 inside clip. Each pixel is put on the canvas by the
        /// pen at its relative position along the line (0 at p0, 1 at p1).
        /// </summary>
        public static void DrawLine(NBitmap canvas, Rectangle clip, PointF p0, PointF p1, ColorPenBase pen)
        {
            int width = canvas.Width;
            clip.Intersect(new Rectangle(0, 0, width, canvas.Height));
            if (clip.Width <= 0 || clip.Height <= 0)
                return;

            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;

            // Liang-Barsky: the part of the segment inside the clip, as parameters t0..t1.
            double t0 = 0, t1 = 1;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { p0.X - clip.Left, clip.Right - p0.X, p0.Y - clip.Top, clip.Bottom - p0.Y };
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0)
                {
                    if (q[i] < 0)
                        return;
                }
                else
                {
                    double t = q[i] / p[i];
                    if (p[i] < 0)
                    {
                        if (t > t1) return;
                        if (t > t0) t0 = t;
                    }
                    else
                    {
                        if (t < t0) return;
                        if (t < t1) t1 = t;
                    }
                }
            }

            byte[] data = canvas.GetData();
            int steps = Ceiling(Max(Abs(dx), Abs(dy)) * (t1 - t0));
            for (int i = 0; i <= steps; i++)
            {
                double t = steps == 0 ? t0 : t0 + (t1 - t0) * i / steps;
                int x = Floor(p0.X + dx * t);
                int y = Floor(p0.Y + dy * t);
                if (x < clip.Left || x >= clip.Right || y < clip.Top || y >= clip.Bottom)
                    continue;
                pen.Draw(data, (y * width + x) << 2, (float)t);
            }
        }

        /// <summary>
        /// Crossing point of the segments a0-a1 and b0-b1, computed in double precision. When the
        /// segments do not cross (or are parallel) both coordinates are NaN.
        /// </summary>
        public static PointF GetCrossPointDouble(PointF a0, PointF a1, PointF b0, PointF b1)
        {
            double ax = a1.X - a0.X, ay = a1.Y - a0.Y;
            double bx = b1.X - b0.X, by = b1.Y - b0.Y;
            double d = ax * by - ay * bx;
            if (d != 0)
            {
                double cx = b0.X - a0.X, cy = b0.Y - a0.Y;
                double t = (cx * by - cy * bx) / d;
                double u = (cx * ay - cy * ax) / d;
                if (t >= 0 && t <= 1 && u >= 0 && u <= 1)
                    return new PointF((float)(a0.X + ax * t), (float)(a0.Y + ay * t));
            }
            return new PointF(float.NaN, float.NaN);
        }

        /// <summary>
        /// Half of a normalised Gaussian kernel, indexed by the distance from the centre (the last
        /// index is the radius). zone is the blur radius, Ceiling(zone) taps each side, with sigma
        /// zone / 3. fast cuts the kernel at two sigmas instead of three, for fewer taps. A zone of
        /// 0 or less gives the single weight 1.
        /// </summary>
        public static float[] GetGaussian(float zone, bool fast)
        {
            int radius = Ceiling(fast ? zone * 2f / 3f : zone);
            if (radius <= 0)
                return new float[] { 1f };

            double sigma = zone / 3.0;
            double inv = 1.0 / (2 * sigma * sigma);
            double[] w = new double[radius + 1];
            double sum = 0;
            for (int i = 0; i <= radius; i++)
            {
                w[i] = Math.Exp(-i * i * inv);
                sum += i == 0 ? w[i] : w[i] * 2;
            }
            float[] result = new float[radius + 1];
            for (int i = 0; i <= radius; i++)
                result[i] = (float)(w[i] / sum);
            return result;
        }

        /// <summary>
        /// Source image (before effects) of the composition's layer with the item code, at the
        /// composition time given. The caller owns the result. Null when no layer has the code or
        /// the layer has no image.
        /// </summary>
        public static NBitmap GetSourceImage(IComposition composition, int itemCode, double time)
        {
            foreach (ILayer layer in composition.GetLayer())
            {
                if (layer.ItemCode == itemCode)
                {
                    if (layer.HaveVideo || layer.IsImage)
                        return layer.GetSourceImage(layer.ToLocalTime(time));
                    return null;
                }
            }
            return null;
        }

        #endregion
    }
}
