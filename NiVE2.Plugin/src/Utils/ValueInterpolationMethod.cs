/*
 * Interpolates keyframe values of several types between two frames. It uses either a straight line
 * or a Catmull-Rom curve that also reads the keys before and after the segment. The linear forms
 * compute each component directly. The Catmull-Rom forms for points, sizes, vertices and colors
 * split each value into components and pass them to the int or double version. Integer results are
 * rounded half to even, and Catmull-Rom color channels are clamped to 0–255 by ToByte.
 */
using System;
using System.Drawing;
using NiVE2.Drawing;

namespace NiVE2.Plugin.Utils
{
    public static class ValueInterpolationMethod
    {
        #region InterpolationMethods
        /// <summary>
        /// Example: frames 0 and 4 with values 0 and 10 give a slope of 2.5. Time 1 gives 2.5,
        /// which rounds to 2; time 3 gives 7.5, which rounds to 8, because halves go to the even
        /// neighbour.
        /// </summary>
        public static int Linear(double frame1, int value1, double frame2, int value2, double time)
        {
            // frame2 must differ from frame1, since delta is a divisor. A time outside the two
            // frames extrapolates along the same line.
            double delta = frame2 - frame1;
            double a = (value2 - value1) / delta;

            return (int)Math.Round(value1 + a * (time - frame1), 0, MidpointRounding.ToEven);
        }

        public static double Linear(double frame1, double value1, double frame2, double value2, double time)
        {
            double delta = frame2 - frame1;
            double a = (value2 - value1) / delta;

            return value1 + a * (time - frame1);
        }

        /// <summary>
        /// X and Y are interpolated and rounded independently, in the same way as the int version.
        /// </summary>
        public static Point Linear(double frame1, Point value1, double frame2, Point value2, double time)
        {
            double delta = frame2 - frame1;
            double ax = (value2.X - value1.X) / delta;
            double ay = (value2.Y - value1.Y) / delta;

            return new Point(
                (int)Math.Round(value1.X + ax * (time - frame1), 0, MidpointRounding.ToEven),
                (int)Math.Round(value1.Y + ay * (time - frame1), 0, MidpointRounding.ToEven)
            );
        }

        public static Size Linear(double frame1, Size value1, double frame2, Size value2, double time)
        {
            double delta = frame2 - frame1;
            double ax = (value2.Width - value1.Width) / delta;
            double ay = (value2.Height - value1.Height) / delta;

            return new Size(
                (int)Math.Round(value1.Width + ax * (time - frame1), 0, MidpointRounding.ToEven),
                (int)Math.Round(value1.Height + ay * (time - frame1), 0, MidpointRounding.ToEven)
            );
        }

        /// <summary>
        /// The float versions compute in double and only narrow to float at the end, without
        /// rounding.
        /// </summary>
        public static PointF Linear(double frame1, PointF value1, double frame2, PointF value2, double time)
        {
            double delta = frame2 - frame1;
            double ax = (value2.X - value1.X) / delta;
            double ay = (value2.Y - value1.Y) / delta;

            return new PointF(
                (float)(value1.X + ax * (time - frame1)),
                (float)(value1.Y + ay * (time - frame1))
            );
        }

        public static SizeF Linear(double frame1, SizeF value1, double frame2, SizeF value2, double time)
        {
            double delta = frame2 - frame1;
            double ax = (value2.Width - value1.Width) / delta;
            double ay = (value2.Height - value1.Height) / delta;

            return new SizeF(
                (float)(value1.Width + ax * (time - frame1)),
                (float)(value1.Height + ay * (time - frame1))
            );
        }

        /// <summary>
        /// Each of X, Y and Z gets its own slope over the same delta.
        /// </summary>
        public static Vertex Linear(double frame1, Vertex value1, double frame2, Vertex value2, double time)
        {
            double delta = frame2 - frame1;
            double ax = (value2.X - value1.X) / delta;
            double ay = (value2.Y - value1.Y) / delta;
            double az = (value2.Z - value1.Z) / delta;

            return new Vertex(
                value1.X + ax * (time - frame1),
                value1.Y + ay * (time - frame1),
                value1.Z + az * (time - frame1)
            );
        }

        /// <summary>
        /// Each channel is interpolated and rounded on its own, alpha included. For a time between
        /// the two frames, every channel stays between its endpoint values, which keeps it inside
        /// the 0–255 range Color.FromArgb accepts.
        /// </summary>
        public static Color Linear(double frame1, Color value1, double frame2, Color value2, double time)
        {
            double delta = frame2 - frame1;
            double a = (value2.A - value1.A) / delta;
            double r = (value2.R - value1.R) / delta;
            double g = (value2.G - value1.G) / delta;
            double b = (value2.B - value1.B) / delta;

            return Color.FromArgb(
                (int)Math.Round(value1.A + a * (time - frame1), 0, MidpointRounding.ToEven),
                (int)Math.Round(value1.R + r * (time - frame1), 0, MidpointRounding.ToEven),
                (int)Math.Round(value1.G + g * (time - frame1), 0, MidpointRounding.ToEven),
                (int)Math.Round(value1.B + b * (time - frame1), 0, MidpointRounding.ToEven)
            );
        }

