/*
 * Blurs 32-bit pixel buffers in place, four values per pixel with the fourth used as alpha. The
 * filters are box, Gaussian, bilateral, radial, rotational, directional, source-driven
 * variable-radius and iris-shaped lens blurs, each limited to an interest rectangle. Every public
 * method only dispatches: it checks Parallel.CanMultiThreading on each call and runs either a
 * single-threaded twin or a Parallel.For twin of the same algorithm. Most filters read the
 * unchanged input from the bitmap's data array, accumulate alpha-weighted colour and plain alpha
 * into a scratch buffer registered with CacheManager, and only then write the interest pixels
 * back. The separable filters run a vertical pass into scratch and a horizontal pass out of it, so
 * the second pass depends on the first being complete.
 */
using System;
using System.Drawing;

using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Holds no instance state. Every scratch array is local to one call, and the only members
    /// shared between calls are the two constants below, so nothing carries over from one blur to
    /// the next.
    /// </summary>
    internal static class Blur
    {
        #region Constants

        /// <summary>
        /// Scales a byte to 0..1 in double precision. The summed-area table stores premultiplied
        /// colour and alpha on that scale, and its results are multiplied back by byte.MaxValue
        /// when written.
        /// </summary>
        private const double Inverse255 = 1d / 255;
        /// <summary>
        /// Float twin of Inverse255. CombineBlur uses it to turn a kernel index into a fraction of
        /// zone, and LensBlur uses it to turn an iris alpha byte into a 0..1 tap weight.
        /// </summary>
        private const float Inverse255F = 1f / 255;

        #endregion

        #region Public Methods

        /// <summary>
        /// Box blur whose radius zone may be fractional. Only pixels inside interest change. The
        /// threading choice is made again on every call rather than remembered.
        /// </summary>
        public static void NormalBlur(NBitmap image, Rectangle interest, float zone)
        {
            if(Parallel.CanMultiThreading)
            {
                NormalBlurMT(image, interest, zone);
            }
            else
            {
                NormalBlurST(image, interest, zone);
            }
        }

        /// <summary>
        /// Float-buffer overload of NormalBlur. It applies the same box weights but stores results
        /// as floats, with no rounding to bytes between or after the passes.
        /// </summary>
        public static void NormalBlur(FloatingBitmap image, Rectangle interest, float zone)
        {
            if(Parallel.CanMultiThreading)
            {
                NormalBlurMT(image, interest, zone);
            }
            else
            {
                NormalBlurST(image, interest, zone);
            }
        }

        /// <summary>
        /// Box blur along columns only. Pixels outside interest are neither read nor written, so
        /// the window shrinks and is renormalised at the interest's top and bottom edges.
        /// </summary>
        public static void VerticalNormalBlur(NBitmap image, Rectangle interest, float zone)
        {
            if(Parallel.CanMultiThreading)
            {
                VerticalNormalBlurMT(image, interest, zone);
            }
            else
            {
                VerticalNormalBlurST(image, interest, zone);
            }
        }

        /// <summary>
        /// Box blur along rows only. Like VerticalNormalBlur, it neither reads nor writes outside
        /// interest.
        /// </summary>
        public static void HorizonalNormalBlur(NBitmap image, Rectangle interest, float zone)
        {
            if(Parallel.CanMultiThreading)
            {
                HorizonalNormalBlurMT(image, interest, zone);
            }
            else
            {
                HorizonalNormalBlurST(image, interest, zone);
            }
        }

        /// <summary>
        /// Box-blurs the single byte at offset channel (0 to 3) in each pixel. There is no alpha
        /// weighting, so every tap counts by its box weight alone, and the other three bytes of
        /// each pixel are left as they are.
        /// </summary>
        public static void ChannelNormalBlur(NBitmap image, Rectangle interest, float zone, int channel)
        {
            if(Parallel.CanMultiThreading)
            {
                ChannelNormalBlurMT(image, interest, zone, channel);
            }
            else
            {
                ChannelNormalBlurST(image, interest, zone, channel);
            }
        }

        /// <summary>
        /// Separable Gaussian blur. zone and fast go straight to Util.GetGaussian, and the array it
        /// returns sets both the tap weights and the radius of both passes.
        /// </summary>
        public static void GaussianBlur(NBitmap image, Rectangle interest, float zone, bool fast)
        {
            if(Parallel.CanMultiThreading)
            {
                GaussianBlurMT(image, interest, zone, fast);
            }
            else
            {
                GaussianBlurST(image, interest, zone, fast);
            }
        }

        /// <summary>
        /// Float-buffer overload of GaussianBlur. Results keep full float precision and are not
        /// limited to byte values.
        /// </summary>
        public static void GaussianBlur(FloatingBitmap image, Rectangle interest, float zone, bool fast)
        {
            if(Parallel.CanMultiThreading)
            {
                GaussianBlurMT(image, interest, zone, fast);
            }
            else
            {
                GaussianBlurST(image, interest, zone, fast);
            }
        }

        /// <summary>
        /// Gaussian blur along columns only. Its taps may reach any row of the image, but it writes
        /// only interest pixels.
        /// </summary>
        public static void VerticalGaussianBlur(NBitmap image, Rectangle interest, float zone, bool fast)
        {
            if(Parallel.CanMultiThreading)
            {
                VerticalGaussianBlurMT(image, interest, zone, fast);
            }
            else
            {
                VerticalGaussianBlurST(image, interest, zone, fast);
            }
        }

        /// <summary>
        /// Gaussian blur along rows only. Its taps may reach any column of the image, but it writes
        /// only interest pixels.
        /// </summary>
        public static void HorizonalGaussianBlur(NBitmap image, Rectangle interest, float zone, bool fast)
        {
            if(Parallel.CanMultiThreading)
            {
                HorizonalGaussianBlurMT(image, interest, zone, fast);
            }
            else
            {
                HorizonalGaussianBlurST(image, interest, zone, fast);
            }
        }

        /// <summary>
        /// Gaussian-blurs the single byte at offset channel in each pixel, with no alpha weighting.
        /// The other bytes stay as they are.
        /// </summary>
        public static void ChannelGaussianBlur(NBitmap image, Rectangle interest, float zone, int channel, bool fast)
        {
            if(Parallel.CanMultiThreading)
            {
                ChannelGaussianBlurMT(image, interest, zone, channel, fast);
            }
            else
            {
                ChannelGaussianBlurST(image, interest, zone, channel, fast);
            }
        }

        /// <summary>
        /// Streaks each interest pixel along the line towards pos, over a length that grows with
        /// the pixel's distance from pos. With interpolation, samples are taken bilinearly at
        /// fractional positions; without it, they come from truncated pixel coordinates.
        /// </summary>
        public static void RadialBlur(NBitmap image, Rectangle interest, float zone, PointF pos, bool interpolation)
        {
            if(Parallel.CanMultiThreading)
            {
                RadialBlurMT(image, interest, zone, pos, interpolation);
            }
            else
            {
                RadialBlurST(image, interest, zone, pos, interpolation);
            }
        }

        /// <summary>
        /// Smears each interest pixel along a short arc around pos. The arc's angular span grows
        /// with the square root of the pixel's distance from pos, and interpolation chooses the
        /// sampling mode as in RadialBlur.
        /// </summary>
        public static void RotateBlur(NBitmap image, Rectangle interest, float zone, PointF pos, bool interpolation)
        {
            if(Parallel.CanMultiThreading)
            {
                RotateBlurMT(image, interest, zone, pos, interpolation);
            }
            else
            {
                RotateBlurST(image, interest, zone, pos, interpolation);
            }
        }

        /// <summary>
        /// Gaussian blur whose spatial weights are multiplied by a colour-similarity weight. That
        /// weight falls off with the difference in squared colour magnitude between a tap and the
        /// centre pixel, and a larger csigma widens the falloff.
        /// </summary>
        public static void BilateralBlur(NBitmap image, Rectangle interest, float zone, float csigma, bool fast)
        {
            if(Parallel.CanMultiThreading)
            {
                BilateralBlurMT(image, interest, zone, csigma, fast);
            }
            else
            {
                BilateralBlurST(image, interest, zone, csigma, fast);
            }
        }

        /// <summary>
        /// Blur along the direction given by angle in degrees. With fast, the image is drawn
        /// rotated onto a scratch canvas, box-blurred along rows and drawn back. Otherwise each
        /// pixel averages bilinear samples spread along the direction.
        /// </summary>
        public static void DirectionalBlur(NBitmap image, Rectangle interest, float zone, float angle, bool fast)
        {
            if(fast)
            {
                if(Parallel.CanMultiThreading)
                {
                    FastDirectionalBlurMT(image, interest, zone, angle);
                }
                else
                {
                    FastDirectionalBlurST(image, interest, zone, angle);
                }
            }
            else
            {
                if(Parallel.CanMultiThreading)
                {
                    DirectionalBlurMT(image, interest, zone, angle);
                }
                else
                {
                    DirectionalBlurST(image, interest, zone, angle);
                }
            }
        }

        /// <summary>
        /// Blurs image with a per-pixel radius taken from the matching pixel of source and scaled
        /// to at most zone. Normally high source values blur most; with inverse, low source values
        /// do. fast replaces the Gaussian kernels with summed-area box averages whose half-size is
        /// at most zone * 0.5.
        /// </summary>
        public static void CombineBlur(NBitmap image, NBitmap source, Rectangle interest, float zone, bool inverse, bool fast)
        {
            if(Parallel.CanMultiThreading)
            {
                if(fast)
                {
                    SummedAreaCombineBlurMT(image, source, interest, zone, inverse);
                }
                else
                {
                    CombineBlurMT(image, source, interest, zone, inverse);
                }
            }
            else
            {
                if(fast)
                {
                    SummedAreaCombineBlurST(image, source, interest, zone, inverse);
                }
                else
                {
                    CombineBlurST(image, source, interest, zone, inverse);
                }
            }
        }

        /// <summary>
        /// Lens blur. Each interest pixel becomes a powerBase-exponential average over an
        /// iris-shaped neighbourhood. With source null, iris[0] shapes every pixel; otherwise the
        /// alpha byte of source selects the iris pixel by pixel.
        /// </summary>
        public static void LensBlur(NBitmap image, NBitmap source, Rectangle interest, NBitmap[] iris, double powerBase)
        {
            if(Parallel.CanMultiThreading)
            {
                LensBlurMT(image, source, interest, iris, powerBase);
            }
            else
            {
                LensBlurST(image, source, interest, iris, powerBase);
            }
        }

        #endregion

        #region Private Methods
        //Single Thread

        //Normal
        private static void NormalBlurST(NBitmap image, Rectangle interest, float zone)
        {
            //initialize value ->
            int paddingZone = (int)Math.Ceiling(zone);
            // zminusz is how far the rounded-up radius paddingZone overshoots zone, and fz is the
            // share of a tap left after that overshoot. Zone 2.5 gives paddingZone 3 with both
            // shares at 0.5. Zone 2 gives paddingZone 2, zminusz 0 and fz 1, so every tap counts
            // whole.
            float zminusz = paddingZone - zone;
            float fz = 1 - zminusz;

            // The vertical pass runs over the interest columns widened by paddingZone on each side
            // and clamped to 0 and the image width. Its rows are not widened at all.
            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone, image.Width);
            // The vertical pass reads only rows from interest.Top up to interest.Bottom, and the
            // horizontal pass reads only interest columns, so pixels outside interest never reach
            // the output. The window is therefore renormalised at the interest edges just as it is
            // at image edges.
            int height = interest.Bottom;

            int imageWidth = image.Width;
            int imageHeight = image.Height;

            // Pixel (px, py) occupies bytes (py * imageWidth + px) << 2 through that offset plus
            // 3. Throughout these blurs, bytes 0 to 2 are treated as colour and byte 3 as alpha.
            byte[] data = image.GetData();

            // The scratch size is reported to the cache manager in bytes before the allocation,
            // and the array is then registered with the same size. The float-buffer methods
            // multiply the element count by sizeof(float) for the same reason.
            CacheManager.Manager.DemandTemporalMemory(data.Length);
            // temp receives the vertical result and starts zeroed. A pixel whose window holds no
            // alpha is never written, so it stays all zero for the horizontal pass.
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);
            //<- initialize value

            int acx, acy, ucx, ucy;
            // sc, sr and sg each sum one of bytes 0, 1 and 2 times alpha times tap weight. sb sums
            // alpha times tap weight, and sa sums the tap weights alone. Output colour is sc / sb,
            // sr / sb and sg / sb, and output alpha is sb / sa.
            float sa, sr, sg, sb, sc;
            float uc;

            //x not interest
            for(int xc = x; xc < width; xc++)
            {
                //initialize value ->
                sa = 0;
                sb = 0;
                sg = 0;
                sr = 0;
                sc = 0;
                acx = 0;
                //<- initialize value

                //y search edge
                for(int yc = y - paddingZone; yc < height; yc++)
                {
                    //register work pixel location
                    ucy = yc - paddingZone;

                    //remove unneccessary pixel
                    if(ucy >= y)
                    {
                        // The yc loop starts paddingZone rows above y only to load the window;
                        // nothing is removed or written until the rows involved reach y. In this
                        // step the row paddingZone above yc leaves the window with its fz share.
                        acx = (ucy * imageWidth + xc) << 2;
                        // Scaling colour by alpha times weight means a transparent neighbour still
                        // adds its weight to sa but adds nothing to the colour sums or to sb, so
                        // it cannot tint the result.
                        uc = data[acx + 3] * fz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        // sb falls by the same alpha-weighted amount and sa by the bare tap
                        // weight, so both remain exact running sums of whatever is in the window.
                        sb -= uc;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucy++;
                    // The zminusz share of a row leaves one step before its fz share, and it
                    // enters one step after it. When zone is a whole number, zminusz is zero and
                    // both fractional branches are skipped.
                    if(zminusz > 0 && ucy >= y)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        uc = data[acx + 3] * zminusz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucy = yc + paddingZone;
                    // Row yc + paddingZone enters with weight fz; one step later, as yc +
                    // paddingZone - 1, it gains its zminusz share. Traced for zone 2.5, output row
                    // yc holds rows yc-2 and yc+3 at 0.5 and rows yc-1 to yc+2 at 1, a total
                    // weight of 5, twice zone. For zone 2 it holds rows yc-1 to yc+2 at weight 1.
                    if(ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        uc = data[acx + 3] * fz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += fz;
                    }

                    //accumulation
                    ucy--;
                    // ucy >= y stops the first warm-up step from adding row y - 1, which lies
                    // above interest.
                    if(zminusz > 0 && ucy >= y && ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        uc = data[acx + 3] * zminusz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += zminusz;
                    }

                    //write
                    if(yc >= y && sb > 0)
                    {
                        // Writes only rows inside interest, and only when the window holds some
                        // alpha. A window made entirely of transparent pixels leaves temp at zero.
                        acx = (yc * imageWidth + xc) << 2;
                        // Colour is divided by the alpha-weighted total and alpha by the tap
                        // total. With two taps of weight 1, one opaque and one transparent, the
                        // colour comes wholly from the opaque pixel and alpha is 127.5 before
                        // Util.RoundToEvenByte.
                        uc = 1 / sb;
                        temp[acx] = Util.RoundToEvenByte(sc * uc);
                        temp[acx + 1] = Util.RoundToEvenByte(sr * uc);
                        temp[acx + 2] = Util.RoundToEvenByte(sg * uc);
                        temp[acx + 3] = Util.RoundToEvenByte(sb / sa);
                    }
                }
            }
            //<- x not interest

            //y not interest
            x = interest.Left;
            // The horizontal pass reads temp, so x and width go back to the interest columns. Taps
            // left of interest.Left, or at or beyond interest.Right, are never read.
            width = interest.Right;
            // Rows are independent here. Each yc restarts its sums and slides a window along x
            // exactly as the vertical pass slid along y, including the paddingZone warm-up steps.
            for(int yc = y; yc < height; yc++)
            {
                //initialize value ->
                sa = 0;
                sb = 0;
                sg = 0;
                sr = 0;
                sc = 0;
                ucy = 0;
                //<- initialize value

                //x search edge
                for(int xc = x - paddingZone; xc < width; xc++)
                {
                    //register work pixel location
                    ucx = xc - paddingZone;

                    //remove unnecessary pixel
                    if(ucx >= x)
                    {
                        ucy = (yc * imageWidth + ucx) << 2;
                        // Same two-part leaving as in the vertical pass, now along the row in
                        // temp: the column paddingZone behind xc drops its fz share.
                        uc = temp[ucy + 3] * fz;

                        sc -= temp[ucy] * uc;
                        sr -= temp[ucy + 1] * uc;
                        sg -= temp[ucy + 2] * uc;
                        sb -= uc;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucx++;
                    if(zminusz > 0 && ucx >= x)
                    {
                        ucy = (yc * imageWidth + ucx) << 2;
                        uc = temp[ucy + 3] * zminusz;

                        sc -= temp[ucy] * uc;
                        sr -= temp[ucy + 1] * uc;
                        sg -= temp[ucy + 2] * uc;
                        sb -= uc;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucx = xc + paddingZone;
                    // ucx < width keeps the window from reading temp at or beyond interest.Right.
                    if(ucx < width)
                    {
                        ucy = (yc * imageWidth + ucx) << 2;
                        uc = temp[ucy + 3] * fz;

                        sc += temp[ucy] * uc;
                        sr += temp[ucy + 1] * uc;
                        sg += temp[ucy + 2] * uc;
                        sb += uc;
                        sa += fz;
                    }

                    //accumulation
                    ucx--;
                    // The zminusz share of the column just behind the leading edge enters one step
                    // after its fz share, matching the vertical scheme.
                    if(zminusz > 0 && ucx >= x && ucx < width)
                    {
                        ucy = (yc * imageWidth + ucx) << 2;
                        uc = temp[ucy + 3] * zminusz;

                        sc += temp[ucy] * uc;
                        sr += temp[ucy + 1] * uc;
                        sg += temp[ucy + 2] * uc;
                        sb += uc;
                        sa += zminusz;
                    }

                    //write
                    if(xc >= x && sb > 0)
                    {
                        // Writes back into data only inside interest, and only when the window has
                        // alpha. Otherwise the original pixel stays, unlike the vertical pass,
                        // where such pixels stay zero in temp.
                        ucy = (yc * imageWidth + xc) << 2;
                        uc = 1 / sb;
                        data[ucy] = Util.RoundToEvenByte(sc * uc);
                        data[ucy + 1] = Util.RoundToEvenByte(sr * uc);
                        data[ucy + 2] = Util.RoundToEvenByte(sg * uc);
                        data[ucy + 3] = Util.RoundToEvenByte(sb / sa);
                    }
                }
            }
            //<- y not interest
        }

        /// <summary>
        /// Float overload of the box blur. It uses the same sliding windows, column ranges and
        /// write conditions as the byte version, but data and temp are float arrays, so values are
        /// stored without rounding and without conversion to bytes.
        /// </summary>
        private static void NormalBlurST(FloatingBitmap image, Rectangle interest, float zone)
        {
            //initialize value ->
            int paddingZone = (int)Math.Ceiling(zone);
            float zminusz = paddingZone - zone;
            float fz = 1 - zminusz;

            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone, image.Width);
            int height = interest.Bottom;

            int imageWidth = image.Width;
            int imageHeight = image.Height;

            float[] data = image.GetData();

            // The size is in bytes, four per float element, both for the demand and for the
            // weak-cache registration.
            CacheManager.Manager.DemandTemporalMemory(data.Length * sizeof(float));
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));
            //<- initialize value

            int acx, acy, ucx, ucy;
            float sa, sr, sg, sb, sc;
            float uc;

            //x not interest
            for(int xc = x; xc < width; xc++)
            {
                //initialize value ->
                sa = 0;
                sb = 0;
                sg = 0;
                sr = 0;
                sc = 0;
                acx = 0;
                //<- initialize value

                //y search edge
                for(int yc = y - paddingZone; yc < height; yc++)
                {
                    //register work pixel location
                    ucy = yc - paddingZone;

                    //remove unneccessary pixel
                    if(ucy >= y)
                    {
                        // Identical window bookkeeping to the byte overload: each row enters and
                        // leaves in an fz part and a zminusz part, and nothing above y is read.
                        acx = (ucy * imageWidth + xc) << 2;
                        uc = data[acx + 3] * fz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucy++;
                    if(zminusz > 0 && ucy >= y)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        uc = data[acx + 3] * zminusz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucy = yc + paddingZone;
                    if(ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        uc = data[acx + 3] * fz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += fz;
                    }

                    //accumulation
                    ucy--;
                    if(zminusz > 0 && ucy >= y && ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        uc = data[acx + 3] * zminusz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += zminusz;
                    }

                    //write
                    if(yc >= y && sb > 0)
                    {
                        acx = (yc * imageWidth + xc) << 2;
                        uc = 1 / sb;
                        // The mean goes straight into temp, so no rounding happens between the two
                        // passes, unlike the byte overload.
                        temp[acx] = sc * uc;
                        temp[acx + 1] = sr * uc;
                        temp[acx + 2] = sg * uc;
                        temp[acx + 3] = sb / sa;
                    }
                }
            }
            //<- x not interest

            //y not interest
            x = interest.Left;
            width = interest.Right;
            // Second pass over the interest rows, reading temp only within the interest columns.
            // See the byte overload for the traced window layout.
            for(int yc = y; yc < height; yc++)
            {
                //initialize value ->
                sa = 0;
                sb = 0;
                sg = 0;
                sr = 0;
                sc = 0;
                ucy = 0;
                //<- initialize value

                //x search edge
                for(int xc = x - paddingZone; xc < width; xc++)
                {
                    //register work pixel location
                    ucx = xc - paddingZone;

                    //remove unnecessary pixel
                    if(ucx >= x)
                    {
                        ucy = (yc * imageWidth + ucx) << 2;
                        uc = temp[ucy + 3] * fz;

                        sc -= temp[ucy] * uc;
                        sr -= temp[ucy + 1] * uc;
                        sg -= temp[ucy + 2] * uc;
                        sb -= uc;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucx++;
                    if(zminusz > 0 && ucx >= x)
                    {
                        ucy = (yc * imageWidth + ucx) << 2;
                        uc = temp[ucy + 3] * zminusz;

                        sc -= temp[ucy] * uc;
                        sr -= temp[ucy + 1] * uc;
                        sg -= temp[ucy + 2] * uc;
                        sb -= uc;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucx = xc + paddingZone;
                    if(ucx < width)
                    {
                        ucy = (yc * imageWidth + ucx) << 2;
                        uc = temp[ucy + 3] * fz;

                        sc += temp[ucy] * uc;
                        sr += temp[ucy + 1] * uc;
                        sg += temp[ucy + 2] * uc;
                        sb += uc;
                        sa += fz;
                    }

                    //accumulation
                    ucx--;
                    if(zminusz > 0 && ucx >= x && ucx < width)
                    {
                        ucy = (yc * imageWidth + ucx) << 2;
                        uc = temp[ucy + 3] * zminusz;

                        sc += temp[ucy] * uc;
                        sr += temp[ucy + 1] * uc;
                        sg += temp[ucy + 2] * uc;
                        sb += uc;
                        sa += zminusz;
                    }

                    //write
                    if(xc >= x && sb > 0)
                    {
                        ucy = (yc * imageWidth + xc) << 2;
                        uc = 1 / sb;
                        // Final values are stored unrounded; pixels whose window holds no alpha
                        // keep their original floats.
                        data[ucy] = sc * uc;
                        data[ucy + 1] = sr * uc;
                        data[ucy + 2] = sg * uc;
                        data[ucy + 3] = sb / sa;
                    }
                }
            }
            //<- y not interest
        }

        /// <summary>
        /// Runs only the vertical sliding window of NormalBlur, over interest columns and interest
        /// rows only, then copies the interest rows back from temp.
        /// </summary>
        private static void VerticalNormalBlurST(NBitmap image, Rectangle interest, float zone)
        {
            //initialize value ->
            int paddingZone = (int)Math.Ceiling(zone);
            float zminusz = paddingZone - zone;
            float fz = 1 - zminusz;

            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;

            int imageWidth = image.Width;
            int imageHeight = image.Height;
            // Bytes per interest row, the length of each block copied back from temp at the end.
            int line = interest.Width << 2;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);
            //<- initialize value

            int acx;
            float sa, sr, sg, sb, sc;
            float uc;

            //x not interest
            for(int xc = x; xc < width; xc++)
            {
                //initialize value ->
                sa = 0;
                sb = 0;
                sg = 0;
                sr = 0;
                sc = 0;
                acx = 0;
                //<- initialize value

                //y search edge
                for(int yc = y - paddingZone; yc < height; yc++)
                {
                    //register work pixel location
                    int ucy = yc - paddingZone;

                    //remove unneccessary pixel
                    if(ucy >= y)
                    {
                        // Same two-part window as NormalBlur: each row enters with fz and then
                        // zminusz, and leaves with zminusz and then fz. The warm-up steps before y
                        // only load rows.
                        acx = (ucy * imageWidth + xc) << 2;
                        uc = data[acx + 3] * fz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucy++;
                    if(zminusz > 0 && ucy >= y)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        uc = data[acx + 3] * zminusz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucy = yc + paddingZone;
                    if(ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        uc = data[acx + 3] * fz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += fz;
                    }

                    //accumulation
                    ucy--;
                    if(zminusz > 0 && ucy >= y && ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        uc = data[acx + 3] * zminusz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += zminusz;
                    }

                    //write
                    if(yc >= y && sb > 0)
                    {
                        // Pixels whose window holds no alpha are skipped here and stay zero in
                        // temp.
                        acx = (yc * imageWidth + xc) << 2;
                        uc = 1 / sb;
                        temp[acx] = Util.RoundToEvenByte(sc * uc);
                        temp[acx + 1] = Util.RoundToEvenByte(sr * uc);
                        temp[acx + 2] = Util.RoundToEvenByte(sg * uc);
                        temp[acx + 3] = Util.RoundToEvenByte(sb / sa);
                    }
                }
            }
            //<- x not interest

            for(int yc = y; yc < height; yc++)
            {
                // The shift binds more loosely than the addition, so this is (yc * imageWidth + x)
                // << 2, the byte offset of the row's first interest pixel.
                int acx2 = yc * imageWidth + x << 2;
                // Copies the whole interest span of the row. Pixels skipped above therefore come
                // back as all-zero bytes rather than keeping their old values.
                Buffer.BlockCopy(temp, acx2, data, acx2, line);
            }
        }

        /// <summary>
        /// Runs only the horizontal sliding window of NormalBlur over interest rows and columns,
        /// reading data and writing temp, then copies the interest rows back.
        /// </summary>
        private static void HorizonalNormalBlurST(NBitmap image, Rectangle interest, float zone)
        {
            //initialize value ->
            int paddingZone = (int)Math.Ceiling(zone);
            float zminusz = paddingZone - zone;
            float fz = 1 - zminusz;

            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;

            int imageWidth = image.Width;
            int imageHeight = image.Height;
            int line = interest.Width << 2;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);
            //<- initialize value

            int acx;
            float sa, sr, sg, sb, sc;
            float uc;

            //y not interest
            for(int yc = y; yc < height; yc++)
            {
                //initialize value ->
                sa = 0;
                sb = 0;
                sg = 0;
                sr = 0;
                sc = 0;
                acx = 0;
                //<- initialize value

                //x search edge
                for(int xc = x - paddingZone; xc < width; xc++)
                {
                    //register work pixel location
                    int ucx = xc - paddingZone;

                    //remove unnecessary pixel
                    if(ucx >= x)
                    {
                        // The window slides along x between interest.Left and interest.Right;
                        // columns outside interest are never read. The xc loop starts paddingZone
                        // early only to load the window.
                        acx = (yc * imageWidth + ucx) << 2;
                        uc = data[acx + 3] * fz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= fz;
                    }

                    //remove unnecessary pixel
                    ucx++;
                    if(zminusz > 0 && ucx >= x)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        uc = data[acx + 3] * zminusz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucx = xc + paddingZone;
                    // A column enters with weight fz when it is paddingZone ahead of xc, and gains
                    // its zminusz share one step later.
                    if(ucx < width)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        uc = data[acx + 3] * fz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += fz;
                    }

                    //accumulation
                    ucx--;
                    if(zminusz > 0 && ucx >= x && ucx < width)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        uc = data[acx + 3] * zminusz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += zminusz;
                    }

                    //write
                    if(xc >= x && sb > 0)
                    {
                        // Only interest pixels whose window holds alpha are written. The rest
                        // remain zero in temp and are copied back as zero.
                        acx = (yc * imageWidth + xc) << 2;
                        uc = 1 / sb;
                        temp[acx] = Util.RoundToEvenByte(sc * uc);
                        temp[acx + 1] = Util.RoundToEvenByte(sr * uc);
                        temp[acx + 2] = Util.RoundToEvenByte(sg * uc);
                        temp[acx + 3] = Util.RoundToEvenByte(sb / sa);
                    }
                }
            }
            //<- y not interest

            for(int yc = y; yc < height; yc++)
            {
                // Same offset as (yc * imageWidth + x) << 2, because the addition binds tighter
                // than the shift.
                int acx2 = yc * imageWidth + x << 2;
                Buffer.BlockCopy(temp, acx2, data, acx2, line);
            }
        }

        /// <summary>
        /// Two-pass box blur of one byte per pixel. The vertical pass reads byte channel of each
        /// pixel from data into a temp that holds one byte per pixel, and the horizontal pass
        /// writes the result back into that same byte.
        /// </summary>
        private static void ChannelNormalBlurST(NBitmap image, Rectangle interest, float zone, int channel)
        {
            //initialize value ->
            int paddingZone = (int)Math.Ceiling(zone);
            float zminusz = paddingZone - zone;
            float fz = 1 - zminusz;

            // As in NormalBlur, columns widen by paddingZone on each side for the vertical pass,
            // clamped to the image; rows stay within interest.
            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone, image.Width);
            int height = interest.Bottom;

            int imageWidth = image.Width;
            int imageHeight = image.Height;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            // One entry per pixel, a quarter of the length of the four-byte-per-pixel data array.
            // It is indexed by yc * imageWidth + xc without the shift.
            byte[] temp = new byte[data.Length >> 2];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);
            //<- initialize value

            int acx, acy;
            // sc sums the channel value times tap weight, and sa sums the tap weights. There is no
            // alpha weighting, so a transparent pixel counts as much as an opaque one.
            float sa, sc;

            //x not interest
            for(int xc = x; xc < width; xc++)
            {
                //initialize value ->
                sa = 0;
                sc = 0;
                acx = 0;
                //<- initialize value

                //y search edge
                for(int yc = y - paddingZone; yc < height; yc++)
                {
                    //register work pixel location
                    acy = yc - paddingZone;

                    //remove unneccessary pixel
                    if(acy >= y)
                    {
                        acx = (acy * imageWidth + xc) << 2;
                        // channel is added after the shift, so it must be 0 to 3 to stay inside
                        // the pixel.
                        acx += channel;

                        sc -= data[acx] * fz;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    acy++;
                    if(zminusz > 0 && acy >= y)
                    {
                        acx = (acy * imageWidth + xc) << 2;
                        acx += channel;

                        sc -= data[acx] * zminusz;
                        sa -= zminusz;
                    }

                    //accumulation
                    acy = yc + paddingZone;
                    // The leading row enters with weight fz. Its zminusz share follows one step
                    // later through the branch below, as in NormalBlur.
                    if(acy < height)
                    {
                        acx = (acy * imageWidth + xc) << 2;
                        acx += channel;

                        sc += data[acx] * fz;
                        sa += fz;
                    }

                    //accumulation
                    acy--;
                    if(zminusz > 0 && acy >= y && acy < height)
                    {
                        acx = (acy * imageWidth + xc) << 2;
                        acx += channel;

                        sc += data[acx] * zminusz;
                        sa += zminusz;
                    }

                    //write
                    if(yc >= y && sc > 0)
                    {
                        // Written only when the window sum is positive. A window of zeros leaves
                        // temp at 0, which the horizontal pass then reads as 0.
                        acx = yc * imageWidth + xc;
                        // Plain mean of the window. For zone 1 the window is rows yc and yc+1 at
                        // weight 1, so values 10 and 30 give 20.
                        temp[acx] = Util.RoundToEvenByte(sc / sa);
                    }
                }
            }
            //<- x not interest

            //y not interest
            x = interest.Left;
            // Back to the interest columns for the horizontal pass over temp.
            width = interest.Right;
            for(int yc = y; yc < height; yc++)
            {
                //initialize value ->
                sa = 0;
                sc = 0;
                acx = 0;
                //<- initialize value

                //x search edge
                for(int xc = x - paddingZone; xc < width; xc++)
                {
                    //register work pixel location
                    acy = xc - paddingZone;

                    //remove unnecessary pixel
                    if(acy >= x)
                    {
                        // temp is indexed per pixel, so there is no shift and no channel offset
                        // here.
                        acx = yc * imageWidth + acy;

                        sc -= temp[acx] * fz;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    acy++;
                    if(zminusz > 0 && acy >= x)
                    {
                        acx = yc * imageWidth + acy;

                        sc -= temp[acx] * zminusz;
                        sa -= zminusz;
                    }

                    //accumulation
                    acy = xc + paddingZone;
                    if(acy < width)
                    {
                        acx = yc * imageWidth + acy;

                        sc += temp[acx] * fz;
                        sa += fz;
                    }

                    //accumulation
                    acy--;
                    if(zminusz > 0 && acy >= x && acy < width)
                    {
                        acx = yc * imageWidth + acy;

                        sc += temp[acx] * zminusz;
                        sa += zminusz;
                    }

                    //write
                    if(xc >= x && sc > 0)
                    {
                        // Writes the mean into the chosen byte only. When the window sum is 0, the
                        // pixel's byte keeps its old value.
                        acx = (yc * imageWidth + xc) << 2;
                        acx += channel;

                        data[acx] = Util.RoundToEvenByte(sc / sa);
                    }
                }
            }
            //<- y not interest
        }

        //Gaussian
        private static void GaussianBlurST(NBitmap image, Rectangle interest, float zone, bool fast)
        {
            //initialize value ->
            float[] gaussian = Util.GetGaussian(zone, fast);
            // Util.GetGaussian's array is read as half of a symmetric kernel: the tap at offset d
            // weighs gaussian[|d|], so the last index is the radius. An array of 4 values gives
            // taps from -3 to +3.
            int paddingZone = gaussian.Length - 1;

            // The vertical pass covers the interest columns plus paddingZone on the left and twice
            // paddingZone on the right, clamped to the image. The horizontal pass reads temp up to
            // paddingZone beyond interest on either side, and these columns cover that.
            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone + paddingZone, image.Width);
            // Output rows stay within interest for both passes, but the vertical taps may read
            // rows anywhere in the image.
            int height = interest.Bottom;

            int imageHeight = image.Height;
            int imageWidth = image.Width;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length * sizeof(float));
            // The float scratch keeps the vertical result unrounded, so rounding to bytes happens
            // only once, in the horizontal pass.
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));
            //initialize value <-

            int tx, ty;
            // sc, sr and sg hold bytes 0 to 2 times alpha times tap weight; sb holds alpha times
            // tap weight; sa holds the tap weight. Colour is sc / sb and the rest, and alpha is sb
            // / sa, as in NormalBlur.
            float sa, sr, sg, sb, sc;
            float fc;
            float equation;

            //include x & y
            for(int yc = y; yc < height; yc++)
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    sa = 0;
                    sb = 0;
                    sg = 0;
                    sr = 0;
                    sc = 0;
                    fc = 0;
                    equation = 0;
                    tx = 0;
                    //<- initialize value

                    for(int xLimit = yc + paddingZone + 1, yi = -paddingZone + yc; yi < xLimit; yi++)
                    {
                        // Taps above or below the image are skipped rather than clamped. sa then
                        // sums only the weights actually used, so near an edge the remaining taps
                        // are renormalised.
                        if(yi > -1 && yi < imageHeight)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - yc)];
                            tx = (yi * imageWidth + xc) << 2;

                            //cache alpha
                            fc = data[tx + 3] * equation;

                            //cache rgba with fx
                            sc += data[tx] * fc;
                            sr += data[tx + 1] * fc;
                            sg += data[tx + 2] * fc;
                            sb += fc;

                            //cache alpha
                            sa += equation;
                        }
                    }

                    //assign temp ->
                    if(sb > 0)
                    {
                        // Only pixels whose taps carry some alpha are written. The others stay
                        // zero in temp and add nothing in the horizontal pass.
                        fc = 1 / sb;
                        tx = (yc * imageWidth + xc) << 2;

                        temp[tx] = sc * fc;
                        temp[tx + 1] = sr * fc;
                        temp[tx + 2] = sg * fc;
                        temp[tx + 3] = sb / sa;
                    }
                    //<- assign temp
                }
            }

            //not include x & y
            x = interest.Left;
            // Horizontal pass over the interest columns. Each pixel of row yc reads only row yc of
            // temp.
            width = interest.Right;

            for(int yc = y; yc < height; yc++)
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    sa = 0;
                    sb = 0;
                    sg = 0;
                    sr = 0;
                    sc = 0;
                    fc = 0;
                    equation = 0;
                    ty = 0;
                    //<- initialize value

                    for(int xLimit = xc + paddingZone + 1, yi = -paddingZone + xc; yi < xLimit; yi++)
                    {
                        // Column taps outside the image are skipped. Every in-image tap lies
                        // within the columns the vertical pass filled.
                        if(yi > -1 && yi < imageWidth)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - xc)];
                            // Equals (yc * imageWidth + yi) << 2, since + binds tighter than <<.
                            ty = yc * imageWidth + yi << 2;

                            //cache alpha
                            fc = temp[ty + 3] * equation;

                            //cache rgba with fx
                            sc += temp[ty] * fc;
                            sr += temp[ty + 1] * fc;
                            sg += temp[ty + 2] * fc;
                            sb += fc;

                            //cache alpha
                            sa += equation;
                        }
                    }

                    //assign data ->
                    if(sb > 0)
                    {
                        // Un-premultiplies by the alpha-weighted total and rounds each channel to
                        // a byte. Pixels with no alpha within reach keep their original bytes in
                        // data.
                        fc = 1 / sb;
                        ty = yc * imageWidth + xc << 2;

                        data[ty] = Util.RoundToEvenByte(sc * fc);
                        data[ty + 1] = Util.RoundToEvenByte(sr * fc);
                        data[ty + 2] = Util.RoundToEvenByte(sg * fc);
                        data[ty + 3] = Util.RoundToEvenByte(sb / sa);
                    }
                    //<- assign data
                }
            }
        }

        /// <summary>
        /// Float overload of GaussianBlur. It runs the same two passes over the same column ranges,
        /// and the results are written back as floats, unrounded.
        /// </summary>
        private static void GaussianBlurST(FloatingBitmap image, Rectangle interest, float zone, bool fast)
        {
            //initialize value ->
            float[] gaussian = Util.GetGaussian(zone, fast);
            int paddingZone = gaussian.Length - 1;

            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone + paddingZone, image.Width);
            int height = interest.Bottom;

            int imageHeight = image.Height;
            int imageWidth = image.Width;

            float[] data = image.GetData();

            // The size is in bytes, four per float.
            CacheManager.Manager.DemandTemporalMemory(data.Length * sizeof(float));
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));
            //initialize value <-

            int tx, ty;
            float sa, sr, sg, sb, sc;
            float fc;
            float equation;

            //include x & y
            for(int yc = y; yc < height; yc++)
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    sa = 0;
                    sb = 0;
                    sg = 0;
                    sr = 0;
                    sc = 0;
                    fc = 0;
                    equation = 0;
                    tx = 0;
                    //<- initialize value

                    for(int xLimit = yc + paddingZone + 1, yi = -paddingZone + yc; yi < xLimit; yi++)
                    {
                        // Rows outside the image drop out of both the value sums and sa,
                        // renormalising near the top and bottom edges.
                        if(yi > -1 && yi < imageHeight)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - yc)];
                            tx = (yi * imageWidth + xc) << 2;

                            //cache alpha
                            fc = data[tx + 3] * equation;

                            //cache rgba with fx
                            sc += data[tx] * fc;
                            sr += data[tx + 1] * fc;
                            sg += data[tx + 2] * fc;
                            sb += fc;

                            //cache alpha
                            sa += equation;
                        }

                    }

                    //assign temp ->
                    if(sb > 0)
                    {
                        fc = 1 / sb;
                        tx = (yc * imageWidth + xc) << 2;

                        temp[tx] = sc * fc;
                        temp[tx + 1] = sr * fc;
                        temp[tx + 2] = sg * fc;
                        temp[tx + 3] = sb / sa;
                    }
                    //<- assign temp
                }
            }

            //not include x & y
            x = interest.Left;
            width = interest.Right;
            for(int yc = y; yc < height; yc++)
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    sa = 0;
                    sb = 0;
                    sg = 0;
                    sr = 0;
                    sc = 0;
                    fc = 0;
                    equation = 0;
                    ty = 0;
                    //<- initialize value

                    for(int xLimit = xc + paddingZone + 1, yi = -paddingZone + xc; yi < xLimit; yi++)
                    {
                        if(yi > -1 && yi < imageWidth)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - xc)];
                            ty = yc * imageWidth + yi << 2;

                            //cache alpha
                            fc = temp[ty + 3] * equation;

                            //cache rgba with fx
                            sc += temp[ty] * fc;
                            sr += temp[ty + 1] * fc;
                            sg += temp[ty + 2] * fc;
                            sb += fc;

                            //cache alpha
                            sa += equation;
                        }
                    }

                    //assign data ->
                    if(sb > 0)
                    {
                        fc = 1 / sb;
                        ty = yc * imageWidth + xc << 2;

                        // Stored without rounding or conversion; pixels with no alpha under the
                        // kernel keep their floats.
                        data[ty] = sc * fc;
                        data[ty + 1] = sr * fc;
                        data[ty + 2] = sg * fc;
                        data[ty + 3] = sb / sa;
                    }
                    //<- assign data
                }
            }
        }

        /// <summary>
        /// A single vertical Gaussian pass over the interest pixels into a float temp, followed by
        /// a loop that rounds the interest span of temp back into data.
        /// </summary>
        private static void VerticalGaussianBlurST(NBitmap image, Rectangle interest, float zone, bool fast)
        {
            //initialize value ->
            float[] gaussian = Util.GetGaussian(zone, fast);
            int paddingZone = gaussian.Length - 1;

            // No widening here: only interest columns are computed, since no second pass needs
            // their neighbours.
            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;

            int imageHeight = image.Height;
            int imageWidth = image.Width;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length * sizeof(float));
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));
            //initialize value <-

            int tx;
            float sa, sr, sg, sb, sc;
            float fc;
            float equation;

            //include x & y
            for(int yc = y; yc < height; yc++)
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    sa = 0;
                    sb = 0;
                    sg = 0;
                    sr = 0;
                    sc = 0;
                    fc = 0;
                    equation = 0;
                    tx = 0;
                    //<- initialize value

                    for(int xLimit = yc + paddingZone + 1, yi = -paddingZone + yc; yi < xLimit; yi++)
                    {
                        // Rows anywhere in the image may be tapped, not just those in interest.
                        // Taps outside the image are dropped and the rest renormalised through sa.
                        if(yi > -1 && yi < imageHeight)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - yc)];
                            tx = (yi * imageWidth + xc) << 2;

                            //cache alpha
                            fc = data[tx + 3] * equation;

                            //cache rgba with fx
                            sc += data[tx] * fc;
                            sr += data[tx + 1] * fc;
                            sg += data[tx + 2] * fc;
                            sb += fc;

                            //cache alpha
                            sa += equation;
                        }
                    }

                    //assign temp ->
                    if(sb > 0)
                    {
                        // Pixels with no alpha under the kernel are skipped and stay zero in temp.
                        fc = 1 / sb;
                        tx = (yc * imageWidth + xc) << 2;

                        temp[tx] = sc * fc;
                        temp[tx + 1] = sr * fc;
                        temp[tx + 2] = sg * fc;
                        temp[tx + 3] = sb / sa;
                    }
                    //<- assign temp
                }
            }

            //not include x & y
            for(int yc = y; yc < height; yc++)
            {
                // Copies every interest pixel from temp with rounding, including those skipped
                // above, which therefore become all zero.
                int xc = x;
                tx = (yc * imageWidth + x) << 2;
                while(xc < width)
                {
                    data[tx] = Util.RoundToEvenByte(temp[tx]);
                    data[tx + 1] = Util.RoundToEvenByte(temp[tx + 1]);
                    data[tx + 2] = Util.RoundToEvenByte(temp[tx + 2]);
                    data[tx + 3] = Util.RoundToEvenByte(temp[tx + 3]);
                    ++xc;
                    tx += 4;
                }
            }
        }

        /// <summary>
        /// A single horizontal Gaussian pass over the interest pixels, tapping any column of the
        /// image, followed by the same rounding copy back.
        /// </summary>
        private static void HorizonalGaussianBlurST(NBitmap image, Rectangle interest, float zone, bool fast)
        {
            //initialize value ->
            float[] gaussian = Util.GetGaussian(zone, fast);
            int paddingZone = gaussian.Length - 1;

            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;

            int imageHeight = image.Height;
            int imageWidth = image.Width;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length * sizeof(float));
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));
            //initialize value <-

            int tx;
            float sa, sr, sg, sb, sc;
            float fc;
            float equation;

            //include x & y
            for(int yc = y; yc < height; yc++)
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    sa = 0;
                    sb = 0;
                    sg = 0;
                    sr = 0;
                    sc = 0;
                    fc = 0;
                    equation = 0;
                    tx = 0;
                    //<- initialize value

                    for(int xLimit = xc + paddingZone + 1, yi = -paddingZone + xc; yi < xLimit; yi++)
                    {
                        // Column taps outside the image are dropped, and the remaining weights are
                        // renormalised through sa.
                        if(yi > -1 && yi < imageWidth)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - xc)];
                            tx = (yc * imageWidth + yi) << 2;

                            //cache alpha
                            fc = data[tx + 3] * equation;

                            //cache rgba with fx
                            sc += data[tx] * fc;
                            sr += data[tx + 1] * fc;
                            sg += data[tx + 2] * fc;
                            sb += fc;

                            //cache alpha
                            sa += equation;
                        }
                    }

                    //assign temp ->
                    if(sb > 0)
                    {
                        fc = 1 / sb;
                        tx = (yc * imageWidth + xc) << 2;

                        temp[tx] = sc * fc;
                        temp[tx + 1] = sr * fc;
                        temp[tx + 2] = sg * fc;
                        temp[tx + 3] = sb / sa;
                    }
                    //<- assign temp
                }
            }

            //not include x & y
            for(int yc = y; yc < height; yc++)
            {
                // Rounds the interest span of each row back into data. Pixels the pass skipped
                // come back as zero.
                int xc = x;
                tx = (yc * imageWidth + x) << 2;
                while(xc < width)
                {
                    data[tx] = Util.RoundToEvenByte(temp[tx]);
                    data[tx + 1] = Util.RoundToEvenByte(temp[tx + 1]);
                    data[tx + 2] = Util.RoundToEvenByte(temp[tx + 2]);
                    data[tx + 3] = Util.RoundToEvenByte(temp[tx + 3]);
                    ++xc;
                    tx += 4;
                }
            }
        }

        /// <summary>
        /// Two-pass Gaussian of the one byte at offset channel, not weighted by alpha. The vertical
        /// pass goes into a per-pixel float temp, and the horizontal pass writes back into that
        /// byte.
        /// </summary>
        private static void ChannelGaussianBlurST(NBitmap image, Rectangle interest, float zone, int channel, bool fast)
        {
            //initialize value ->
            float[] gaussian = Util.GetGaussian(zone, fast);
            int paddingZone = gaussian.Length - 1;

            // Same column widening as GaussianBlur, so the horizontal pass finds every tap it
            // reads already filled.
            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone + paddingZone, image.Width);
            int height = interest.Bottom;

            int imageHeight = image.Height;
            int imageWidth = image.Width;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            // One float per pixel; the indices used with temp below are pixel indices, not byte
            // offsets.
            float[] temp = new float[data.Length >> 2];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));
            //initialize value <-

            int tx;
            float sa, sc;
            float fc;
            float equation;

            //include x & y
            for(int yc = y; yc < height; yc++)
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    sa = 0;
                    sc = 0;
                    fc = 0;
                    equation = 0;
                    tx = 0;
                    //<- initialize value

                    for(int xLimit = yc + paddingZone + 1, yi = -paddingZone + yc; yi < xLimit; yi++)
                    {
                        if(yi > -1 && yi < imageHeight)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - yc)];
                            // The pixel's byte offset plus channel selects the single value this
                            // filter uses.
                            tx = ((yi * imageWidth + xc) << 2) + channel;

                            //cache rgba with fx
                            sc += data[tx] * equation;

                            //cache alpha
                            sa += equation;
                        }

                    }

                    //assign temp ->
                    if(sc > 0)
                    {
                        // Stored only for a positive sum; otherwise temp stays 0.
                        tx = yc * imageWidth + xc;

                        // Kernel-weighted mean of the tap values, renormalised by the weights of
                        // the taps that fell inside the image.
                        temp[tx] = sc / sa;
                    }
                    //<- assign temp
                }
            }

            //not include x & y
            x = interest.Left;
            width = interest.Right;
            for(int yc = y; yc < height; yc++)
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    sa = 0;
                    sc = 0;
                    fc = 0;
                    equation = 0;
                    tx = 0;
                    //<- initialize value

                    for(int xLimit = xc + paddingZone + 1, yi = -paddingZone + xc; yi < xLimit; yi++)
                    {
                        if(yi > -1 && yi < imageWidth)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - xc)];
                            tx = yc * imageWidth + yi;

                            //cache rgba with fx
                            sc += temp[tx] * equation;

                            //cache alpha
                            sa += equation;
                        }
                    }

                    //assign data ->
                    if(sc > 0)
                    {
                        // A zero sum leaves the byte as it was.
                        tx = ((yc * imageWidth + xc) << 2) + channel;

                        data[tx] = Util.RoundToEvenByte(sc / sa);
                    }
                    //<- assign data
                }
            }
        }

        //Rotate & Radial
        private static void RadialBlurST(NBitmap image, Rectangle interest, float zone, PointF pos, bool interpolation)
        {
            //initialize value ->
            int imageWidth = image.Width;
            int imageHeight = image.Height;

            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;

            float vx = pos.X;
            float vy = pos.Y;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(image.DataSize);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);

            // temp starts as a copy, so pixels outside interest, and pixels with no usable sample,
            // keep their values when temp is copied back. All samples below read data, which stays
            // unchanged until the end.
            Buffer.BlockCopy(data, 0, temp, 0, data.Length);
            //<- initialize value

            //interpolation
            if(interpolation)
            {
                float distance;
                double theta;
                float cos, sin;
                float gauss;
                int steps;
                float maxDistance, distanceLimitX, distanceLimitY;
                byte alpha;

                int count, num;

                int sa, sr, sg, sb;

                //loop y
                for(int yc = y; yc < height; yc++)
                {
                    // Vertical offset of this row from pos, shared by every pixel in the row.
                    float temp1 = yc - vy;

                    //loop x
                    for(int xc = x; xc < width; xc++)
                    {
                        //initialize value 1 ->
                        //settlement of value
                        float temp2 = xc - vx;
                        // Polar position of the pixel relative to pos: distance and the angle
                        // theta, whose cosine and sine give the unit direction from pos towards
                        // the pixel.
                        distance = (float)Math.Sqrt(temp2 * temp2 + temp1 * temp1);
                        theta = Math.Atan2(temp1, temp2);
                        cos = (float)Math.Cos(theta);
                        sin = (float)Math.Sin(theta);
                        // The streak length grows linearly with distance. steps is its ceiling and
                        // gauss becomes the spacing, at most 1. For zone 10 at distance 25 the
                        // length is 25, giving 25 steps of 1; at distance 2.4 it is 2.4, giving 3
                        // steps of 0.8.
                        gauss = zone * distance * 0.1f;
                        steps = Util.Ceiling(gauss);
                        gauss /= steps;
                        //<- initialize value 1

                        //initialize value 2 ->
                        count = 0;
                        sa = 0;
                        sr = 0;
                        sg = 0;
                        sb = 0;
                        //<- initialize value 2

                        //accumulation
                        float gaussCount = -steps * gauss;
                        // i runs from -steps to 0, giving steps + 1 samples. They go from the full
                        // streak length back towards pos up to the pixel itself; for the 2.4
                        // example the radii are 0, 0.8, 1.6 and 2.4.
                        for(int i = -steps; i < 1; i++)
                        {
                            // When zone exceeds 10, the length is longer than distance, so the
                            // first radii are negative and land on the far side of pos.
                            maxDistance = distance + gaussCount;
                            distanceLimitX = maxDistance * cos + vx;
                            distanceLimitY = maxDistance * sin + vy;
                            // Samples falling outside the image are skipped. count records how
                            // many were used, so alpha is averaged over those alone.
                            if(distanceLimitX >= 0 && distanceLimitX < imageWidth && distanceLimitY >= 0 && distanceLimitY < imageHeight)
                            {
                                //accumulation
                                byte[] rgba = InterpolationMethods.Bilinear(data, new PointF(distanceLimitX, distanceLimitY), imageWidth, imageHeight);

                                // The interpolated sample is indexed like a pixel, with index 3
                                // used as alpha.
                                alpha = rgba[3];

                                //cache rgb with alpha
                                sa += alpha;
                                // Integer sums of byte times alpha: sb collects byte 0, sg byte 1
                                // and sr byte 2, each weighted by the sample's alpha.
                                sr += rgba[2] * alpha;
                                sg += rgba[1] * alpha;
                                sb += rgba[0] * alpha;

                                //accumulation counter
                                ++count;
                            }
                            gaussCount += gauss;
                        }
                        //<- accumulation

                        //write
                        if(count > 0 && sa > 0)
                        {
                            // Colour is divided by the alpha total and alpha by the sample count;
                            // both are truncated by the (byte) cast rather than rounded. Three
                            // samples with alphas 255, 255 and 0 give alpha 510 / 3 = 170 by
                            // integer division.
                            num = (yc * imageWidth + xc) << 2;
                            float inverse = 1f / sa;
                            // Each sum goes back to the byte it came from: sb to byte 0, sg to
                            // byte 1 and sr to byte 2.
                            temp[num] = (byte)(sb * inverse);
                            temp[num + 1] = (byte)(sg * inverse);
                            temp[num + 2] = (byte)(sr * inverse);
                            temp[num + 3] = (byte)(sa / count);
                        }
                        //<- write
                    }
                }
            }
            //no interpolation
            else
            {
                float distance;
                double theta;
                float cos, sin;
                float gauss;
                int steps;
                float maxDistance;
                int distanceLimitX, distanceLimitY;
                byte alpha;

                int count, num;

                int sa, sr, sg, sb;

                //loop y
                for(int yc = y; yc < height; yc++)
                {
                    float temp1 = yc - vy;

                    //loop x
                    for(int xc = x; xc < width; xc++)
                    {
                        //initialize value 1 ->
                        //settlement of value
                        float temp2 = xc - vx;
                        distance = (float)Math.Sqrt(temp2 * temp2 + temp1 * temp1);
                        theta = Math.Atan2(temp1, temp2);
                        cos = (float)Math.Cos(theta);
                        sin = (float)Math.Sin(theta);
                        gauss = zone * distance * 0.1f;
                        steps = Util.Ceiling(gauss);
                        gauss /= steps;
                        //<- initialize value 1

                        //initialize value 2 ->
                        count = 0;
                        sa = 0;
                        sr = 0;
                        sg = 0;
                        sb = 0;
                        //<- initialize value 2

                        //accumulation
                        float gaussCount = -steps * gauss;
                        for(int i = -steps; i < 1; i++)
                        {
                            maxDistance = distance + gaussCount;
                            // The (int) cast truncates toward zero. A position between -1 and 0
                            // therefore becomes 0 and passes the test below, and every position is
                            // sampled at the pixel whose cell it falls in.
                            distanceLimitX = (int)(maxDistance * cos + vx);
                            distanceLimitY = (int)(maxDistance * sin + vy);
                            if(distanceLimitX > -1 && distanceLimitX < imageWidth && distanceLimitY > -1 && distanceLimitY < imageHeight)
                            {
                                //accumulation
                                num = (distanceLimitY * imageWidth + distanceLimitX) << 2;

                                // Direct read from the original data at the truncated position,
                                // with no interpolation.
                                alpha = data[num + 3];

                                //cache rgb with alpha
                                sa += alpha;
                                sr += data[num + 2] * alpha;
                                sg += data[num + 1] * alpha;
                                sb += data[num] * alpha;

                                //accumulation counter
                                ++count;
                            }
                            gaussCount += gauss;
                        }
                        //<- accumulation

                        //write
                        if(count > 0 && sa > 0)
                        {
                            num = (yc * imageWidth + xc) << 2;
                            float inverse = 1f / sa;
                            temp[num] = (byte)(sb * inverse);
                            temp[num + 1] = (byte)(sg * inverse);
                            temp[num + 2] = (byte)(sr * inverse);
                            temp[num + 3] = (byte)(sa / count);
                        }
                        //<- write
                    }
                }
            }

            // Copies the whole buffer back, including the unchanged pixels outside interest.
            Buffer.BlockCopy(temp, 0, data, 0, data.Length);
        }

        /// <summary>
        /// Arc blur around pos. Each interest pixel keeps its distance from pos and averages
        /// samples at angles on both sides of its own, reading the untouched data and writing into
        /// a copy that replaces data at the end.
        /// </summary>
        private static void RotateBlurST(NBitmap image, Rectangle interest, float zone, PointF pos, bool interpolation)
        {
            //initialize value ->
            int imageWidth = image.Width;
            int imageHeight = image.Height;

            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;

            float vx = pos.X;
            float vy = pos.Y;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(image.DataSize);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);

            Buffer.BlockCopy(data, 0, temp, 0, data.Length);
            //<- initialize value

            //interpolation
            if(interpolation)
            {
                float distance;
                double theta;
                float gauss;
                int steps;
                float distanceLimitX, distanceLimitY;
                byte alpha;

                int count, num;

                int sa, sr, sg, sb;

                //y loop
                for(int yc = y; yc < height; yc++)
                {
                    float temp2 = yc - vy;

                    //x loop
                    for(int tc = x; tc < width; tc++)
                    {
                        //settlement of value
                        float temp1 = tc - vx;
                        // Polar position relative to pos; between samples only theta changes, and
                        // distance stays fixed.
                        distance = (float)Math.Sqrt(temp1 * temp1 + temp2 * temp2);
                        theta = Math.Atan2(temp2, temp1);
                        // The angular extent grows with the square root of distance. steps is its
                        // ceiling and gauss the spacing: for zone 2 at distance 16 the extent is
                        // 8, giving 8 steps of 1.
                        gauss = (float)Math.Sqrt(distance) * zone;
                        steps = Util.Ceiling(gauss);
                        gauss /= steps;

                        //initialize value 1 ->
                        count = 0;
                        sa = 0;
                        sr = 0;
                        sg = 0;
                        sb = 0;
                        //<- initialize value 1

                        //accumulation
                        float gaussCount = gauss * -steps;
                        // i runs from -steps to steps - 1, giving 2 * steps samples, while
                        // gaussCount goes from -gauss * steps to gauss * (steps - 1). In the
                        // 8-step example, 16 samples sit at angle offsets from -0.056 to +0.049
                        // radians.
                        for(int i = -steps; i < steps; i++)
                        {
                            // The angle offset is 0.007 radians per unit of gaussCount.
                            double temp3 = theta + 0.007 * gaussCount;
                            // The sample point lies on the same circle around pos, at the shifted
                            // angle.
                            distanceLimitX = (float)(distance * Math.Cos(temp3) + vx);
                            distanceLimitY = (float)(distance * Math.Sin(temp3) + vy);

                            if(distanceLimitX >= 0 && distanceLimitX < width && distanceLimitY >= 0 && distanceLimitY < height)
                            {
                                //accumulation
                                byte[] rgba = InterpolationMethods.Bilinear(data, new PointF(distanceLimitX, distanceLimitY), imageWidth, imageHeight);

                                alpha = rgba[3];

                                //cache rgb with alpha
                                sa += alpha;
                                sr += rgba[2] * alpha;
                                sg += rgba[1] * alpha;
                                sb += rgba[0] * alpha;

                                //accumulation counter
                                ++count;
                            }
                            gaussCount += gauss;
                        }
                        //<- accumulation

                        //write
                        if(count > 0 && sa > 0)
                        {
                            // The row stride used here is imageWidth, as in the sample reads
                            // above.
                            num = (yc * imageWidth + tc) << 2;
                            // Colour is divided by the alpha total and alpha by the sample count,
                            // both truncated by the (byte) cast, as in RadialBlur.
                            float inverse = 1f / sa;
                            temp[num] = (byte)(sb * inverse);
                            temp[num + 1] = (byte)(sg * inverse);
                            temp[num + 2] = (byte)(sr * inverse);
                            temp[num + 3] = (byte)(sa / count);
                        }
                        //<- write
                    }
                }
            }
            //no interpolaion
            else
            {
                float distance;
                double theta;
                float gauss;
                int steps;
                int distanceLimitX, distanceLimitY;
                byte alpha;

                int count, num;

                int sa, sr, sg, sb;

                for(int yc = y; yc < height; yc++)
                {
                    float temp2 = yc - vy;
                    for(int tc = x; tc < width; tc++)
                    {
                        //settlement of value
                        float temp1 = tc - vx;
                        distance = (float)Math.Sqrt(temp1 * temp1 + temp2 * temp2);
                        theta = Math.Atan2(temp2, temp1);
                        gauss = (float)Math.Sqrt(distance) * zone;
                        steps = Util.Ceiling(gauss);
                        gauss /= steps;

                        //initialize value 1 ->
                        count = 0;
                        sa = 0;
                        sr = 0;
                        sg = 0;
                        sb = 0;
                        //<- initialize value 1

                        //accumulation
                        float gaussCount = gauss * -steps;
                        for(int i = -steps; i < steps; i++)
                        {
                            double temp3 = theta + 0.007 * gaussCount;
                            // As in RadialBlur, truncation toward zero picks the pixel containing
                            // the point, and values in (-1, 0) become 0.
                            distanceLimitX = (int)(distance * Math.Cos(temp3) + vx);
                            distanceLimitY = (int)(distance * Math.Sin(temp3) + vy);

                            if(distanceLimitX > -1 && distanceLimitX < width && distanceLimitY > -1 && distanceLimitY < height)
                            {
                                //accumulation
                                num = (distanceLimitY * imageWidth + distanceLimitX) << 2;

                                alpha = data[num + 3];

                                //cache rgb with alpha
                                sa += alpha;
                                sr += data[num + 2] * alpha;
                                sg += data[num + 1] * alpha;
                                sb += data[num] * alpha;

                                //accumulation counter
                                ++count;
                            }

                            gaussCount += gauss;
                        }
                        //<- accumulation

                        //write
                        if(count > 0 && sa > 0)
                        {
                            // The write order matches the reads: sb goes to byte 0, sg to byte 1
                            // and sr to byte 2.
                            num = (yc * imageWidth + tc) << 2;
                            float inverse = 1f / sa;
                            temp[num] = (byte)(sb * inverse);
                            temp[num + 1] = (byte)(sg * inverse);
                            temp[num + 2] = (byte)(sr * inverse);
                            temp[num + 3] = (byte)(sa / count);
                        }
                        //<- write
                    }
                }
            }

            // Whole-buffer copy back, as RadialBlur does.
            Buffer.BlockCopy(temp, 0, data, 0, data.Length);
        }

        //Bilateral
        private static void BilateralBlurST(NBitmap image, Rectangle interest, float zone, float csigma, bool fast)
        {
            //initialize value ->
            float[] gaussian = Util.GetGaussian(zone, fast);
            // Spatial weights come from Util.GetGaussian as half of a symmetric kernel, and
            // paddingZone is its radius.
            int paddingZone = gaussian.Length - 1;

            // Same widened column range as GaussianBlur: the horizontal pass reads temp up to
            // paddingZone beyond interest on either side.
            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone + paddingZone, image.Width);
            int height = interest.Bottom;

            int imageHeight = image.Height;
            int imageWidth = image.Width;

            // A constant factor on every colour weight. Each weight scales the colour sums and
            // both normalising totals alike, so this factor cancels in sc / sb and in sb / sa.
            double alpha = 1d / Math.Sqrt(2 * Math.PI);
            // Decay scale of the colour weight, proportional to csigma. csigma 1 gives about
            // 441.67 * 2, roughly 883, so a squared-magnitude difference of 883 cuts a tap to
            // about 37 percent of a same-magnitude tap.
            double colors = Math.Sqrt(3 * 255 * 255) * 2 * csigma;

            // 195076 entries, one per possible difference of two squared colour magnitudes: each
            // magnitude is at most 3 * 255 * 255 = 195075, so differences run from 0 to 195075.
            CacheManager.Manager.DemandTemporalMemory(195076 * sizeof(float));
            float[] colorSource = new float[195076];
            CacheManager.Manager.AddWeakCache(colorSource, colorSource.Length * sizeof(float));

            for(int i = 0; i < colorSource.Length; i++)
            {
                // Weight for a magnitude difference i: alpha times exp(-i / colors), falling
                // smoothly from alpha at i = 0.
                colorSource[i] = (float)(alpha * Math.Exp(-i / colors));
            }

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length * sizeof(float));
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            // One int per pixel. It is registered with data.Length bytes because each int takes
            // four bytes and there is one per four-byte pixel.
            int[] lengths = new int[data.Length >> 2];
            CacheManager.Manager.AddWeakCache(lengths, data.Length);

            int count = 0;
            int data3c = 0;
            while(count < lengths.Length)
            {
                // Squared length of the pixel's first three bytes. Different colours with equal
                // squared length, such as bytes (255, 0, 0) and (0, 255, 0), get a difference of 0
                // and full colour weight.
                lengths[count] = data[data3c] * data[data3c] + data[data3c + 1] * data[data3c + 1] + data[data3c + 2] * data[data3c + 2];
                ++count;
                data3c += 4;
            }
            //<- initialize value

            int ty;
            int center;
            float sa, sr, sg, sb, sc;
            float fc;
            float gauss;

            //include x & y
            for(int yc = y; yc < height; yc++)
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value 1 ->
                    sa = 0;
                    sb = 0;
                    sg = 0;
                    sr = 0;
                    sc = 0;
                    fc = 0;
                    gauss = 0;
                    // Squared magnitude of the output pixel, compared against each tap's
                    // magnitude.
                    center = lengths[yc * imageWidth + xc];
                    //<- initialize value 1

                    for(int xLimit = yc + paddingZone + 1, yi = -paddingZone + yc; yi < xLimit; yi++)
                    {
                        // Taps outside the image are dropped, and sa renormalises over the taps
                        // actually used.
                        if(yi > -1 && yi < imageHeight)
                        {
                            //initialize value 2 ->
                            ty = yi * imageWidth + xc;
                            // Combined weight: the spatial tap times colour similarity, with
                            // colorSource indexed by the absolute difference of the two squared
                            // magnitudes.
                            gauss = gaussian[Util.Abs(yi - yc)] * colorSource[Util.Abs(center - lengths[ty])];
                            // The pixel index becomes a byte offset only after the lengths lookup,
                            // which is indexed per pixel.
                            ty <<= 2;
                            //<- initialize value 2

                            //cache alpha
                            fc = data[ty + 3] * gauss;

                            //cache rgba with fx
                            sc += data[ty] * fc;
                            sr += data[ty + 1] * fc;
                            sg += data[ty + 2] * fc;
                            sb += fc;

                            //cache weight
                            sa += gauss;
                        }
                    }

                    //assign temp ->
                    if(sb > 0)
                    {
                        // Colour is the mean weighted by alpha and similarity; alpha is the
                        // weighted mean of alpha over those weights.
                        fc = 1 / sb;
                        ty = yc * imageWidth + xc << 2;

                        temp[ty] = sc * fc;
                        temp[ty + 1] = sr * fc;
                        temp[ty + 2] = sg * fc;
                        temp[ty + 3] = sb / sa;
                    }
                    //<- assign temp
                }
            }
            //<- include x & y

            //not include x & y
            x = interest.Left;
            // Horizontal pass over interest. It takes values from temp but still compares the
            // squared magnitudes of the original pixels, because lengths was filled from data
            // before either pass.
            width = interest.Right;
            for(int yc = y; yc < height; yc++)
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value 1 ->
                    sa = 0;
                    sb = 0;
                    sg = 0;
                    sr = 0;
                    sc = 0;
                    fc = 0;
                    gauss = 0;
                    center = lengths[yc * imageWidth + xc];
                    //<- initialize value 1

                    for(int xLimit = xc + paddingZone + 1, yi = -paddingZone + xc; yi < xLimit; yi++)
                    {
                        if(yi > -1 && yi < imageWidth)
                        {
                            //initialize value 2 ->
                            ty = yc * imageWidth + yi;
                            // Same combined weight along the row: spatial tap times similarity to
                            // the centre pixel's original magnitude.
                            gauss = gaussian[Util.Abs(yi - xc)] * colorSource[Util.Abs(center - lengths[ty])];
                            ty <<= 2;
                            //<- initialize value 2

                            //cache alpha
                            fc = temp[ty + 3] * gauss;

                            //cache rgba with fx
                            sc += temp[ty] * fc;
                            sr += temp[ty + 1] * fc;
                            sg += temp[ty + 2] * fc;
                            sb += fc;

                            //cache weight
                            sa += gauss;
                        }
                    }

                    //assign data ->
                    if(sb > 0)
                    {
                        fc = 1 / sb;
                        ty = yc * imageWidth + xc << 2;

                        // Rounded into data. Pixels with no alpha under the kernel keep their
                        // original bytes.
                        data[ty] = Util.RoundToEvenByte(sc * fc);
                        data[ty + 1] = Util.RoundToEvenByte(sr * fc);
                        data[ty + 2] = Util.RoundToEvenByte(sg * fc);
                        data[ty + 3] = Util.RoundToEvenByte(sb / sa);
                    }
                    //<- assign data
                }
            }
            //<- not include x & y
        }

        //Direction
        private static void DirectionalBlurST(NBitmap image, Rectangle interest, float zone, float angle)
        {
            // Here width and height are the image size, while sizeX and sizeY are the interest's
            // right and bottom edges.
            int width = image.Width;
            int height = image.Height;

            int x = interest.Left;
            int y = interest.Top;
            int sizeX = interest.Right;
            int sizeY = interest.Bottom;

            // angle is in degrees; cos and sin give the unit step along the blur direction.
            double radian = angle * (Math.PI / 180);
            float sin = (float)Math.Sin(radian);
            float cos = (float)Math.Cos(radian);

            // Samples span zone * 2 + 1 pixels; section is its ceiling and length becomes the
            // spacing. For zone 2.2 the span is 5.4, section is 6 and the spacing is 0.9, so
            // samples sit at offsets -2.7, -1.8, -0.9, 0, 0.9 and 1.8 from the pixel.
            float length = zone * 2 + 1;
            int section = Util.Ceiling(length);
            length /= section;

            byte[] data = image.GetData();
            CacheManager.Manager.DemandTemporalMemory(data.Length);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);
            // temp starts as a copy, so pixels outside interest survive the final copy back.
            // Samples read data, which stays unchanged until then.
            Buffer.BlockCopy(data, 0, temp, 0, data.Length);

            //loop y value
            for(int yc = y; yc < sizeY; yc++)
            {
                //loop x value
                for(int xc = x; xc < sizeX; xc++)
                {
                    //initialize value ->
                    int count = 0;

                    int dist;
                    byte alpha;
                    float fc, fx, fy;
                    // Starts half the span behind the pixel, on the side opposite the direction of
                    // angle.
                    float val = -section * length * 0.5f;

                    int sr = 0, sg = 0, sb = 0, sa = 0;
                    //<- initialize value

                    for(int i = 0; i < section; i++)
                    {
                        fx = val * cos + xc;
                        fy = val * sin + yc;

                        // Samples outside the image are skipped; count keeps the number used for
                        // the alpha average.
                        if(fx >= 0 && fx < width && fy >= 0 && fy < height)
                        {
                            byte[] rgba = InterpolationMethods.Bilinear(data, new PointF(fx, fy), width, height);
                            alpha = rgba[3];

                            // Integer sums: sb gets byte 0, sg byte 1 and sr byte 2, each times
                            // the sample's alpha.
                            sa += alpha;
                            sr += rgba[2] * alpha;
                            sg += rgba[1] * alpha;
                            sb += rgba[0] * alpha;
                            count++;
                        }

                        val += length;
                    }

                    //write
                    if(count > 0 && sa > 0)
                    {
                        // The offset uses the image width, matching how the samples are addressed.
                        dist = (yc * width + xc) << 2;
                        // Colour is divided by the alpha total and alpha by the sample count, both
                        // truncated by the casts.
                        fc = 1f / sa;
                        temp[dist] = (byte)(sb * fc);
                        temp[dist + 1] = (byte)(sg * fc);
                        temp[dist + 2] = (byte)(sr * fc);
                        temp[dist + 3] = (byte)(sa / count);
                    }
                    //<- write
                }
            }

            Buffer.BlockCopy(temp, 0, data, 0, data.Length);
        }

        /// <summary>
        /// Directional box blur by resampling. The image is drawn rotated onto a larger square
        /// canvas, blurred along its rows with HorizonalNormalBlurST, and drawn back through the
        /// inverse transform, clipped to interest.
        /// </summary>
        private static void FastDirectionalBlurST(NBitmap image, Rectangle interest, float zone, float angle)
        {
            // A square of this side holds the whole image at any rotation.
            int length = Util.Ceiling(Math.Sqrt(image.Width * image.Width + image.Height * image.Height));

            // The transform moves the image centre to the origin, rotates by -angle, and then
            // moves the origin to the canvas centre, so the image sits centred in the square.
            Matrix3D mat = new Matrix3D();
            mat.Translate(-image.Width * 0.5f, -image.Height * 0.5f);
            mat.Rotate(-angle);

            CacheManager.Manager.DemandTemporalMemory(length * length * sizeof(float));
            // Square scratch bitmap with side length. Its size is reported to the cache manager as
            // length * length * sizeof(float), four bytes per pixel.
            NBitmap imageTemp = new NBitmap(length, length);
            CacheManager.Manager.AddWeakCache(imageTemp, imageTemp.DataSize);
            mat.Translate(imageTemp.Width * 0.5f, imageTemp.Height * 0.5f);
            BlendableGraphics bg = new BlendableGraphics(imageTemp);
            bg.Transform = mat;
            bg.Interpolation = true;
            // Drawing with Interpolation on resamples the rotated image into the canvas.
            bg.DrawImage(image, new PointF(0, 0));
            // One horizontal box blur over the whole canvas. Once the canvas is drawn back, its
            // rows lie along a fixed direction in the image, so this blurs along that direction.
            HorizonalNormalBlurST(imageTemp, new Rectangle(0, 0, length, length), zone);

            // Inverting the combined matrix maps canvas pixels back onto image positions.
            mat.Invert();
            bg = new BlendableGraphics(image);
            bg.Transform = mat;
            // Only interest pixels of image are touched by the draw back.
            bg.Clip = interest;
            bg.Interpolation = true;
            bg.BlendMethod = 2; // Add
            bg.DrawImage(imageTemp, new PointF(0, 0));

            imageTemp.Dispose();
        }

        //Combine
        private static void CombineBlurST(NBitmap image, NBitmap source, Rectangle interest, float zone, bool inverse)
        {
            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;
            int imageHeight = image.Height;
            int imageWidth = image.Width;
            // One Gaussian kernel for each index from 0 to 255, each made by Util.GetGaussian with
            // fast false. The source pixel picks which kernel blurs each output pixel.
            float[][] gaussian = new float[256][];

            byte[] data = image.GetData();
            byte[] sdata = source.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);
            // temp starts as a copy, so pixels with no alpha under their kernel keep their values.
            // All reads below use data, which stays untouched until the final copy.
            Buffer.BlockCopy(data, 0, temp, 0, data.Length);

            //prepare gaussian
            if(inverse)
            {
                for(int i = 0; i < 256; i++)
                {
                    // Inverse: index i gets the radius argument zone * (255 - i) / 255, so index 0
                    // gets zone and 255 gets 0. For zone 10, index 51 gives 8.
                    gaussian[i] = Util.GetGaussian(zone * Inverse255F * (255 - i), false);
                }
            }
            else
            {
                for(int i = 0; i < 256; i++)
                {
                    // Direct mapping: index i gets zone * i / 255. For zone 10, index 51 gives 2.
                    gaussian[i] = Util.GetGaussian(zone * Inverse255F * i, false);
                }
            }
            //prepare gaussian

            int gauss, count, pixel;
            float sa, sr, sg, sb, sc;
            float fc;

            //not include x & y
            for(int yc = y; yc < height; yc++)
            {
                int xc = x;
                count = (yc * imageWidth + x) << 2;
                while(xc < width)
                {
                    // Weighted sum of the source pixel's first three bytes, shifted right by 24 as
                    // an unsigned value, so the index is 0 to 255. Even with all bytes at 255 the
                    // sum is 255 * 16777232 = 4278194160, which is below 2 to the 32 and gives 255
                    // after the shift. The int sum can pass int.MaxValue, but in the default
                    // unchecked context the cast to uint keeps the same bits.
                    float[] array = gaussian[(((uint)(sdata[count] * 1920622 + sdata[count + 1] * 9841699 + sdata[count + 2] * 5014911)) >> 24)];

                    sa = 0;
                    sb = 0;
                    sg = 0;
                    sr = 0;
                    sc = 0;
                    // Radius of the chosen kernel; taps run from -gauss to +gauss in both
                    // directions.
                    gauss = array.Length - 1;

                    for(int yLimit = yc + gauss + 1, yi = -gauss + yc; yi < yLimit; yi++)
                    {
                        // Rows outside the image are skipped; the in-image taps renormalise
                        // through sc.
                        if(yi > -1 && yi < imageHeight)
                        {
                            fc = array[Util.Abs(yi - yc)];

                            // Byte offset of the leftmost tap in row yi. It may point before the
                            // row, which is why the inner loop advances it on every step and reads
                            // only when xi is inside the image.
                            pixel = (yi * imageWidth + xc - gauss) << 2;

                            for(int xLimit = xc + gauss + 1, xi = -gauss + xc; xi < xLimit; xi++, pixel += 4)
                            {
                                if(xi > -1 && xi < imageWidth)
                                {
                                    //cache alpha
                                    float weight = fc * array[Util.Abs(xi - xc)];
                                    // weight is the product of the row and column kernel values,
                                    // so the full square of (2 * gauss + 1) squared taps is summed
                                    // directly, 121 taps for radius 5. theif scales that weight by
                                    // the tap's alpha.
                                    float theif = data[pixel + 3] * weight;

                                    //cache rgba with fx
                                    sr += data[pixel] * theif;
                                    // The names differ from the other blurs here: sr, sg and sb
                                    // take bytes 0, 1 and 2, sa takes the alpha-weighted total and
                                    // sc the plain weight total.
                                    sg += data[pixel + 1] * theif;
                                    sb += data[pixel + 2] * theif;
                                    sa += theif;

                                    //cache weight
                                    sc += weight;
                                }
                            }
                        }
                    }

                    //assign temp
                    if(sa > 0)
                    {
                        // Colour is un-premultiplied by the alpha total; alpha is the weighted
                        // mean over the plain weights, sa / sc.
                        fc = 1 / sa;
                        temp[count] = Util.RoundToEvenByte(sr * fc);
                        temp[count + 1] = Util.RoundToEvenByte(sg * fc);
                        temp[count + 2] = Util.RoundToEvenByte(sb * fc);
                        temp[count + 3] = Util.RoundToEvenByte(sa / sc);
                    }

                    ++xc;
                    count += 4;
                }
            }
            //<- not include x & y

            Buffer.BlockCopy(temp, 0, data, 0, temp.Length);
        }

        /// <summary>
        /// Fast variable-radius box blur. It builds a summed-area table of premultiplied colour and
        /// alpha in 0..1 around interest, then gives each interest pixel the average over a square
        /// whose half-size comes from the source pixel, read at sub-pixel corners through Bilinear.
        /// </summary>
        private static void SummedAreaCombineBlurST(NBitmap image, NBitmap source, Rectangle interest, float zone, bool inverse)
        {
            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;
            int imageHeight = image.Height;
            int imageWidth = image.Width;
            // Slots per table row: sum mirrors data's layout, with four entries per pixel.
            int line = imageWidth << 2;

            byte[] data = image.GetData();
            byte[] sdata = source.GetData();

            CacheManager.Manager.DemandTemporalMemory(image.DataSize << 3);
            // One double per data byte; entries outside the summed region stay zero.
            double[] sum = new double[data.Length];
            CacheManager.Manager.AddWeakCache(sum, sum.Length << 3);

            // The table region is interest widened by the floor of zone at the top-left and by its
            // ceiling at the bottom-right, clamped to the image.
            int sumX = Util.Max(x - Util.Floor(zone), 0);
            int sumY = Util.Max(y - Util.Floor(zone), 0);
            int sumWidth = Util.Min(width + Util.Ceiling(zone), imageWidth);
            int sumHeight = Util.Min(height + Util.Ceiling(zone), imageHeight);

            // First pass: running sums along each row, starting fresh at sumX.
            for(int yc = sumY; yc < sumHeight; yc++)
            {
                int count = (yc * imageWidth + sumX) << 2;
                // Alpha in 0..1 premultiplies the colour entries, so transparent pixels add colour
                // 0.
                double alpha = data[count + 3] * Inverse255;
                sum[count] = data[count] * Inverse255 * alpha;
                sum[count + 1] = data[count + 1] * Inverse255 * alpha;
                sum[count + 2] = data[count + 2] * Inverse255 * alpha;
                sum[count + 3] = alpha;
                count += 4;

                int xc = sumX + 1;
                while(xc < sumWidth)
                {
                    alpha = data[count + 3] * Inverse255;

                    // Each entry adds the current pixel to the entry one pixel to the left, four
                    // slots back.
                    sum[count] = sum[count - 4] + data[count] * Inverse255 * alpha;
                    sum[count + 1] = sum[count - 3] + data[count + 1] * Inverse255 * alpha;
                    sum[count + 2] = sum[count - 2] + data[count + 2] * Inverse255 * alpha;
                    sum[count + 3] = sum[count - 1] + alpha;

                    ++xc;
                    count += 4;
                }
            }

            // Second pass: adds the finished entry one row up, column by column. Entry (px, py)
            // ends as the total over sumX..px and sumY..py, both inclusive, so this pass needs the
            // row pass complete.
            for(int xc = sumX; xc < sumWidth; xc++)
            {
                int yc = sumY + 1;
                int count = ((sumY + 1) * imageWidth + xc) << 2;
                while(yc < sumHeight)
                {
                    // line slots back is the same column one row up.
                    sum[count] += sum[count - line];
                    sum[count + 1] += sum[count - line + 1];
                    sum[count + 2] += sum[count - line + 2];
                    sum[count + 3] += sum[count - line + 3];

                    ++yc;
                    count += line;
                }
            }

            if(inverse)
            {
                for(int yc = y; yc < height; yc++)
                {
                    // Scratch for the four box totals. It is reset for every pixel because
                    // Bilinear adds into it.
                    double[] result = new double[4];

                    int xc = x;
                    int count = (yc * imageWidth + x) << 2;
                    while(xc < width)
                    {
                        result[0] = 0;
                        result[1] = 0;
                        result[2] = 0;
                        result[3] = 0;

                        // Half-size of the box: a weighted mix of the source pixel's three colour
                        // bytes, scaled by Inverse255, subtracted from 1 in this inverse branch
                        // and multiplied by zone * 0.5. A mix of 0.8 with zone 10 gives 1 here and
                        // 4 in the other branch.
                        double gaussian = (1 - (sdata[count] * 0.114478 + sdata[count + 1] * 0.586611 + sdata[count + 2] * 0.298912) * Inverse255) * zone * 0.5;

                        // Boxes below 0.0001 leave the pixel as it is. Writes go straight into
                        // data because every read in this loop comes from sum and sdata.
                        if(gaussian >= 0.0001)
                        {
                            // Corners are clamped to the image; at (10, 10) with half-size 2 they
                            // fall at 8 and 12.
                            double xc1 = Util.Max(xc - gaussian, 0);
                            double yc1 = Util.Max(yc - gaussian, 0);
                            double xc2 = Util.Min(xc + gaussian, imageWidth - 1);
                            double yc2 = Util.Min(yc + gaussian, imageHeight - 1);

                            // With inclusive prefix sums, S(x2, y2) - S(x1, y2) - S(x2, y1) +
                            // S(x1, y1) is the total over the columns after x1 up to x2 and the
                            // rows after y1 up to y2. Bilinear reads each corner at its sub-pixel
                            // position and adds it with the given sign.
                            Bilinear(sum, result, xc1, yc1, imageWidth, imageHeight, +1);    //Top Left
                            Bilinear(sum, result, xc1, yc2, imageWidth, imageHeight, -1);    //Bottom Left
                            Bilinear(sum, result, xc2, yc1, imageWidth, imageHeight, -1);    //Top Right
                            Bilinear(sum, result, xc2, yc2, imageWidth, imageHeight, +1);    //Bottom Right

                            // Area of that box, (x2 - x1) * (y2 - y1): 16 in the example, matching
                            // the 4 by 4 pixels it covers.
                            gaussian = 1d / ((xc2 - xc1) * (yc2 - yc1));

                            // The colour totals are divided by the alpha total, which
                            // un-premultiplies them, then scaled back to 0..255.
                            data[count] = Util.RoundToEvenByte((result[0] / result[3]) * byte.MaxValue);
                            data[count + 1] = Util.RoundToEvenByte((result[1] / result[3]) * byte.MaxValue);
                            data[count + 2] = Util.RoundToEvenByte((result[2] / result[3]) * byte.MaxValue);
                            // Alpha is the alpha total over the box area, scaled back to 0..255.
                            data[count + 3] = Util.RoundToEvenByte(result[3] * gaussian * byte.MaxValue);
                        }

                        ++xc;
                        count += 4;
                    }
                }
            }
            else
            {
                for(int yc = y; yc < height; yc++)
                {
                    double[] result = new double[4];

                    int xc = x;
                    int count = (yc * imageWidth + x) << 2;
                    while(xc < width)
                    {
                        result[0] = 0;
                        result[1] = 0;
                        result[2] = 0;
                        result[3] = 0;

                        // Non-inverse half-size: the source mix times zone * 0.5, so high mixes
                        // blur the most.
                        double gaussian = (sdata[count] * 0.114478 + sdata[count + 1] * 0.586611 + sdata[count + 2] * 0.298912) * Inverse255 * zone * 0.5;

                        if(gaussian >= 0.0001)
                        {
                            double xc1 = Util.Max(xc - gaussian, 0);
                            double yc1 = Util.Max(yc - gaussian, 0);
                            double xc2 = Util.Min(xc + gaussian, imageWidth - 1);
                            double yc2 = Util.Min(yc + gaussian, imageHeight - 1);

                            Bilinear(sum, result, xc1, yc1, imageWidth, imageHeight, +1);    //Top Left
                            Bilinear(sum, result, xc1, yc2, imageWidth, imageHeight, -1);    //Bottom Left
                            Bilinear(sum, result, xc2, yc1, imageWidth, imageHeight, -1);    //Top Right
                            Bilinear(sum, result, xc2, yc2, imageWidth, imageHeight, +1);    //Bottom Right

                            // Reciprocal of the box area, used only for alpha; colour is
                            // normalised by the alpha total instead.
                            gaussian = 1d / ((xc2 - xc1) * (yc2 - yc1));

                            data[count] = Util.RoundToEvenByte((result[0] / result[3]) * byte.MaxValue);
                            data[count + 1] = Util.RoundToEvenByte((result[1] / result[3]) * byte.MaxValue);
                            data[count + 2] = Util.RoundToEvenByte((result[2] / result[3]) * byte.MaxValue);
                            data[count + 3] = Util.RoundToEvenByte(result[3] * gaussian * byte.MaxValue);
                        }

                        ++xc;
                        count += 4;
                    }
                }
            }
        }

        //Lens
        private static void LensBlurST(NBitmap image, NBitmap source, Rectangle interest, NBitmap[] iris, double powerBase)
        {
            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;
            int imageHeight = image.Height;
            int imageWidth = image.Width;
            // power[v] is powerBase raised to v for every byte value v, looked up instead of
            // computed for each tap.
            float[] power = new float[256];

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);

            Buffer.BlockCopy(data, 0, temp, 0, data.Length);

            for(int i = 0; i < 256; i++)
            {
                // For powerBase 1.02, power[255] is about 156 and power[0] is 1, so high values
                // dominate the averages.
                power[i] = (float)Math.Pow(powerBase, i);
            }

            // Without a source, a single iris, iris[0], shapes every pixel's neighbourhood.
            if(source == null)
            {
                byte[] irisdata = iris[0].GetData();
                int irisWidth = iris[0].Width;
                int irisHeight = iris[0].Height;

                for(int dy = y; dy < height; dy++)
                {
                    int dx = x;
                    int count = (dy * imageWidth + x) << 2;
                    while(dx < width)
                    {
                        float sr = 0, sg = 0, sb = 0, sa = 0, fc = 0;

                        // The iris is centred on the pixel: for a 5-row iris the rows run from dy
                        // - 2 to dy + 2, and columns are placed the same way.
                        int iy = dy - (irisHeight >> 1);
                        for(int idy = 0; idy < irisHeight; idy++)
                        {
                            // Iris rows that fall outside the image are skipped, and their weights
                            // are not counted.
                            if(iy > -1 && iy < imageHeight)
                            {
                                int ix = dx - (irisWidth >> 1);
                                int idx = 0;
                                int dcount = (iy * imageWidth + ix) << 2;
                                // Offset of byte 3 of iris pixel (idx, idy). Only that byte of the
                                // iris is read, as the tap weight.
                                int icount = idy * irisWidth * 4 + 3;
                                while(idx < irisWidth)
                                {
                                    // Columns outside the image are skipped, but the offsets still
                                    // advance so that later taps stay aligned.
                                    if(ix > -1 && ix < imageWidth)
                                    {
                                        // Iris byte scaled to 0..1.
                                        float fy = irisdata[icount] * Inverse255F;
                                        // Tap weight times powerBase raised to the pixel's alpha.
                                        // The colour sums multiply power of each colour byte by
                                        // this, so the average is taken in the exponential domain.
                                        float fx = power[data[dcount + 3]] * fy;
                                        sr += power[data[dcount]] * fx;
                                        sg += power[data[dcount + 1]] * fx;
                                        sb += power[data[dcount + 2]] * fx;
                                        sa += fx;
                                        // fc totals the bare iris weights for the alpha average.
                                        fc += fy;
                                    }

                                    ++ix;
                                    ++idx;
                                    dcount += 4;
                                    icount += 4;
                                }
                            }

                            ++iy;
                        }

                        //Assign
                        if(sa > 0)
                        {
                            // Taking the log in base powerBase undoes the power table: if every
                            // tap has value 100, sr * fy is powerBase^100 and the log gives back
                            // 100.
                            float fy = 1 / sa;
                            temp[count] = Util.RoundToEvenByte(Math.Log(sr * fy, powerBase));
                            temp[count + 1] = Util.RoundToEvenByte(Math.Log(sg * fy, powerBase));
                            temp[count + 2] = Util.RoundToEvenByte(Math.Log(sb * fy, powerBase));
                            // Alpha is the log of the iris-weighted mean of powerBase raised to
                            // alpha.
                            temp[count + 3] = Util.RoundToEvenByte(Math.Log(sa / fc, powerBase));
                        }

                        ++dx;
                        count += 4;
                    }
                }
            }
            else
            {
                byte[] sdata = source.GetData();

                for(int dy = y; dy < height; dy++)
                {
                    int dx = x;
                    int count = (dy * imageWidth + x) << 2;
                    while(dx < width)
                    {
                        // With a source, its alpha byte picks the iris for this pixel, so iris
                        // needs an entry for every alpha value that occurs. A null entry copies
                        // the pixel unchanged.
                        if(iris[sdata[count + 3]] != null)
                        {
                            float sr = 0, sg = 0, sb = 0, sa = 0, fc = 0;

                            byte[] irisdata = iris[sdata[count + 3]].GetData();
                            int irisWidth = iris[sdata[count + 3]].Width;
                            int irisHeight = iris[sdata[count + 3]].Height;
                            int iy = dy - (irisHeight >> 1);
                            for(int idy = 0; idy < irisHeight; idy++)
                            {
                                if(iy > -1 && iy < imageHeight)
                                {
                                    int ix = dx - (irisWidth >> 1);
                                    int idx = 0;
                                    int dcount = (iy * imageWidth + ix) << 2;
                                    int icount = idy * irisWidth * 4 + 3;
                                    while(idx < irisWidth)
                                    {
                                        if(ix > -1 && ix < imageWidth)
                                        {
                                            float fy = irisdata[icount] * Inverse255F;
                                            float fx = power[data[dcount + 3]] * fy;
                                            sr += power[data[dcount]] * fx;
                                            sg += power[data[dcount + 1]] * fx;
                                            sb += power[data[dcount + 2]] * fx;
                                            sa += fx;
                                            fc += fy;
                                        }

                                        ++ix;
                                        ++idx;
                                        dcount += 4;
                                        icount += 4;
                                    }
                                }

                                ++iy;
                            }

                            //Assign
                            if(sa > 0)
                            {
                                float fy = 1 / sa;
                                temp[count] = Util.RoundToEvenByte(Math.Log(sr * fy, powerBase));
                                temp[count + 1] = Util.RoundToEvenByte(Math.Log(sg * fy, powerBase));
                                temp[count + 2] = Util.RoundToEvenByte(Math.Log(sb * fy, powerBase));
                                temp[count + 3] = Util.RoundToEvenByte(Math.Log(sa / fc, powerBase));
                            }
                        }
                        else
                        {
                            temp[count] = data[count];
                            temp[count + 1] = data[count + 1];
                            temp[count + 2] = data[count + 2];
                            temp[count + 3] = data[count + 3];
                        }

                        dx++;
                        count += 4;
                    }
                }
            }

            // Whole-buffer copy back. temp began as a copy of data, so pixels outside interest, or
            // with no weight, keep their values.
            Buffer.BlockCopy(temp, 0, data, 0, temp.Length);
        }


        //Multiple Thread

        //Normal
        private static void NormalBlurMT(NBitmap image, Rectangle interest, float zone)
        {
            //initialize value ->
            int paddingZone = (int)Math.Ceiling(zone);
            // Same parameters as the single-threaded version: zone 2.5 gives paddingZone 3 and
            // shares of 0.5 each.
            float zminusz = paddingZone - zone;
            float fz = 1 - zminusz;

            // Column range of the vertical pass, widened by paddingZone and clamped, as in
            // NormalBlurST.
            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone, image.Width);
            int height = interest.Bottom;

            int imageWidth = image.Width;
            int imageHeight = image.Height;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            // Shared scratch. Each column iteration writes only its own column of temp, so the
            // parallel vertical pass needs no locking.
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);
            //<- initialize value

            Parallel.For(x, width, (xc) =>
            {
                //initialize value ->
                float sa = 0;
                // The accumulators are locals of the lambda, so each column keeps its own running
                // window and none of them is shared between threads.
                float sb = 0;
                float sg = 0;
                float sr = 0;
                float sc = 0;
                int acx = 0;
                //<- initialize value

                //y search edge
                for(int yc = y - paddingZone; yc < height; yc++)
                {
                    //register work pixel location
                    int ucy = yc - paddingZone;

                    //remove unneccessary pixel
                    if(ucy >= y)
                    {
                        // Same warm-up and window as NormalBlurST: this row leaves with its fz
                        // share once it is paddingZone above yc and not above y.
                        acx = (ucy * imageWidth + xc) << 2;
                        float uc = data[acx + 3] * fz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucy++;
                    if(zminusz > 0 && ucy >= y)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        float uc = data[acx + 3] * zminusz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucy = yc + paddingZone;
                    // A row enters with fz when it is paddingZone ahead, and gains zminusz one
                    // step later.
                    if(ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        float uc = data[acx + 3] * fz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += fz;
                    }

                    //accumulation
                    ucy--;
                    if(zminusz > 0 && ucy >= y && ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        float uc = data[acx + 3] * zminusz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += zminusz;
                    }

                    //write
                    if(yc >= y && sb > 0)
                    {
                        // Written only inside interest rows, and only when the window holds alpha.
                        acx = (yc * imageWidth + xc) << 2;
                        float uc = 1 / sb;
                        temp[acx] = Util.RoundToEvenByte(sc * uc);
                        temp[acx + 1] = Util.RoundToEvenByte(sr * uc);
                        temp[acx + 2] = Util.RoundToEvenByte(sg * uc);
                        temp[acx + 3] = Util.RoundToEvenByte(sb / sa);
                    }
                }
            });

            // The second lambda reads x and width when it runs, after these assignments, so it
            // sees the interest columns; the first lambda does not use them.
            x = interest.Left;
            width = interest.Right;
            //y not interest
            Parallel.For(y, height, (yc) =>
            {
                //initialize value ->
                float sa = 0;
                // Each row's window is local to its iteration. It reads temp rows filled by the
                // column pass and writes only its own row of data.
                float sb = 0;
                float sg = 0;
                float sr = 0;
                float sc = 0;
                int acx = 0;
                //<- initialize value

                //x search edge
                for(int xc = x - paddingZone; xc < width; xc++)
                {
                    //register work pixel location
                    int ucx = xc - paddingZone;

                    //remove unnecessary pixel
                    if(ucx >= x)
                    {
                        // Horizontal window over temp, confined to the interest columns.
                        acx = (yc * imageWidth + ucx) << 2;
                        float uc = temp[acx + 3] * fz;

                        sc -= temp[acx] * uc;
                        sr -= temp[acx + 1] * uc;
                        sg -= temp[acx + 2] * uc;
                        sb -= uc;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucx++;
                    if(zminusz > 0 && ucx >= x)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        float uc = temp[acx + 3] * zminusz;

                        sc -= temp[acx] * uc;
                        sr -= temp[acx + 1] * uc;
                        sg -= temp[acx + 2] * uc;
                        sb -= uc;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucx = xc + paddingZone;
                    if(ucx < width)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        float uc = temp[acx + 3] * fz;

                        sc += temp[acx] * uc;
                        sr += temp[acx + 1] * uc;
                        sg += temp[acx + 2] * uc;
                        sb += uc;
                        sa += fz;
                    }

                    //accumulation
                    ucx--;
                    if(zminusz > 0 && ucx >= x && ucx < width)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        float uc = temp[acx + 3] * zminusz;

                        sc += temp[acx] * uc;
                        sr += temp[acx + 1] * uc;
                        sg += temp[acx + 2] * uc;
                        sb += uc;
                        sa += zminusz;
                    }

                    //write
                    if(xc >= x && sb > 0)
                    {
                        // Rounded back into data. Pixels with no alpha within reach keep their
                        // original bytes.
                        acx = (yc * imageWidth + xc) << 2;
                        float uc = 1 / sb;
                        data[acx] = Util.RoundToEvenByte(sc * uc);
                        data[acx + 1] = Util.RoundToEvenByte(sr * uc);
                        data[acx + 2] = Util.RoundToEvenByte(sg * uc);
                        data[acx + 3] = Util.RoundToEvenByte(sb / sa);
                    }
                }
            });
        }

        /// <summary>
        /// Float overload of NormalBlurMT. It uses the same parallel column pass and row pass and
        /// stores floats without rounding.
        /// </summary>
        private static void NormalBlurMT(FloatingBitmap image, Rectangle interest, float zone)
        {
            //initialize value ->
            int paddingZone = (int)Math.Ceiling(zone);
            float zminusz = paddingZone - zone;
            float fz = 1 - zminusz;

            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone, image.Width);
            int height = interest.Bottom;

            int imageWidth = image.Width;
            int imageHeight = image.Height;

            float[] data = image.GetData();

            // Size in bytes, four per float.
            CacheManager.Manager.DemandTemporalMemory(data.Length * sizeof(float));
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));
            //<- initialize value

            Parallel.For(x, width, (xc) =>
            {
                //initialize value ->
                float sa = 0;
                float sb = 0;
                float sg = 0;
                float sr = 0;
                float sc = 0;
                int acx = 0;
                //<- initialize value

                //y search edge
                for(int yc = y - paddingZone; yc < height; yc++)
                {
                    //register work pixel location
                    int ucy = yc - paddingZone;

                    //remove unneccessary pixel
                    if(ucy >= y)
                    {
                        // Same two-part row window as the byte version, with each column handled
                        // independently by its own iteration.
                        acx = (ucy * imageWidth + xc) << 2;
                        float uc = data[acx + 3] * fz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucy++;
                    if(zminusz > 0 && ucy >= y)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        float uc = data[acx + 3] * zminusz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucy = yc + paddingZone;
                    if(ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        float uc = data[acx + 3] * fz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += fz;
                    }

                    //accumulation
                    ucy--;
                    if(zminusz > 0 && ucy >= y && ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        float uc = data[acx + 3] * zminusz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += zminusz;
                    }

                    //write
                    if(yc >= y && sb > 0)
                    {
                        acx = (yc * imageWidth + xc) << 2;
                        float uc = 1 / sb;
                        temp[acx] = sc * uc;
                        temp[acx + 1] = sr * uc;
                        temp[acx + 2] = sg * uc;
                        temp[acx + 3] = sb / sa;
                    }
                }
            });

            // Reassigned before the row-pass lambda is created, so that lambda reads the interest
            // columns.
            x = interest.Left;
            width = interest.Right;
            //y not interest
            Parallel.For(y, height, (yc) =>
            {
                //initialize value ->
                float sa = 0;
                float sb = 0;
                float sg = 0;
                float sr = 0;
                float sc = 0;
                int acx = 0;
                //<- initialize value

                //x search edge
                for(int xc = x - paddingZone; xc < width; xc++)
                {
                    //register work pixel location
                    int ucx = xc - paddingZone;

                    //remove unnecessary pixel
                    if(ucx >= x)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        float uc = temp[acx + 3] * fz;

                        sc -= temp[acx] * uc;
                        sr -= temp[acx + 1] * uc;
                        sg -= temp[acx + 2] * uc;
                        sb -= uc;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucx++;
                    if(zminusz > 0 && ucx >= x)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        float uc = temp[acx + 3] * zminusz;

                        sc -= temp[acx] * uc;
                        sr -= temp[acx + 1] * uc;
                        sg -= temp[acx + 2] * uc;
                        sb -= uc;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucx = xc + paddingZone;
                    if(ucx < width)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        float uc = temp[acx + 3] * fz;

                        sc += temp[acx] * uc;
                        sr += temp[acx + 1] * uc;
                        sg += temp[acx + 2] * uc;
                        sb += uc;
                        sa += fz;
                    }

                    //accumulation
                    ucx--;
                    if(zminusz > 0 && ucx >= x && ucx < width)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        float uc = temp[acx + 3] * zminusz;

                        sc += temp[acx] * uc;
                        sr += temp[acx + 1] * uc;
                        sg += temp[acx + 2] * uc;
                        sb += uc;
                        sa += zminusz;
                    }

                    //write
                    if(xc >= x && sb > 0)
                    {
                        acx = (yc * imageWidth + xc) << 2;
                        float uc = 1 / sb;
                        // Stored unrounded.
                        data[acx] = sc * uc;
                        data[acx + 1] = sr * uc;
                        data[acx + 2] = sg * uc;
                        data[acx + 3] = sb / sa;
                    }
                }
            });
        }

        /// <summary>
        /// Parallel vertical-only box blur. One iteration per interest column builds that column in
        /// temp, then a parallel copy moves each interest row back.
        /// </summary>
        private static void VerticalNormalBlurMT(NBitmap image, Rectangle interest, float zone)
        {
            //initialize value ->
            int paddingZone = (int)Math.Ceiling(zone);
            float zminusz = paddingZone - zone;
            float fz = 1 - zminusz;

            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;

            int imageWidth = image.Width;
            int imageHeight = image.Height;
            // Bytes per interest row to copy back.
            int line = interest.Width << 2;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);
            //<- initialize value

            Parallel.For(x, width, (xc) =>
            {
                //initialize value ->
                float sa = 0;
                float sb = 0;
                float sg = 0;
                float sr = 0;
                float sc = 0;
                int acx = 0;
                //<- initialize value

                //y search edge
                for(int yc = y - paddingZone; yc < height; yc++)
                {
                    //register work pixel location
                    int ucy = yc - paddingZone;

                    //remove unneccessary pixel
                    if(ucy >= y)
                    {
                        // Same two-part window as NormalBlurST, confined to the interest rows.
                        acx = (ucy * imageWidth + xc) << 2;
                        float uc = data[acx + 3] * fz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucy++;
                    if(zminusz > 0 && ucy >= y)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        float uc = data[acx + 3] * zminusz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucy = yc + paddingZone;
                    if(ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        float uc = data[acx + 3] * fz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += fz;
                    }

                    //accumulation
                    ucy--;
                    if(zminusz > 0 && ucy >= y && ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        float uc = data[acx + 3] * zminusz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += zminusz;
                    }

                    //write
                    if(yc >= y && sb > 0)
                    {
                        acx = (yc * imageWidth + xc) << 2;
                        float uc = 1 / sb;
                        temp[acx] = Util.RoundToEvenByte(sc * uc);
                        temp[acx + 1] = Util.RoundToEvenByte(sr * uc);
                        temp[acx + 2] = Util.RoundToEvenByte(sg * uc);
                        temp[acx + 3] = Util.RoundToEvenByte(sb / sa);
                    }
                }
            });

            // Rows copy independently. Each reads temp columns written across the whole column
            // pass, which must be complete first.
            Parallel.For(y, height, (yc) =>
            {
                // (yc * imageWidth + x) << 2, since + binds tighter than <<.
                int acx = yc * imageWidth + x << 2;
                Buffer.BlockCopy(temp, acx, data, acx, line);
            });
        }

        /// <summary>
        /// Parallel horizontal-only box blur. Each interest row slides its own window from data
        /// into temp, and a second parallel loop copies the rows back.
        /// </summary>
        private static void HorizonalNormalBlurMT(NBitmap image, Rectangle interest, float zone)
        {
            //initialize value ->
            int paddingZone = (int)Math.Ceiling(zone);
            float zminusz = paddingZone - zone;
            float fz = 1 - zminusz;

            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;

            int imageWidth = image.Width;
            int imageHeight = image.Height;
            int line = interest.Width << 2;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);
            //<- initialize value

            Parallel.For(y, height, (yc) =>
            {
                //initialize value ->
                float sa = 0;
                float sb = 0;
                float sg = 0;
                float sr = 0;
                float sc = 0;
                int acx = 0;
                //<- initialize value

                //x search edge
                for(int xc = x - paddingZone; xc < width; xc++)
                {
                    //register work pixel location
                    int ucx = xc - paddingZone;

                    //remove unnecessary pixel
                    if(ucx >= x)
                    {
                        // Window confined to the interest columns, leaving with fz and then
                        // zminusz, as in the vertical case.
                        acx = (yc * imageWidth + ucx) << 2;
                        float uc = data[acx + 3] * fz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucx++;
                    if(zminusz > 0 && ucx >= x)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        float uc = data[acx + 3] * zminusz;

                        sc -= data[acx] * uc;
                        sr -= data[acx + 1] * uc;
                        sg -= data[acx + 2] * uc;
                        sb -= uc;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucx = xc + paddingZone;
                    if(ucx < width)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        float uc = data[acx + 3] * fz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += fz;
                    }

                    //accumulation
                    ucx--;
                    if(zminusz > 0 && ucx >= x && ucx < width)
                    {
                        acx = (yc * imageWidth + ucx) << 2;
                        float uc = data[acx + 3] * zminusz;

                        sc += data[acx] * uc;
                        sr += data[acx + 1] * uc;
                        sg += data[acx + 2] * uc;
                        sb += uc;
                        sa += zminusz;
                    }

                    //write
                    if(xc >= x && sb > 0)
                    {
                        // Pixels with no alpha under the window stay zero in temp and are copied
                        // back as zero.
                        acx = (yc * imageWidth + xc) << 2;
                        float uc = 1 / sb;
                        temp[acx] = Util.RoundToEvenByte(sc * uc);
                        temp[acx + 1] = Util.RoundToEvenByte(sr * uc);
                        temp[acx + 2] = Util.RoundToEvenByte(sg * uc);
                        temp[acx + 3] = Util.RoundToEvenByte(sb / sa);
                    }
                }
            });

            // Row yc copies only what row yc of the first loop wrote.
            Parallel.For(y, height, (yc) =>
            {
                int acx = yc * imageWidth + x << 2;
                Buffer.BlockCopy(temp, acx, data, acx, line);
            });
        }

        /// <summary>
        /// Parallel version of ChannelNormalBlurST. Columns run in parallel into a
        /// one-byte-per-pixel temp, then rows run in parallel back into the chosen byte.
        /// </summary>
        private static void ChannelNormalBlurMT(NBitmap image, Rectangle interest, float zone, int channel)
        {
            //initialize value ->
            int paddingZone = (int)Math.Ceiling(zone);
            float zminusz = paddingZone - zone;
            float fz = 1 - zminusz;

            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone, image.Width);
            int height = interest.Bottom;

            int imageWidth = image.Width;
            int imageHeight = image.Height;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            // Per-pixel scratch, a quarter of data's length.
            byte[] temp = new byte[data.Length >> 2];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);
            //<- initialize value

            Parallel.For(x, width, (xc) =>
            {
                //initialize value ->
                float sa = 0;
                float sc = 0;
                int acx = 0;
                //<- initialize value

                //y search edge
                for(int yc = y - paddingZone; yc < height; yc++)
                {
                    //register work pixel location
                    int ucy = yc - paddingZone;

                    //remove unneccessary pixel
                    if(ucy >= y)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        // channel, 0 to 3, selects the byte within the pixel.
                        acx += channel;

                        sc -= data[acx] * fz;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucy++;
                    if(zminusz > 0 && ucy >= y)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        acx += channel;

                        sc -= data[acx] * zminusz;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucy = yc + paddingZone;
                    if(ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        acx += channel;

                        sc += data[acx] * fz;
                        sa += fz;
                    }

                    //accumulation
                    ucy--;
                    if(zminusz > 0 && ucy >= y && ucy < height)
                    {
                        acx = (ucy * imageWidth + xc) << 2;
                        acx += channel;

                        sc += data[acx] * zminusz;
                        sa += zminusz;
                    }

                    //write
                    if(yc >= y && sc > 0)
                    {
                        // temp is indexed by pixel; a zero sum leaves the entry at 0.
                        acx = yc * imageWidth + xc;
                        temp[acx] = Util.RoundToEvenByte(sc / sa);
                    }
                }
            });

            // Interest columns for the row pass; the lambda reads these values when it runs.
            x = interest.Left;
            width = interest.Right;
            //y not interest
            Parallel.For(y, height, (yc) =>
            {
                //initialize value ->
                float sa = 0;
                float sc = 0;
                int acx = 0;
                //<- initialize value

                //x search edge
                for(int xc = x - paddingZone; xc < width; xc++)
                {
                    //register work pixel location
                    int ucx = xc - paddingZone;

                    //remove unnecessary pixel
                    if(ucx >= x)
                    {
                        acx = yc * imageWidth + ucx;

                        sc -= temp[acx] * fz;
                        sa -= fz;
                    }

                    //remove unneccessary pixel
                    ucx++;
                    if(zminusz > 0 && ucx >= x)
                    {
                        acx = yc * imageWidth + ucx;

                        sc -= temp[acx] * zminusz;
                        sa -= zminusz;
                    }

                    //accumulation
                    ucx = xc + paddingZone;
                    if(ucx < width)
                    {
                        acx = yc * imageWidth + ucx;

                        sc += temp[acx] * fz;
                        sa += fz;
                    }

                    //accumulation
                    ucx--;
                    if(zminusz > 0 && ucx >= x && ucx < width)
                    {
                        acx = yc * imageWidth + ucx;

                        sc += temp[acx] * zminusz;
                        sa += zminusz;
                    }

                    //write
                    if(xc >= x && sc > 0)
                    {
                        // Only the chosen byte is rewritten, and only for a positive sum.
                        acx = (yc * imageWidth + xc) << 2;
                        acx += channel;

                        data[acx] = Util.RoundToEvenByte(sc / sa);
                    }
                }
            });

        }

        //Gaussian
        private static void GaussianBlurMT(NBitmap image, Rectangle interest, float zone, bool fast)
        {
            //initialize value ->
            float[] gaussian = Util.GetGaussian(zone, fast);
            // Kernel from Util.GetGaussian, read as half of a symmetric kernel; its last index is
            // the radius.
            int paddingZone = gaussian.Length - 1;

            // Widened columns, paddingZone on the left and twice paddingZone on the right,
            // clamped, so every tap of the row pass finds filled temp.
            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone + paddingZone, image.Width);
            int height = interest.Bottom;

            int imageHeight = image.Height;
            int imageWidth = image.Width;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length * sizeof(float));
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));
            //<- initialize value

            Parallel.For(y, height, (yc) =>
            {
                // Each row iteration computes the vertical sum for every widened column in that
                // row. It reads any image row but writes only row yc of temp.
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    float sa = 0;
                    float sb = 0;
                    float sg = 0;
                    float sr = 0;
                    float sc = 0;
                    float fc = 0;
                    float equation = 0;
                    int tx = 0;
                    //<- initialize value

                    for(int xLimit = yc + paddingZone + 1, yi = -paddingZone + yc; yi < xLimit; yi++)
                    {
                        // Taps outside the image are dropped, and sa keeps only the weights used.
                        if(yi > -1 && yi < imageHeight)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - yc)];
                            tx = (yi * imageWidth + xc) << 2;

                            //cache alpha
                            fc = data[tx + 3] * equation;

                            //cache rgba with fx
                            sc += data[tx] * fc;
                            sr += data[tx + 1] * fc;
                            sg += data[tx + 2] * fc;
                            sb += fc;

                            //cache alpha
                            sa += equation;
                        }

                    }

                    //assign temp ->
                    if(sb > 0)
                    {
                        fc = 1 / sb;
                        tx = (yc * imageWidth + xc) << 2;

                        temp[tx] = sc * fc;
                        temp[tx + 1] = sr * fc;
                        temp[tx + 2] = sg * fc;
                        temp[tx + 3] = sb / sa;
                    }
                    //<- assign temp
                }
            });

            // x and width are reassigned before the second lambda is created, and that lambda
            // reads them when it runs.
            x = interest.Left;
            width = interest.Right;
            //not include x & y
            Parallel.For(y, height, (yc) =>
            {
                // Row yc of the horizontal pass reads only row yc of temp, written by the same yc
                // in the first loop, which must have finished.
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    float sa = 0;
                    float sb = 0;
                    float sg = 0;
                    float sr = 0;
                    float sc = 0;
                    float fc = 0;
                    float equation = 0;
                    int ty = 0;
                    //<- initialize value

                    for(int xLimit = xc + paddingZone + 1, yi = -paddingZone + xc; yi < xLimit; yi++)
                    {
                        if(yi > -1 && yi < imageWidth)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - xc)];
                            // Byte offset (yc * imageWidth + yi) << 2, because + binds tighter
                            // than <<.
                            ty = yc * imageWidth + yi << 2;

                            //cache alpha
                            fc = temp[ty + 3] * equation;

                            //cache rgba with fx
                            sc += temp[ty] * fc;
                            sr += temp[ty + 1] * fc;
                            sg += temp[ty + 2] * fc;
                            sb += fc;

                            //cache alpha
                            sa += equation;
                        }
                    }

                    //assign data ->
                    if(sb > 0)
                    {
                        fc = 1 / sb;
                        ty = yc * imageWidth + xc << 2;

                        // Rounded to bytes only here, once.
                        data[ty] = Util.RoundToEvenByte(sc * fc);
                        data[ty + 1] = Util.RoundToEvenByte(sr * fc);
                        data[ty + 2] = Util.RoundToEvenByte(sg * fc);
                        data[ty + 3] = Util.RoundToEvenByte(sb / sa);
                    }
                    //<- assign data
                }
            });
        }

        /// <summary>
        /// Float overload of GaussianBlurMT; values remain floats throughout both passes.
        /// </summary>
        private static void GaussianBlurMT(FloatingBitmap image, Rectangle interest, float zone, bool fast)
        {
            //initialize value ->
            float[] gaussian = Util.GetGaussian(zone, fast);
            int paddingZone = gaussian.Length - 1;

            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone + paddingZone, image.Width);
            int height = interest.Bottom;

            int imageHeight = image.Height;
            int imageWidth = image.Width;

            float[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length * sizeof(float));
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));
            //<- initialize value

            Parallel.For(y, height, (yc) =>
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    float sa = 0;
                    float sb = 0;
                    float sg = 0;
                    float sr = 0;
                    float sc = 0;
                    float fc = 0;
                    float equation = 0;
                    int tx = 0;
                    //<- initialize value

                    for(int xLimit = yc + paddingZone + 1, yi = -paddingZone + yc; yi < xLimit; yi++)
                    {
                        // Out-of-image rows drop out of both the sums and sa.
                        if(yi > -1 && yi < imageHeight)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - yc)];
                            tx = (yi * imageWidth + xc) << 2;

                            //cache alpha
                            fc = data[tx + 3] * equation;

                            //cache rgba with fx
                            sc += data[tx] * fc;
                            sr += data[tx + 1] * fc;
                            sg += data[tx + 2] * fc;
                            sb += fc;

                            //cache alpha
                            sa += equation;
                        }

                    }

                    //assign temp ->
                    if(sb > 0)
                    {
                        fc = 1 / sb;
                        tx = (yc * imageWidth + xc) << 2;

                        temp[tx] = sc * fc;
                        temp[tx + 1] = sr * fc;
                        temp[tx + 2] = sg * fc;
                        temp[tx + 3] = sb / sa;
                    }
                    //<- assign temp
                }
            });

            x = interest.Left;
            width = interest.Right;
            //not include x & y
            Parallel.For(y, height, (yc) =>
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    float sa = 0;
                    float sb = 0;
                    float sg = 0;
                    float sr = 0;
                    float sc = 0;
                    float fc = 0;
                    float equation = 0;
                    int ty = 0;
                    //<- initialize value

                    for(int xLimit = xc + paddingZone + 1, yi = -paddingZone + xc; yi < xLimit; yi++)
                    {
                        if(yi > -1 && yi < imageWidth)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - xc)];
                            ty = yc * imageWidth + yi << 2;

                            //cache alpha
                            fc = temp[ty + 3] * equation;

                            //cache rgba with fx
                            sc += temp[ty] * fc;
                            sr += temp[ty + 1] * fc;
                            sg += temp[ty + 2] * fc;
                            sb += fc;

                            //cache alpha
                            sa += equation;
                        }
                    }

                    //assign data ->
                    if(sb > 0)
                    {
                        fc = 1 / sb;
                        ty = yc * imageWidth + xc << 2;

                        // Stored without rounding.
                        data[ty] = sc * fc;
                        data[ty + 1] = sr * fc;
                        data[ty + 2] = sg * fc;
                        data[ty + 3] = sb / sa;
                    }
                    //<- assign data
                }
            });
        }

        /// <summary>
        /// Parallel vertical-only Gaussian over the interest pixels into a float temp, followed by
        /// a parallel rounding copy of the interest rows.
        /// </summary>
        private static void VerticalGaussianBlurMT(NBitmap image, Rectangle interest, float zone, bool fast)
        {
            //initialize value ->
            float[] gaussian = Util.GetGaussian(zone, fast);
            int paddingZone = gaussian.Length - 1;

            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;

            int imageHeight = image.Height;
            int imageWidth = image.Width;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length * sizeof(float));
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));
            //<- initialize value

            Parallel.For(y, height, (yc) =>
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    float sa = 0;
                    float sb = 0;
                    float sg = 0;
                    float sr = 0;
                    float sc = 0;
                    float fc = 0;
                    float equation = 0;
                    int tx = 0;
                    //<- initialize value

                    for(int xLimit = yc + paddingZone + 1, yi = -paddingZone + yc; yi < xLimit; yi++)
                    {
                        // Rows anywhere in the image may be tapped; out-of-image taps drop out of
                        // sa.
                        if(yi > -1 && yi < imageHeight)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - yc)];
                            tx = (yi * imageWidth + xc) << 2;

                            //cache alpha
                            fc = data[tx + 3] * equation;

                            //cache rgba with fx
                            sc += data[tx] * fc;
                            sr += data[tx + 1] * fc;
                            sg += data[tx + 2] * fc;
                            sb += fc;

                            //cache alpha
                            sa += equation;
                        }
                    }

                    //assign temp ->
                    if(sb > 0)
                    {
                        fc = 1 / sb;
                        tx = (yc * imageWidth + xc) << 2;

                        temp[tx] = sc * fc;
                        temp[tx + 1] = sr * fc;
                        temp[tx + 2] = sg * fc;
                        temp[tx + 3] = sb / sa;
                    }
                    //<- assign temp
                }
            });

            // Row yc converts only the pixels its own first-loop iteration wrote or skipped; the
            // skipped ones become zero.
            Parallel.For(y, height, (yc) =>
            {
                // tx is (yc * imageWidth + x) << 2, because + binds tighter than <<.
                int xc = x, tx = yc * imageWidth + x << 2;
                while(xc < width)
                {
                    data[tx] = Util.RoundToEvenByte(temp[tx]);
                    data[tx + 1] = Util.RoundToEvenByte(temp[tx + 1]);
                    data[tx + 2] = Util.RoundToEvenByte(temp[tx + 2]);
                    data[tx + 3] = Util.RoundToEvenByte(temp[tx + 3]);
                    ++xc;
                    tx += 4;
                }
            });
        }

        /// <summary>
        /// Parallel horizontal-only Gaussian. Each interest row taps any image column, writes temp,
        /// and then the row is rounded back.
        /// </summary>
        private static void HorizonalGaussianBlurMT(NBitmap image, Rectangle interest, float zone, bool fast)
        {
            //initialize value ->
            float[] gaussian = Util.GetGaussian(zone, fast);
            int paddingZone = gaussian.Length - 1;

            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;

            int imageHeight = image.Height;
            int imageWidth = image.Width;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length * sizeof(float));
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));
            //<- initialize value

            Parallel.For(y, height, (yc) =>
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    float sa = 0;
                    float sb = 0;
                    float sg = 0;
                    float sr = 0;
                    float sc = 0;
                    float fc = 0;
                    float equation = 0;
                    int tx = 0;
                    //<- initialize value

                    for(int xLimit = xc + paddingZone + 1, yi = -paddingZone + xc; yi < xLimit; yi++)
                    {
                        // Column taps outside the image drop out, and the rest renormalise through
                        // sa.
                        if(yi > -1 && yi < imageWidth)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - xc)];
                            tx = (yc * imageWidth + yi) << 2;

                            //cache alpha
                            fc = data[tx + 3] * equation;

                            //cache rgba with fx
                            sc += data[tx] * fc;
                            sr += data[tx + 1] * fc;
                            sg += data[tx + 2] * fc;
                            sb += fc;

                            //cache alpha
                            sa += equation;
                        }
                    }

                    //assign temp ->
                    if(sb > 0)
                    {
                        fc = 1 / sb;
                        tx = (yc * imageWidth + xc) << 2;

                        temp[tx] = sc * fc;
                        temp[tx + 1] = sr * fc;
                        temp[tx + 2] = sg * fc;
                        temp[tx + 3] = sb / sa;
                    }
                    //<- assign temp
                }
            });

            // Rounding copy per row; pixels with no alpha under the kernel become zero.
            Parallel.For(y, height, (yc) =>
            {
                int xc = x, tx = yc * imageWidth + x << 2;
                while(xc < width)
                {
                    data[tx] = Util.RoundToEvenByte(temp[tx]);
                    data[tx + 1] = Util.RoundToEvenByte(temp[tx + 1]);
                    data[tx + 2] = Util.RoundToEvenByte(temp[tx + 2]);
                    data[tx + 3] = Util.RoundToEvenByte(temp[tx + 3]);
                    ++xc;
                    tx += 4;
                }
            });
        }

        /// <summary>
        /// Parallel version of ChannelGaussianBlurST. Both passes run over rows in parallel, using
        /// a float temp indexed per pixel.
        /// </summary>
        private static void ChannelGaussianBlurMT(NBitmap image, Rectangle interest, float zone, int channel, bool fast)
        {
            //initialize value ->
            float[] gaussian = Util.GetGaussian(zone, fast);
            int paddingZone = gaussian.Length - 1;

            // Columns are widened as in GaussianBlur, so the row pass finds every tap it reads.
            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone + paddingZone, image.Width);
            int height = interest.Bottom;

            int imageHeight = image.Height;
            int imageWidth = image.Width;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));
            //<- initialize value

            Parallel.For(y, height, (yc) =>
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    float sa = 0;
                    float sc = 0;
                    float fc = 0;
                    float equation = 0;
                    int tx = 0;
                    //<- initialize value

                    for(int xLimit = yc + paddingZone + 1, yi = -paddingZone + yc; yi < xLimit; yi++)
                    {
                        if(yi > -1 && yi < imageHeight)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - yc)];
                            // The pixel's byte offset plus channel.
                            tx = ((yi * imageWidth + xc) << 2) + channel;

                            //cache rgba with fx
                            sc += data[tx] * equation;

                            //cache alpha
                            sa += equation;
                        }

                    }

                    //assign temp ->
                    if(sc > 0)
                    {
                        // Pixel index into temp; the value is stored only for a positive sum.
                        tx = yc * imageWidth + xc;

                        temp[tx] = sc / sa;
                    }
                    //<- assign temp
                }
            });

            // Interest columns for the row pass.
            x = interest.Left;
            width = interest.Right;
            Parallel.For(y, height, (yc) =>
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value ->
                    float sa = 0;
                    float sc = 0;
                    float fc = 0;
                    float equation = 0;
                    int tx = 0;
                    //<- initialize value

                    for(int xLimit = xc + paddingZone + 1, yi = -paddingZone + xc; yi < xLimit; yi++)
                    {
                        if(yi > -1 && yi < imageWidth)
                        {
                            //assign variables
                            equation = gaussian[Util.Abs(yi - xc)];
                            // Row yc reads only its own row of temp.
                            tx = yc * imageWidth + yi;

                            //cache rgba with fx
                            sc += temp[tx] * equation;

                            //cache alpha
                            sa += equation;
                        }
                    }

                    //assign data ->
                    if(sc > 0)
                    {
                        // A zero sum leaves the byte unchanged.
                        tx = ((yc * imageWidth + xc) << 2) + channel;

                        data[tx] = Util.RoundToEvenByte(sc / sa);
                    }
                    //<- assign data
                }
            });
        }

        //Rotate & Radial
        private static void RadialBlurMT(NBitmap image, Rectangle interest, float zone, PointF pos, bool interpolation)
        {
            //initialize value ->
            int imageWidth = image.Width;
            int imageHeight = image.Height;

            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;

            float vx = pos.X;
            float vy = pos.Y;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(image.DataSize);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);

            // temp starts as a copy. Rows run in parallel, each reading only data and writing only
            // its own row of temp, so no iteration sees another's output.
            Buffer.BlockCopy(data, 0, temp, 0, data.Length);
            //<- initialize value

            //interpolation
            if(interpolation)
            {
                //loop y
                Parallel.For(y, height,
                    //parallel
                    (yc) =>
                    {
                        float temp1 = yc - vy;

                        //loop x
                        for(int xc = x; xc < width; xc++)
                        {
                            //settlement of value
                            float temp2 = xc - vx;
                            // Polar position relative to pos, as in RadialBlurST.
                            float distance = (float)Math.Sqrt(temp2 * temp2 + temp1 * temp1);
                            double theta = Math.Atan2(temp1, temp2);
                            float cos = (float)Math.Cos(theta);
                            float sin = (float)Math.Sin(theta);
                            // Length zone * distance * 0.1, split into ceiling-many steps of at
                            // most 1. Zone 5 at distance 10 gives length 5 and 6 samples at radii
                            // 5 to 10.
                            float gauss = zone * distance * 0.1f;
                            int steps = Util.Ceiling(gauss);
                            gauss /= steps;
                            //<- initialize value 1

                            //initialize value 2 ->
                            int count = 0;

                            int sa = 0;
                            int sr = 0;
                            int sg = 0;
                            int sb = 0;
                            //<- initialize value 2

                            //accumulation
                            float gaussCount = -steps * gauss;
                            // steps + 1 samples, from the full length back towards pos up to the
                            // pixel.
                            for(int i = -steps; i < 1; i++)
                            {
                                //prepare value to through interpolation while making accumulation
                                float maxDistance = distance + gaussCount;
                                float distanceLimitX = maxDistance * cos + vx;
                                float distanceLimitY = maxDistance * sin + vy;
                                // Continuous bounds test for the interpolated sample.
                                if(distanceLimitX >= 0 && distanceLimitX < imageWidth && distanceLimitY >= 0 && distanceLimitY < imageHeight)
                                {
                                    //accumulation
                                    byte[] rgba = InterpolationMethods.Bilinear(data, new PointF(distanceLimitX, distanceLimitY), imageWidth, imageHeight);

                                    //cache alpha
                                    byte thif = rgba[3];

                                    //cache rgb with alpha
                                    sa += thif;
                                    // sb takes byte 0, sg byte 1 and sr byte 2, each times the
                                    // sample's alpha.
                                    sr += rgba[2] * thif;
                                    sg += rgba[1] * thif;
                                    sb += rgba[0] * thif;

                                    //add summary value
                                    ++count;
                                }
                                gaussCount += gauss;
                            }
                            //<- accumulation

                            //write
                            if(count > 0 && sa > 0)
                            {
                                // Alpha is sa / count by integer division; colour and alpha are
                                // both truncated by the casts.
                                int num = (yc * imageWidth + xc) << 2;
                                float inverse = 1f / sa;
                                temp[num] = (byte)(sb * inverse);
                                temp[num + 1] = (byte)(sg * inverse);
                                temp[num + 2] = (byte)(sr * inverse);
                                temp[num + 3] = (byte)(sa / count);
                            }
                            //<- write
                        }
                    }
                    //<- parallel
                    );
            }
            else
            {
                //loop y
                Parallel.For(y, height,
                    //parallel
                    (yc) =>
                    {
                        float temp1 = yc - vy;

                        //loop x
                        for(int xc = x; xc < width; xc++)
                        {
                            //settlement of value
                            float temp2 = xc - vx;
                            float distance = (float)Math.Sqrt(temp2 * temp2 + temp1 * temp1);
                            double theta = Math.Atan2(temp1, temp2);
                            float cos = (float)Math.Cos(theta);
                            float sin = (float)Math.Sin(theta);
                            float gauss = zone * distance * 0.1f;
                            int steps = Util.Ceiling(gauss);
                            gauss /= steps;
                            //<- initialize value 1

                            //initialize value 2 ->
                            int count = 0;

                            int num = 0;

                            int sa = 0;
                            int sr = 0;
                            int sg = 0;
                            int sb = 0;
                            //<- initialize value 2

                            //accumulation
                            float gaussCount = -steps * gauss;
                            for(int i = -steps; i < 1; i++)
                            {
                                float maxDistance = distance + gaussCount;
                                // Truncation toward zero; coordinates in (-1, 0) map to 0 and pass
                                // the test.
                                int distanceLimitX = (int)(maxDistance * cos + vx);
                                int distanceLimitY = (int)(maxDistance * sin + vy);
                                if(distanceLimitX > -1 && distanceLimitX < imageWidth && distanceLimitY > -1 && distanceLimitY < imageHeight)
                                {
                                    //accumulation
                                    num = (distanceLimitY * imageWidth + distanceLimitX) << 2;

                                    //cache alpha
                                    byte thif = data[num + 3];

                                    //cache rgb with alpha
                                    sa += thif;
                                    sr += data[num + 2] * thif;
                                    sg += data[num + 1] * thif;
                                    sb += data[num] * thif;

                                    //add summary value
                                    ++count;
                                }
                                gaussCount += gauss;
                            }
                            //<- accumulation

                            //write
                            if(count > 0 && sa > 0)
                            {
                                num = (yc * imageWidth + xc) << 2;
                                float inverse = 1f / sa;
                                temp[num] = (byte)(sb * inverse);
                                temp[num + 1] = (byte)(sg * inverse);
                                temp[num + 2] = (byte)(sr * inverse);
                                temp[num + 3] = (byte)(sa / count);
                            }
                            //<- write
                        }
                    }
                    //<- parallel
                    );
            }

            // The whole buffer goes back, so pixels outside interest return their copied original
            // values.
            Buffer.BlockCopy(temp, 0, data, 0, data.Length);
        }

        /// <summary>
        /// Parallel version of RotateBlurST, with one iteration per interest row that reads data
        /// and writes its own row of temp.
        /// </summary>
        private static void RotateBlurMT(NBitmap image, Rectangle interest, float zone, PointF pos, bool interpolation)
        {
            //initialize value ->
            int imageWidth = image.Width;
            int imageHeight = image.Height;

            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;

            float vx = pos.X;
            float vy = pos.Y;

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(image.DataSize);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);

            Buffer.BlockCopy(data, 0, temp, 0, data.Length);
            //<- initialize value

            //interpolation
            if(interpolation)
            {
                //y loop
                Parallel.For(y, height,
                    //parallel
                    (yc) =>
                    {
                        float temp2 = yc - vy;

                        //x loop
                        for(int tc = x; tc < width; tc++)
                        {
                            //settlement of value
                            float temp1 = tc - vx;
                            float distance = (float)Math.Sqrt(temp1 * temp1 + temp2 * temp2);
                            double theta = Math.Atan2(temp2, temp1);
                            // Angular extent sqrt(distance) * zone in steps of at most 1. For zone
                            // 1 at distance 9 that is 3 steps and 6 samples, at offsets -3, -2,
                            // -1, 0, 1 and 2 times 0.007 radians.
                            float gauss = (float)Math.Sqrt(distance) * zone;
                            int steps = Util.Ceiling(gauss);
                            gauss /= steps;

                            //initialize value 1 ->
                            int count = 0;

                            int sa = 0;
                            int sr = 0;
                            int sg = 0;
                            int sb = 0;
                            //<- initialize value 1

                            //accumulation
                            float gaussCount = gauss * -steps;
                            // 2 * steps samples around the circle of radius distance.
                            for(int i = -steps; i < steps; i++)
                            {
                                //prepare value to through interpolation while making accumulation
                                double temp3 = theta + 0.007 * gaussCount;
                                // The radius stays at distance; only the angle shifts.
                                float distanceLimitX = (float)(distance * Math.Cos(temp3) + vx);
                                float distanceLimitY = (float)(distance * Math.Sin(temp3) + vy);
                                if(distanceLimitX >= 0 && distanceLimitX < width && distanceLimitY >= 0 && distanceLimitY < height)
                                {
                                    //accumulation
                                    byte[] rgba = InterpolationMethods.Bilinear(data, new PointF(distanceLimitX, distanceLimitY), imageWidth, imageHeight);

                                    //cache alpha
                                    byte thif = rgba[3];

                                    //cache rgb with alpha
                                    sa += thif;
                                    sr += rgba[2] * thif;
                                    sg += rgba[1] * thif;
                                    sb += rgba[0] * thif;

                                    //add summary value
                                    ++count;
                                }
                                gaussCount += gauss;
                            }
                            //<- accumulation

                            //write
                            if(count > 0 && sa > 0)
                            {
                                // Integer alpha average sa / count, truncated; colour is truncated
                                // by the cast.
                                int num = (yc * imageWidth + tc) << 2;
                                float inverse = 1f / sa;
                                temp[num] = (byte)(sb * inverse);
                                temp[num + 1] = (byte)(sg * inverse);
                                temp[num + 2] = (byte)(sr * inverse);
                                temp[num + 3] = (byte)(sa / count);
                            }
                            //<- write
                        }
                    }
                    //<- parallel
                    );
            }
            else
            {
                //y loop
                Parallel.For(y, height,
                    //parallel
                    (yc) =>
                    {
                        float temp2 = yc - vy;

                        //x loop
                        for(int tc = x; tc < width; tc++)
                        {
                            //settlement of value
                            float temp1 = tc - vx;
                            float distance = (float)Math.Sqrt(temp1 * temp1 + temp2 * temp2);
                            double theta = Math.Atan2(temp2, temp1);
                            float gauss = (float)Math.Sqrt(distance) * zone;
                            int steps = Util.Ceiling(gauss);
                            gauss /= steps;

                            //initialize value 1 ->
                            int count = 0;

                            int num = 0;

                            int sa = 0;
                            int sr = 0;
                            int sg = 0;
                            int sb = 0;
                            //<- initialize value 1

                            //accumulation
                            float gaussCount = gauss * -steps;
                            for(int i = -steps; i < steps; i++)
                            {
                                double temp3 = theta + 0.007 * gaussCount;
                                // Truncated coordinates, as in RotateBlurST.
                                int distanceLimitX = (int)(distance * Math.Cos(temp3) + vx);
                                int distanceLimitY = (int)(distance * Math.Sin(temp3) + vy);
                                if(distanceLimitX > -1 && distanceLimitX < width && distanceLimitY > -1 && distanceLimitY < height)
                                {
                                    //accumulation
                                    num = (distanceLimitY * imageWidth + distanceLimitX) << 2;

                                    //cache alpha
                                    byte thif = data[num + 3];

                                    //cache rgb with alpha
                                    sa += thif;
                                    sr += data[num + 2] * thif;
                                    sg += data[num + 1] * thif;
                                    sb += data[num] * thif;

                                    //add summary value
                                    ++count;
                                }
                                gaussCount += gauss;
                            }
                            //<- accumulation

                            //write
                            if(count > 0 && sa > 0)
                            {
                                num = (yc * imageWidth + tc) << 2;
                                float inverse = 1f / sa;
                                temp[num] = (byte)(sb * inverse);
                                temp[num + 1] = (byte)(sg * inverse);
                                temp[num + 2] = (byte)(sr * inverse);
                                temp[num + 3] = (byte)(sa / count);
                            }
                            //<- write
                        }
                    }
                    //<- parallel
                    );
            }

            // Whole buffer copied back.
            Buffer.BlockCopy(temp, 0, data, 0, data.Length);
        }

        //Bilateral
        private static void BilateralBlurMT(NBitmap image, Rectangle interest, float zone, float csigma, bool fast)
        {
            //initialize value ->
            float[] gaussian = Util.GetGaussian(zone, fast);
            // Spatial half-kernel; its last index is the radius.
            int paddingZone = gaussian.Length - 1;

            int x = Util.Max(interest.Left - paddingZone, 0);
            int y = interest.Top;
            int width = Util.Min(interest.Right + paddingZone + paddingZone, image.Width);
            int height = interest.Bottom;

            int imageHeight = image.Height;
            int imageWidth = image.Width;

            double alpha = 1d / Math.Sqrt(2 * Math.PI);
            // Colour decay scale, about 883 * csigma.
            double colors = Math.Sqrt(3 * 255 * 255) * 2 * csigma;

            CacheManager.Manager.DemandTemporalMemory(195076 * sizeof(float));
            // 195076 = 3 * 255 * 255 + 1 entries, covering every possible squared-magnitude
            // difference.
            float[] colorSource = new float[195076];
            CacheManager.Manager.AddWeakCache(colorSource, colorSource.Length * sizeof(float));

            for(int i = 0; i < colorSource.Length; i++)
            {
                colorSource[i] = (float)(alpha * Math.Exp(-i / colors));
            }

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length * sizeof(float));
            float[] temp = new float[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length * sizeof(float));

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            // Per-pixel squared magnitudes, filled in parallel below, with each iteration writing
            // one entry.
            int[] lengths = new int[data.Length >> 2];
            CacheManager.Manager.AddWeakCache(lengths, data.Length);

            Parallel.For(0, lengths.Length, (i) =>
            {
                int count = i << 2;
                // Squared length of bytes 0 to 2 of pixel i, read from the original data.
                lengths[i] = data[count] * data[count] + data[count + 1] * data[count + 1] + data[count + 2] * data[count + 2];
            });
            //<- initialize value

            Parallel.For(y, height, (yc) =>
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value 1 ->
                    float sa = 0;
                    float sb = 0;
                    float sg = 0;
                    float sr = 0;
                    float sc = 0;
                    float fc = 0;
                    float gauss = 0;
                    // Centre magnitude from the original data, compared against each tap's
                    // magnitude.
                    int center = lengths[yc * imageWidth + xc];
                    //<- initialize value 1

                    for(int xLimit = yc + paddingZone + 1, yi = -paddingZone + yc; yi < xLimit; yi++)
                    {
                        if(yi > -1 && yi < imageHeight)
                        {
                            //initialize value 2 ->
                            int ty = yi * imageWidth + xc;
                            // Spatial weight times colour similarity by magnitude difference.
                            gauss = gaussian[Util.Abs(yi - yc)] * colorSource[Util.Abs(center - lengths[ty])];
                            ty <<= 2;
                            //<- initialize value 2

                            //cache alpha
                            fc = data[ty + 3] * gauss;

                            //cache rgba with fx
                            sc += data[ty] * fc;
                            sr += data[ty + 1] * fc;
                            sg += data[ty + 2] * fc;
                            sb += fc;

                            //cache weight
                            sa += gauss;
                        }

                    }

                    //assign temp ->
                    if(sb > 0)
                    {
                        fc = 1 / sb;
                        int ty = yc * imageWidth + xc << 2;

                        temp[ty] = sc * fc;
                        temp[ty + 1] = sr * fc;
                        temp[ty + 2] = sg * fc;
                        temp[ty + 3] = sb / sa;
                    }
                    //<- assign temp
                }
            });

            // Interest columns for the row pass.
            x = interest.Left;
            width = interest.Right;
            //not include x & y
            Parallel.For(y, height, (yc) =>
            {
                for(int xc = x; xc < width; xc++)
                {
                    //initialize value 1 ->
                    float sa = 0;
                    float sb = 0;
                    float sg = 0;
                    float sr = 0;
                    float sc = 0;
                    float fc = 0;
                    float gauss = 0;
                    // The row pass still compares original magnitudes, not those of the vertically
                    // filtered temp.
                    int center = lengths[yc * imageWidth + xc];
                    //<- initialize value 1

                    for(int xLimit = xc + paddingZone + 1, yi = -paddingZone + xc; yi < xLimit; yi++)
                    {
                        if(yi > -1 && yi < imageWidth)
                        {
                            //initialize value 2 ->
                            int ty = yc * imageWidth + yi;
                            gauss = gaussian[Util.Abs(yi - xc)] * colorSource[Util.Abs(center - lengths[ty])];
                            ty <<= 2;
                            //<- initialize value 2

                            //cache alpha
                            fc = temp[ty + 3] * gauss;

                            //cache rgba with fx
                            sc += temp[ty] * fc;
                            sr += temp[ty + 1] * fc;
                            sg += temp[ty + 2] * fc;
                            sb += fc;

                            //cache weight
                            sa += gauss;
                        }
                    }

                    //assign data ->
                    if(sb > 0)
                    {
                        fc = 1 / sb;
                        int ty = yc * imageWidth + xc << 2;

                        data[ty] = Util.RoundToEvenByte(sc * fc);
                        data[ty + 1] = Util.RoundToEvenByte(sr * fc);
                        data[ty + 2] = Util.RoundToEvenByte(sg * fc);
                        data[ty + 3] = Util.RoundToEvenByte(sb / sa);
                    }
                    //<- assign data
                }
            });
            //<- not include x & y
        }

        //Direction
        private static void DirectionalBlurMT(NBitmap image, Rectangle interest, float zone, float angle)
        {
            // width and height are the image size; sizeX and sizeY are the interest's right and
            // bottom edges.
            int width = image.Width;
            int height = image.Height;

            int x = interest.Left;
            int y = interest.Top;
            int sizeX = interest.Right;
            int sizeY = interest.Bottom;

            double radian = angle * (Math.PI / 180);
            float sin = (float)Math.Sin(radian);
            float cos = (float)Math.Cos(radian);

            // Span zone * 2 + 1, split into ceiling-many equal steps. Zone 1 gives 3 samples, at
            // offsets -1.5, -0.5 and 0.5.
            float length = zone * 2 + 1;
            int section = Util.Ceiling(length);
            length /= section;

            byte[] data = image.GetData();
            CacheManager.Manager.DemandTemporalMemory(data.Length);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);
            // The copy lets untouched pixels survive. Rows run in parallel, each reading data and
            // writing only its own row of temp.
            Buffer.BlockCopy(data, 0, temp, 0, data.Length);

            //loop y
            Parallel.For(y, sizeY, (yc) =>
            {
                //loop x
                for(int xc = x; xc < sizeX; xc++)
                {
                    //initialize value ->
                    int count = 0;

                    int dist;
                    byte alpha;
                    float fc, fx, fy;
                    float val = -section * length * 0.5f;

                    int sr = 0, sg = 0, sb = 0, sa = 0;
                    //<- initialize value

                    for(int i = 0; i < section; i++)
                    {
                        fx = val * cos + xc;
                        fy = val * sin + yc;

                        // Samples outside the image are skipped and not counted.
                        if(fx >= 0 && fx < width && fy >= 0 && fy < height)
                        {
                            byte[] rgba = InterpolationMethods.Bilinear(data, new PointF(fx, fy), width, height);
                            alpha = rgba[3];

                            sa += alpha;
                            sr += rgba[2] * alpha;
                            sg += rgba[1] * alpha;
                            sb += rgba[0] * alpha;
                            ++count;
                        }

                        val += length;
                    }

                    //write
                    if(count > 0 && sa > 0)
                    {
                        // The offset uses the image width.
                        dist = (yc * width + xc) << 2;
                        fc = 1f / sa;
                        temp[dist] = (byte)(sb * fc);
                        temp[dist + 1] = (byte)(sg * fc);
                        temp[dist + 2] = (byte)(sr * fc);
                        temp[dist + 3] = (byte)(sa / count);
                    }
                    //<- write
                }

            });

            Buffer.BlockCopy(temp, 0, data, 0, data.Length);
        }

        /// <summary>
        /// Multi-threaded counterpart of FastDirectionalBlurST. Only the box blur of the canvas is
        /// the parallel version; the two draws are the same.
        /// </summary>
        private static void FastDirectionalBlurMT(NBitmap image, Rectangle interest, float zone, float angle)
        {
            // For a 300 by 400 image the diagonal is 500, so the canvas is 500 by 500.
            int length = Util.Ceiling(Math.Sqrt(image.Width * image.Width + image.Height * image.Height));

            Matrix3D mat = new Matrix3D();
            mat.Translate(-image.Width * 0.5f, -image.Height * 0.5f);
            mat.Rotate(-angle);

            CacheManager.Manager.DemandTemporalMemory(length * length * sizeof(float));
            NBitmap imageTemp = new NBitmap(length, length);
            CacheManager.Manager.AddWeakCache(imageTemp, imageTemp.DataSize);
            mat.Translate(imageTemp.Width * 0.5f, imageTemp.Height * 0.5f);
            BlendableGraphics bg = new BlendableGraphics(imageTemp);
            bg.Transform = mat;
            bg.Interpolation = true;
            bg.DrawImage(image, new PointF(0, 0));
            // Parallel horizontal box blur over the whole rotated canvas.
            HorizonalNormalBlurMT(imageTemp, new Rectangle(0, 0, length, length), zone);

            mat.Invert();
            bg = new BlendableGraphics(image);
            bg.Transform = mat;
            bg.Clip = interest;
            bg.Interpolation = true;
            bg.BlendMethod = 2; // Add
            bg.DrawImage(imageTemp, new PointF(0, 0));

            imageTemp.Dispose();
        }

        //Combine
        private static void CombineBlurMT(NBitmap image, NBitmap source, Rectangle interest, float zone, bool inverse)
        {
            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;
            int imageHeight = image.Height;
            int imageWidth = image.Width;
            // 256 kernels, one per index; each parallel iteration below fills its own slot.
            float[][] gaussian = new float[256][];

            byte[] data = image.GetData();
            byte[] sdata = source.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);
            Buffer.BlockCopy(data, 0, temp, 0, data.Length);

            //prepare gaussian
            if(inverse)
            {
                // Inverse mapping: index i gets the radius argument zone * (255 - i) / 255.
                Parallel.For(0, 256, (i) =>
                {
                    gaussian[i] = Util.GetGaussian(zone * Inverse255F * (255 - i), false);
                });
            }
            else
            {
                // Direct mapping: zone * i / 255.
                Parallel.For(0, 256, (i) =>
                {
                    gaussian[i] = Util.GetGaussian(zone * Inverse255F * i, false);
                });
            }
            //prepare gaussian

            Parallel.For(y, height, (yc) =>
            {
                // Each row iteration reads data and sdata and writes only its own row of temp.
                int xc = x, count = (yc * imageWidth + x) << 2;
                while(xc < width)
                {
                    // Index 0 to 255 from the unsigned top byte of the weighted source sum, as in
                    // CombineBlurST.
                    float[] array = gaussian[(((uint)(sdata[count] * 1920622 + sdata[count + 1] * 9841699 + sdata[count + 2] * 5014911)) >> 24)];

                    float sa = 0;
                    float sb = 0;
                    float sg = 0;
                    float sr = 0;
                    float sc = 0;
                    int gauss = array.Length - 1;

                    for(int yLimit = yc + gauss + 1, yi = -gauss + yc; yi < yLimit; yi++)
                    {
                        if(yi > -1 && yi < imageHeight)
                        {
                            float fc = array[Util.Abs(yi - yc)];

                            // Starts at the leftmost tap and steps by 4 for each xi, whether or
                            // not it reads, to stay aligned.
                            int pixel = (yi * imageWidth + xc - gauss) << 2;

                            for(int xLimit = xc + gauss + 1, xi = -gauss + xc; xi < xLimit; xi++, pixel += 4)
                            {
                                if(xi > -1 && xi < imageWidth)
                                {
                                    //cache alpha
                                    float weight = fc * array[Util.Abs(xi - xc)];
                                    // Square-kernel weight times the tap's alpha.
                                    float theif = data[pixel + 3] * weight;

                                    //cache rgba with fx
                                    sr += data[pixel] * theif;
                                    sg += data[pixel + 1] * theif;
                                    sb += data[pixel + 2] * theif;
                                    sa += theif;

                                    //cache weight
                                    sc += weight;
                                }
                            }
                        }
                    }

                    //assign temp
                    if(sa > 0)
                    {
                        float fc = 1 / sa;
                        temp[count] = Util.RoundToEvenByte(sr * fc);
                        temp[count + 1] = Util.RoundToEvenByte(sg * fc);
                        temp[count + 2] = Util.RoundToEvenByte(sb * fc);
                        // Alpha is the weighted mean over the plain weights in sc.
                        temp[count + 3] = Util.RoundToEvenByte(sa / sc);
                    }

                    ++xc;
                    count += 4;
                }
            });

            // Whole buffer copied back; pixels not written keep their original values from the
            // copy.
            Buffer.BlockCopy(temp, 0, data, 0, temp.Length);
        }

        private static void SummedAreaCombineBlurMT(NBitmap image, NBitmap source, Rectangle interest, float zone, bool inverse)
        {
            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;
            int imageHeight = image.Height;
            int imageWidth = image.Width;
            // Slots per table row.
            int line = imageWidth << 2;

            byte[] data = image.GetData();
            byte[] sdata = source.GetData();

            CacheManager.Manager.DemandTemporalMemory(image.DataSize << 2);
            double[] sum = new double[data.Length];
            CacheManager.Manager.AddWeakCache(sum, sum.Length << 2);

            // Table region: interest widened by the floor of zone at the top-left and by its
            // ceiling at the bottom-right, clamped to the image.
            int sumX = Util.Max(x - Util.Floor(zone), 0);
            int sumY = Util.Max(y - Util.Floor(zone), 0);
            int sumWidth = Util.Min(width + Util.Ceiling(zone), imageWidth);
            int sumHeight = Util.Min(height + Util.Ceiling(zone), imageHeight);

            // Row prefix sums in parallel; each row is independent of the others.
            Parallel.For(sumY, sumHeight, (yc) =>
            {
                int count = (yc * imageWidth + sumX) << 2;
                double alpha = data[count + 3] * Inverse255;
                sum[count] = data[count] * Inverse255 * alpha;
                sum[count + 1] = data[count + 1] * Inverse255 * alpha;
                sum[count + 2] = data[count + 2] * Inverse255 * alpha;
                sum[count + 3] = alpha;
                count += 4;

                int xc = sumX + 1;
                while(xc < sumWidth)
                {
                    alpha = data[count + 3] * Inverse255;

                    sum[count] = sum[count - 4] + data[count] * Inverse255 * alpha;
                    sum[count + 1] = sum[count - 3] + data[count + 1] * Inverse255 * alpha;
                    sum[count + 2] = sum[count - 2] + data[count + 2] * Inverse255 * alpha;
                    sum[count + 3] = sum[count - 1] + alpha;

                    ++xc;
                    count += 4;
                }
            });

            // Column accumulation in parallel, one iteration per column. Each column needs the
            // prefix sums of every row, so this must follow the row pass.
            Parallel.For(sumX, sumWidth, (xc) =>
            {
                int yc = sumY + 1;
                int count = ((sumY + 1) * imageWidth + xc) << 2;
                while(yc < sumHeight)
                {
                    sum[count] += sum[count - line];
                    sum[count + 1] += sum[count - line + 1];
                    sum[count + 2] += sum[count - line + 2];
                    sum[count + 3] += sum[count - line + 3];

                    ++yc;
                    count += line;
                }
            });

            if(inverse)
            {
                Parallel.For(y, height, (yc) =>
                {
                    // Per-row result buffer, cleared before each pixel.
                    double[] result = new double[4];

                    int xc = x;
                    int count = (yc * imageWidth + x) << 2;
                    while(xc < width)
                    {
                        result[0] = 0;
                        result[1] = 0;
                        result[2] = 0;
                        result[3] = 0;

                        // Inverse half-size: one minus the scaled source mix, times zone * 0.5.
                        double gaussian = (1 - (sdata[count] * 0.114478 + sdata[count + 1] * 0.586611 + sdata[count + 2] * 0.298912) * Inverse255) * zone * 0.5;

                        // Tiny boxes leave the pixel untouched.
                        if(gaussian >= 0.0001)
                        {
                            double xc1 = Util.Max(xc - gaussian, 0);
                            double yc1 = Util.Max(yc - gaussian, 0);
                            double xc2 = Util.Min(xc + gaussian, imageWidth - 1);
                            double yc2 = Util.Min(yc + gaussian, imageHeight - 1);

                            Bilinear(sum, result, xc1, yc1, imageWidth, imageHeight, +1);    //Top Left
                            Bilinear(sum, result, xc1, yc2, imageWidth, imageHeight, -1);    //Bottom Left
                            Bilinear(sum, result, xc2, yc1, imageWidth, imageHeight, -1);    //Top Right
                            Bilinear(sum, result, xc2, yc2, imageWidth, imageHeight, +1);    //Bottom Right

                            // Reciprocal of the box area, used for the alpha average.
                            gaussian = 1d / ((xc2 - xc1) * (yc2 - yc1));

                            // Un-premultiplied colour, scaled back to 0..255.
                            data[count] = Util.RoundToEvenByte((result[0] / result[3]) * byte.MaxValue);
                            data[count + 1] = Util.RoundToEvenByte((result[1] / result[3]) * byte.MaxValue);
                            data[count + 2] = Util.RoundToEvenByte((result[2] / result[3]) * byte.MaxValue);
                            data[count + 3] = Util.RoundToEvenByte(result[3] * gaussian * byte.MaxValue);
                        }

                        ++xc;
                        count += 4;
                    }
                });
            }
            else
            {
                Parallel.For(y, height, (yc) =>
                {
                    double[] result = new double[4];

                    int xc = x;
                    int count = (yc * imageWidth + x) << 2;
                    while(xc < width)
                    {
                        result[0] = 0;
                        result[1] = 0;
                        result[2] = 0;
                        result[3] = 0;

                        // Direct half-size from the source mix.
                        double gaussian = (sdata[count] * 0.114478 + sdata[count + 1] * 0.586611 + sdata[count + 2] * 0.298912) * Inverse255 * zone * 0.5;

                        if(gaussian >= 0.0001)
                        {
                            double xc1 = Util.Max(xc - gaussian, 0);
                            double yc1 = Util.Max(yc - gaussian, 0);
                            double xc2 = Util.Min(xc + gaussian, imageWidth - 1);
                            double yc2 = Util.Min(yc + gaussian, imageHeight - 1);

                            Bilinear(sum, result, xc1, yc1, imageWidth, imageHeight, +1);    //Top Left
                            Bilinear(sum, result, xc1, yc2, imageWidth, imageHeight, -1);    //Bottom Left
                            Bilinear(sum, result, xc2, yc1, imageWidth, imageHeight, -1);    //Top Right
                            Bilinear(sum, result, xc2, yc2, imageWidth, imageHeight, +1);    //Bottom Right

                            gaussian = 1d / ((xc2 - xc1) * (yc2 - yc1));

                            data[count] = Util.RoundToEvenByte((result[0] / result[3]) * byte.MaxValue);
                            data[count + 1] = Util.RoundToEvenByte((result[1] / result[3]) * byte.MaxValue);
                            data[count + 2] = Util.RoundToEvenByte((result[2] / result[3]) * byte.MaxValue);
                            data[count + 3] = Util.RoundToEvenByte(result[3] * gaussian * byte.MaxValue);
                        }

                        ++xc;
                        count += 4;
                    }
                });
            }
        }

        //Lens
        private static void LensBlurMT(NBitmap image, NBitmap source, Rectangle interest, NBitmap[] iris, double powerBase)
        {
            int x = interest.Left;
            int y = interest.Top;
            int width = interest.Right;
            int height = interest.Bottom;
            int imageHeight = image.Height;
            int imageWidth = image.Width;
            // Power table, read by every row iteration and written only before the parallel loop
            // starts.
            float[] power = new float[256];

            byte[] data = image.GetData();

            CacheManager.Manager.DemandTemporalMemory(data.Length);
            byte[] temp = new byte[data.Length];
            CacheManager.Manager.AddWeakCache(temp, temp.Length);

            Buffer.BlockCopy(data, 0, temp, 0, data.Length);

            for(int i = 0; i < 256; i++)
            {
                power[i] = (float)Math.Pow(powerBase, i);
            }

            if(source == null)
            {
                byte[] irisdata = iris[0].GetData();
                int irisWidth = iris[0].Width;
                int irisHeight = iris[0].Height;

                // Rows run in parallel; each reads data and the iris and writes its own row of
                // temp.
                Parallel.For(y, height, (dy) =>
                {
                    int dx = x;
                    int count = (dy * imageWidth + x) << 2;
                    while(dx < width)
                    {
                        float sr = 0, sg = 0, sb = 0, sa = 0, fc = 0;

                        int iy = dy - (irisHeight >> 1);
                        for(int idy = 0; idy < irisHeight; idy++)
                        {
                            if(iy > -1 && iy < imageHeight)
                            {
                                int ix = dx - (irisWidth >> 1);
                                int idx = 0;
                                int dcount = (iy * imageWidth + ix) << 2;
                                // Byte 3 of each iris pixel is the only iris value used.
                                int icount = idy * irisWidth * 4 + 3;
                                while(idx < irisWidth)
                                {
                                    if(ix > -1 && ix < imageWidth)
                                    {
                                        float fy = irisdata[icount] * Inverse255F;
                                        // Weight: powerBase raised to alpha, times the iris
                                        // weight.
                                        float fx = power[data[dcount + 3]] * fy;
                                        sr += power[data[dcount]] * fx;
                                        sg += power[data[dcount + 1]] * fx;
                                        sb += power[data[dcount + 2]] * fx;
                                        sa += fx;
                                        fc += fy;
                                    }

                                    ++ix;
                                    ++idx;
                                    dcount += 4;
                                    icount += 4;
                                }
                            }

                            ++iy;
                        }

                        //Assign
                        if(sa > 0)
                        {
                            float fy = 1 / sa;
                            // Taking the log in base powerBase returns the average to the byte
                            // scale.
                            temp[count] = Util.RoundToEvenByte(Math.Log(sr * fy, powerBase));
                            temp[count + 1] = Util.RoundToEvenByte(Math.Log(sg * fy, powerBase));
                            temp[count + 2] = Util.RoundToEvenByte(Math.Log(sb * fy, powerBase));
                            temp[count + 3] = Util.RoundToEvenByte(Math.Log(sa / fc, powerBase));
                        }

                        ++dx;
                        count += 4;
                    }
                });
            }
            else
            {
                byte[] sdata = source.GetData();

                Parallel.For(y, height, (dy) =>
                {
                    int dx = x;
                    int count = (dy * imageWidth + x) << 2;
                    while(dx < width)
                    {
                        // The source alpha picks the iris; a null entry keeps the pixel unchanged.
                        if(iris[sdata[count + 3]] != null)
                        {
                            float sr = 0, sg = 0, sb = 0, sa = 0, fc = 0;

                            byte[] irisdata = iris[sdata[count + 3]].GetData();
                            int irisWidth = iris[sdata[count + 3]].Width;
                            int irisHeight = iris[sdata[count + 3]].Height;
                            int iy = dy - (irisHeight >> 1);
                            for(int idy = 0; idy < irisHeight; idy++)
                            {
                                if(iy > -1 && iy < imageHeight)
                                {
                                    int ix = dx - (irisWidth >> 1);
                                    int idx = 0;
                                    int dcount = (iy * imageWidth + ix) << 2;
                                    int icount = idy * irisWidth * 4 + 3;
                                    while(idx < irisWidth)
                                    {
                                        if(ix > -1 && ix < imageWidth)
                                        {
                                            float fy = irisdata[icount] * Inverse255F;
                                            float fx = power[data[dcount + 3]] * fy;
                                            sr += power[data[dcount]] * fx;
                                            sg += power[data[dcount + 1]] * fx;
                                            sb += power[data[dcount + 2]] * fx;
                                            sa += fx;
                                            fc += fy;
                                        }

                                        ++ix;
                                        ++idx;
                                        dcount += 4;
                                        icount += 4;
                                    }
                                }

                                ++iy;
                            }

                            //Assign
                            if(sa > 0)
                            {
                                float fy = 1 / sa;
                                temp[count] = Util.RoundToEvenByte(Math.Log(sr * fy, powerBase));
                                temp[count + 1] = Util.RoundToEvenByte(Math.Log(sg * fy, powerBase));
                                temp[count + 2] = Util.RoundToEvenByte(Math.Log(sb * fy, powerBase));
                                temp[count + 3] = Util.RoundToEvenByte(Math.Log(sa / fc, powerBase));
                            }
                        }
                        else
                        {
                            temp[count] = data[count];
                            temp[count + 1] = data[count + 1];
                            temp[count + 2] = data[count + 2];
                            temp[count + 3] = data[count + 3];
                        }

                        dx++;
                        count += 4;
                    }
                });
            }

            // Whole buffer copied back.
            Buffer.BlockCopy(temp, 0, data, 0, temp.Length);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the four-slot-per-cell double table at a fractional (x, y), interpolates between
        /// the four surrounding cells, and adds sign times the result into result. result[k]
        /// accumulates slot k of each cell.
        /// </summary>
        private static void Bilinear(double[] src, double[] result, double x, double y, int width, int height, double sign)
        {
            //limit apply
            if(x < 0)
            {
                // Coordinates are clamped to the table's first and last column and row first.
                x = 0;
            }
            else if(x > width - 1)
            {
                x = width - 1;
            }
            if(y < 0)
            {
                y = 0;
            }
            else if(y > height - 1)
            {
                y = height - 1;
            }
            //<- limit apply

            int intX = Util.Floor(x);
            int intY = Util.Floor(y);

            //not out of bounds bitmap
            if(intX >= -1 && intX < width && intY >= -1 && intY < height)
            {
                // Offset of the top-left cell.
                int num = (intY * width + intX) << 2;
                // The fractional parts weight the right and bottom cells.
                double fracX = x - intX;
                double fracY = y - intY;

                // Corner values default to zero; those that are not read stay zero.
                double lt_a = 0;
                double lt_r = 0;
                double lt_g = 0;
                double lt_b = 0;

                double rt_a = 0;
                double rt_r = 0;
                double rt_g = 0;
                double rt_b = 0;

                double lb_a = 0;
                double lb_r = 0;
                double lb_g = 0;
                double lb_b = 0;

                double rb_a = 0;
                double rb_r = 0;
                double rb_g = 0;
                double rb_b = 0;

                //x in the range
                if(intX > -1)
                {
                    //x is not out of bounds not right
                    if(intX < width - 1)
                    {
                        //y is not out of bounds not bottom
                        if(intY > -1)
                        {
                            //write rgba value to place
                            lt_a = src[num + 3];
                            lt_r = src[num + 2];
                            lt_g = src[num + 1];
                            lt_b = src[num];

                            //move px's right
                            num += 4;

                            //write rgba value to place
                            rt_a = src[num + 3];
                            rt_r = src[num + 2];
                            rt_g = src[num + 1];
                            rt_b = src[num];

                            //y is not out of bounds not top
                            if(intY < height - 1)
                            {
                                // The bottom row is read only when one exists. The last row is
                                // reached only with y clamped to exactly height - 1, so fracY is
                                // zero and the zero bottom values carry no weight.
                                num += width << 2;
                                //write rgba value to
                                rb_a = src[num + 3];
                                rb_r = src[num + 2];
                                rb_g = src[num + 1];
                                rb_b = src[num];

                                // Back one cell, to the bottom-left.
                                num -= 4;
                                //write rgba value to
                                lb_a = src[num + 3];
                                lb_r = src[num + 2];
                                lb_g = src[num + 1];
                                lb_b = src[num];
                            }
                        }
                        //y is out of bounds top
                        else
                        {
                            num += width << 2;
                            //write rgba value to
                            lb_a = src[num + 3];
                            lb_r = src[num + 2];
                            lb_g = src[num + 1];
                            lb_b = src[num];

                            //move px's right
                            num += 4;
                            //write rgba value to
                            rb_a = src[num + 3];
                            rb_r = src[num + 2];
                            rb_g = src[num + 1];
                            rb_b = src[num];
                        }
                    }
                    //x is out of bounds right
                    else
                    {
                        //y is not out of bounds not bottom
                        if(intY > -1)
                        {
                            // Right column reached: intX is width - 1, so x was clamped to exactly
                            // width - 1, fracX is zero, and the right values, left at zero, get no
                            // weight.
                            lt_a = src[num + 3];
                            lt_r = src[num + 2];
                            lt_g = src[num + 1];
                            lt_b = src[num];

                            //y is not out of bounds not top
                            if(intY < height - 1)
                            {
                                num += width << 2;
                                //write rgba value to
                                lb_a = src[num + 3];
                                lb_r = src[num + 2];
                                lb_g = src[num + 1];
                                lb_b = src[num];
                            }
                        }
                        //y is out of bounds top
                        else
                        {
                            num += width << 2;
                            //write rgba value to
                            lb_a = src[num + 3];
                            lb_r = src[num + 2];
                            lb_g = src[num + 1];
                            lb_b = src[num];
                        }
                    }
                }
                //x is out of bounds left
                else
                {
                    //move px's right
                    num += 4;

                    //y is not out of bounds not bottom
                    if(intY > -1)
                    {
                        //write rgba value to place
                        rt_a = src[num + 3];
                        rt_r = src[num + 2];
                        rt_g = src[num + 1];
                        rt_b = src[num];

                        //y is not out of bounds not top
                        if(intY < height - 1)
                        {
                            //move px's bottom
                            num += width << 2;

                            //write rgba value to place
                            rb_a = src[num + 3];
                            rb_r = src[num + 2];
                            rb_g = src[num + 1];
                            rb_b = src[num];
                        }
                    }
                    //y is out of bounds top
                    else
                    {
                        //move px's bottom
                        num += width * 4;

                        //write rgba value to place
                        rb_a = src[num + 3];
                        rb_r = src[num + 2];
                        rb_g = src[num + 1];
                        rb_b = src[num];
                    }
                }

                double oneMinusX = 1 - fracX;
                double oneMinusY = 1 - fracY;

                //accumulation of rgba value
                result[3] += (oneMinusX * (oneMinusY * lt_a + fracY * lb_a) + fracX * (oneMinusY * rt_a + fracY * rb_a)) * sign;
                result[2] += (oneMinusX * (oneMinusY * lt_r + fracY * lb_r) + fracX * (oneMinusY * rt_r + fracY * rb_r)) * sign;
                result[1] += (oneMinusX * (oneMinusY * lt_g + fracY * lb_g) + fracX * (oneMinusY * rt_g + fracY * rb_g)) * sign;
                result[0] += (oneMinusX * (oneMinusY * lt_b + fracY * lb_b) + fracX * (oneMinusY * rt_b + fracY * rb_b)) * sign;
            }
        }

        #endregion
    }
}