        /// <summary>
        /// Uses a cubic Hermite segment from value1 at frame1 to value2 at frame2. value0 and
        /// value3 only shape the tangents. t is the position within the segment: frames 10 and 20
        /// at time 15 give t = 0.5.
        /// </summary>
        public static int CatmullRom(int value0, int value1, int value2, int value3, double frame1, double frame2, double time)
        {
            double t = 1f / (frame2 - frame1) * (time - frame1);
            // The tangent at each end is half the difference of its two neighbours. For values 0,
            // 0, 10, 10, both tangents are 5.
            double v0 = (value2 - value0) / 2d;
            double v1 = (value3 - value1) / 2d;

            double a = t * t;
            double b = a * t;

            // At t = 0 this reduces to value1, and at t = 1 it reduces to value2. For values 0, 0,
            // 10, 10 at t = 0.5, the terms −1.25, 3.75 and 2.5 add up to 5, which is the midpoint.
            return (int)Math.Round((2 * value1 - 2 * value2 + v0 + v1) * b + (-3 * value1 + 3 * value2 - 2 * v0 - v1) * a + (v0 * t) + value1, 0, MidpointRounding.ToEven);
        }

        /// <summary>
        /// The same formula as the int version, without rounding.
        /// </summary>
        public static double CatmullRom(double value0, double value1, double value2, double value3, double frame1, double frame2, double time)
        {
            double t = 1f / (frame2 - frame1) * (time - frame1);
            double v0 = (value2 - value0) / 2;
            double v1 = (value3 - value1) / 2;

            double a = t * t;
            double b = a * t;

            return (2 * value1 - 2 * value2 + v0 + v1) * b + (-3 * value1 + 3 * value2 - 2 * v0 - v1) * a + (v0 * t) + value1;
        }

        /// <summary>
        /// Point and Size components are ints, so the rounding int version is used for each axis.
        /// </summary>
        public static Point CatmullRom(Point value0, Point value1, Point value2, Point value3, double frame1, double frame2, double time)
        {
            return new Point(
                CatmullRom(value0.X, value1.X, value2.X, value3.X, frame1, frame2, time),
                CatmullRom(value0.Y, value1.Y, value2.Y, value3.Y, frame1, frame2, time)
            );
        }

        public static Size CatmullRom(Size value0, Size value1, Size value2, Size value3, double frame1, double frame2, double time)
        {
            return new Size(
                CatmullRom(value0.Width, value1.Width, value2.Width, value3.Width, frame1, frame2, time),
                CatmullRom(value0.Height, value1.Height, value2.Height, value3.Height, frame1, frame2, time)
            );
        }

        /// <summary>
        /// PointF, SizeF and Vertex components go through the double version.
        /// </summary>
        public static PointF CatmullRom(PointF value0, PointF value1, PointF value2, PointF value3, double frame1, double frame2, double time)
        {
            return new PointF(
                (float)CatmullRom(value0.X, value1.X, value2.X, value3.X, frame1, frame2, time),
                (float)CatmullRom(value0.Y, value1.Y, value2.Y, value3.Y, frame1, frame2, time)
            );
        }

        public static SizeF CatmullRom(SizeF value0, SizeF value1, SizeF value2, SizeF value3, double frame1, double frame2, double time)
        {
            return new SizeF(
                (float)CatmullRom(value0.Width, value1.Width, value2.Width, value3.Width, frame1, frame2, time),
                (float)CatmullRom(value0.Height, value1.Height, value2.Height, value3.Height, frame1, frame2, time)
            );
        }

        public static Vertex CatmullRom(Vertex value0, Vertex value1, Vertex value2, Vertex value3, double frame1, double frame2, double time)
        {
            return new Vertex(
                CatmullRom(value0.X, value1.X, value2.X, value3.X, frame1, frame2, time),
                CatmullRom(value0.Y, value1.Y, value2.Y, value3.Y, frame1, frame2, time),
                CatmullRom(value0.Z, value1.Z, value2.Z, value3.Z, frame1, frame2, time)
            );
        }

        /// <summary>
        /// Byte channels resolve to the int overload, since byte converts better to int than to
        /// double. The curve can overshoot its keys: values 0, 255, 255, 0 at t = 0.5 give about
        /// 286.9, which rounds to 287 and is clamped to 255.
        /// </summary>
        public static Color CatmullRom(Color value0, Color value1, Color value2, Color value3, double frame1, double frame2, double time)
        {
            return Color.FromArgb(
                ToByte(CatmullRom(value0.A, value1.A, value2.A, value3.A, frame1, frame2, time)),
                ToByte(CatmullRom(value0.R, value1.R, value2.R, value3.R, frame1, frame2, time)),
                ToByte(CatmullRom(value0.G, value1.G, value2.G, value3.G, frame1, frame2, time)),
                ToByte(CatmullRom(value0.B, value1.B, value2.B, value3.B, frame1, frame2, time))
            );
        }
        #endregion

        /// <summary>
        /// Evaluates a cubic Bézier in Bernstein form. t = 0 gives x1, t = 1 gives x4, and t = 0.5
        /// gives (x1 + 3·x2 + 3·x3 + x4) / 8.
        /// </summary>
        private static double Bezier(double x1, double x2, double x3, double x4, double t)
        {
            double t2 = (1 - t);

            return t2 * t2 * t2 * x1 + 3 * t2 * t2 * t * x2 + 3 * t2 * t * t * x3 + t * t * t * x4;
        }

        /// <summary>
        /// Clamps to the byte range, so out-of-range channels become 0 or 255 instead of wrapping.
        /// </summary>
        private static byte ToByte(int value)
        {
            if (value > 255)
                return 255;
            else if (value < 0)
                return 0;
            else
                return (byte)value;
        }

        /// <summary>
        /// An in-range value is truncated toward zero by the cast, so 12.9 becomes 12.
        /// </summary>
        private static byte ToByte(double value)
        {
            if (value > 255)
                return 255;
            else if (value < 0)
                return 0;
            else
                return (byte)value;
        }
    }
}
