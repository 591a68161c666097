/*
 * Builds an edge image from a 4-byte-per-pixel NBitmap by comparing each pixel inside a rectangle
 * with eight neighbours placed thickness pixels away in every direction and adding up the absolute
 * per-channel differences. FindEdge allocates the output bitmap, registers it with CacheManager,
 * and then calls one of sixteen worker methods. The worker is chosen by three flags (fractional
 * sampling through InterpolationMethods.Bilinear or rounded whole-pixel indices, one result per
 * channel or a single grey value, plain or inverted) and by whether Parallel.CanMultiThreading
 * allows rows to be spread across threads. Every worker reads only the source array and writes
 * only the output array, so no row depends on another row's result. Output pixels outside the
 * rectangle are never written by a worker, and byte 3 of each written pixel always receives the
 * caller's alpha.
 */
using NiVE2.Drawing;
using NiVE2.Utils.Cache;
using System.Drawing;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// エッジ抽出操作を表します。
    /// </summary>
    static class Edge
    {
        /// <summary>
        /// 指定した画像のエッジを取り出します。
        /// </summary>
        /// <param name="image">参照する NBitmap オブジェクト。</param>
        /// <param name="thickness">エッジの太さ。</param>
        /// <param name="invers">true の場合はエッジを反転します。</param>
        /// <param name="mono">true の場合は出力画像は白黒になります。</param>
        /// <param name="interpolation">補間で出力するかどうか。</param>
        /// <param name="alpha">出力する画像のアルファチャンネル。</param>
        /// <param name="roi">処理を行う関心領域。</param>
        /// <returns>出力される NBitmap オブジェクト。</returns>
        public static NBitmap FindEdge(NBitmap image,float thickness,bool invers,bool mono,bool interpolation,byte alpha,Rectangle roi)
        {
            // Asks the shared CacheManager for temporary memory sized to the source bitmap's data
            // before the equally sized output is created.
            CacheManager.Manager.DemandTemporalMemory(image.DataSize);
            // The result has the same dimensions as the source, so the workers can use one index
            // formula, (y × width + x) × 4, for both arrays. Neighbours are always read from
            // unmodified source pixels, never from edge values already written.
            NBitmap dstImage = new NBitmap(image.Width, image.Height);
            // The new output is registered with CacheManager as a weak cache entry under its own
            // data size; the same object is still the one returned to the caller.
            CacheManager.Manager.AddWeakCache(dstImage, dstImage.DataSize);
            // The threading check and the three flags give 2 × 2 × 2 × 2 = 16 combinations, each
            // served by its own method. An MT method and its ST counterpart run the same per-pixel
            // arithmetic; they differ only in whether rows go through Parallel.For or a plain
            // loop.
            if (Parallel.CanMultiThreading)
            {
                // interpolation true selects the methods that sample at fractional offsets through
                // InterpolationMethods.Bilinear. false selects the methods that round the offsets
                // to whole pixels and index the source array directly.
                if (interpolation)
                {
                    // mono true merges the three channel sums into one grey value and writes it to
                    // all three colour bytes; false keeps a separate result for each channel.
                    if (mono)
                    {
                        // invers true stores 255 minus the edge value, so areas without change
                        // come out bright instead of dark.
                        if (invers) { FindEdgeInversMonoMT(image, dstImage, thickness, alpha, roi); }
                        else { FindEdgeMonoMT(image, dstImage, thickness, alpha, roi); }
                    }
                    else
                    {
                        if (invers) { FindEdgeInversMT(image, dstImage, thickness, alpha, roi); }
                        else { FindEdgeMT(image, dstImage, thickness, alpha, roi); }
                    }
                }
                else
                {
                    if (mono)
                    {
                        if (invers) { FindEdgeNonInterpolationInversMonoMT(image, dstImage, thickness, alpha, roi); }
                        else { FindEdgeNonInterpolationMonoMT(image, dstImage, thickness, alpha, roi); }
                    }
                    else
                    {
                        if (invers) { FindEdgeNonInterpolationInversMT(image, dstImage, thickness, alpha, roi); }
                        else { FindEdgeNonInterpolationMT(image, dstImage, thickness, alpha, roi); }
                    }
                }
            }
            else
            {
                // Single-threaded branch. It uses the same interpolation, mono and invers
                // selection as the multi-threaded branch above.
                if (interpolation)
                {
                    if (mono)
                    {
                        if (invers) { FindEdgeInversMonoST(image, dstImage, thickness, alpha, roi); }
                        else { FindEdgeMonoST(image, dstImage, thickness, alpha, roi); }
                    }
                    else
                    {
                        if (invers) { FindEdgeInversST(image, dstImage, thickness, alpha, roi); }
                        else { FindEdgeST(image, dstImage, thickness, alpha, roi); }
                    }
                }
                else
                {
                    if (mono)
                    {
                        if (invers) { FindEdgeNonInterpolationInversMonoST(image, dstImage, thickness, alpha, roi); }
                        else { FindEdgeNonInterpolationMonoST(image, dstImage, thickness, alpha, roi); }
                    }
                    else
                    {
                        if (invers) { FindEdgeNonInterpolationInversST(image, dstImage, thickness, alpha, roi); }
                        else { FindEdgeNonInterpolationST(image, dstImage, thickness, alpha, roi); }
                    }
                }
            }
            // Only pixels inside roi have been filled by the worker; every other byte of dstImage
            // is whatever the NBitmap constructor left there.
            return dstImage;
        }
        #region Multi Thread
        /// <summary>
        /// Colour edge detection with bilinear sampling and rows processed in parallel. For each
        /// pixel in roi, and for each of channels 0 to 2, it adds the absolute difference between
        /// the centre value and eight samples at (x±t, y±t), (x, y±t) and (x±t, y), where t is
        /// thickness. Example: a channel-0 value of 200 whose three samples on one side read 100,
        /// with every other sample at 200, gives a sum of 3 × 100 = 300 before byte conversion. roi
        /// must lie inside the image, because positions are computed without bounds checks.
        /// </summary>
        static void FindEdgeMT(NBitmap image, NBitmap dstImage,float thickness,byte alpha,Rectangle roi)
        {
            // roi.Right and roi.Bottom are exclusive bounds (Left + Width and Top + Height), which
            // matches the < tests in the loops. An empty roi means no loop body runs and dst keeps
            // its initial contents.
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            // src and dst are separate arrays, so neighbour reads always see the original pixels
            // even while other rows are being written.
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            // Each y value is handled by one delegate call, which writes only the bytes of row y
            // inside roi. Concurrent rows therefore never write the same dst bytes, and all
            // per-pixel state is local to the delegate.
            Parallel.For(yBegin, yEnd, delegate(int y)
            {
                int x = xBegin;
                // Byte offset of (xBegin, y), at four bytes per pixel. For width 640, y = 2 and
                // xBegin = 10 it is (2 × 640 + 10) × 4 = 5160; it then moves on by 4 for each
                // pixel.
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    // Each sum restarts at zero for every pixel. Each of the eight samples adds at
                    // most 255, so a sum stays within 0..2040.
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    // The neighbour coordinates are floats, so a fractional thickness such as 0.5
                    // samples between pixel centres instead of snapping to a pixel.
                    float xInterpolation = x + thickness;
                    float yInterpolation = y + thickness;
                    float xInterpolationInvers = x - thickness;
                    float yInterpolationInvers = y - thickness;
                    // Pins the upper sample coordinates to the last column or row and the lower
                    // ones to 0, so near the border the samples that would fall outside collapse
                    // onto the edge. With width 100, x = 98 and thickness 2.5, x + t = 100.5
                    // becomes 99 while x − t stays 95.5. Only the + side is tested against the
                    // upper limit and only the − side against 0, which assumes thickness is not
                    // negative.
                    if (xInterpolation >= imageWidth - 1) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight - 1) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // First of the eight samples, at (x−t, y−t); the rest go round the pixel.
                    // Their order does not change the result, because the differences are only
                    // added.
                    byte[] result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolationInvers), imageWidth, imageHeight);
                    // Bytes 0, 1 and 2 of the interpolated sample are compared with the same
                    // channel bytes of the centre pixel; the sample's byte 3 is not used.
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    // Util.CastToByte turns each channel sum, which can be as large as 2040, into
                    // the stored byte.
                    dst[pos] = Util.CastToByte(gap_r);
                    dst[pos + 1] = Util.CastToByte(gap_g);
                    dst[pos + 2] = Util.CastToByte(gap_b);
                    // Byte 3 always receives the caller's alpha, whatever the source pixel's own
                    // byte 3 holds.
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            });
        }
        /// <summary>
        /// Same sampling and summing as FindEdgeMT, but each channel stores 255 minus its converted
        /// sum. Unchanging regions come out as 255, and strong differences move toward 0.
        /// </summary>
        static void FindEdgeInversMT(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            // Rows stay independent here as well: each delegate call reads src and writes only its
            // own row of dst.
            Parallel.For(yBegin, yEnd, delegate(int y)
            {
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    float xInterpolation = x + thickness;
                    float yInterpolation = y + thickness;
                    float xInterpolationInvers = x - thickness;
                    float yInterpolationInvers = y - thickness;
                    // Border clamp as in FindEdgeMT. Coordinates at or beyond width − 1 or height
                    // − 1 are pinned there, and negative ones are pinned to 0 before sampling.
                    if (xInterpolation >= imageWidth - 1) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight - 1) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Eight bilinear samples taken around (x, y); each one adds |centre − sample|
                    // to the sum for each channel.
                    byte[] result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    // Inversion is applied after byte conversion, so a converted 0 becomes 255 and
                    // a converted 255 becomes 0. 255 minus a value in 0..255 stays within 0..255,
                    // so the cast back to byte loses nothing.
                    dst[pos] = (byte)(255 - Util.CastToByte(gap_r));
                    dst[pos + 1] = (byte)(255 - Util.CastToByte(gap_g));
                    dst[pos + 2] = (byte)(255 - Util.CastToByte(gap_b));
                    // Alpha is written unchanged; only the colour bytes are inverted.
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            });
        }
        /// <summary>
        /// Same eight-sample sums as FindEdgeMT. The three converted channel values are then mixed
        /// into one grey level, which is written to bytes 0, 1 and 2.
        /// </summary>
        static void FindEdgeMonoMT(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            // Rows run in parallel; each delegate writes only the grey pixels of its own row.
            Parallel.For(yBegin, yEnd, delegate(int y)
            {
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    // Offsets are formed in floating point, so Bilinear can sample between pixels.
                    float xInterpolation = x + thickness;
                    float yInterpolation = y + thickness;
                    float xInterpolationInvers = x - thickness;
                    float yInterpolationInvers = y - thickness;
                    if (xInterpolation >= imageWidth - 1) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight - 1) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Sampling starts at (x−t, y−t) and goes round the pixel; all eight samples
                    // feed the same three running sums.
                    byte[] result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    // Fixed-point weighted sum. The three weights total 16777232, just above 2^24
                    // = 16777216, so shifting right by 24 gives a weighted average, and equal
                    // channel values v come back as v because the extra v × 16 stays below 2^24.
                    // Example: converted sums 100, 50 and 10 give 192062200 + 492084950 + 50149110
                    // = 734296260, and 734296260 >> 24 = 43. The int products can pass
                    // int.MaxValue (255 × 9841699 = 2509633245). Under unchecked arithmetic they
                    // wrap, and the uint cast restores the true total, which is at most 4278194160
                    // < 2^32.
                    byte outputGap = (byte)((uint)(Util.CastToByte(gap_r) * 1920622 + Util.CastToByte(gap_g) * 9841699 + Util.CastToByte(gap_b) * 5014911) >> 24);
                    // The one grey value goes into all three colour bytes, so the output pixel has
                    // equal channels.
                    dst[pos] = outputGap;
                    dst[pos + 1] = outputGap;
                    dst[pos + 2] = outputGap;
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            });
        }
        /// <summary>
        /// Grey and inverted variant. The weighted grey level of the three converted sums is
        /// computed as in FindEdgeMonoMT and then subtracted from 255.
        /// </summary>
        static void FindEdgeInversMonoMT(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            // Row-parallel loop; dst is written only for row y, and src is only read.
            Parallel.For(yBegin, yEnd, delegate(int y)
            {
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    // Neighbour offsets in floating point, before the border clamp below.
                    float xInterpolation = x + thickness;
                    float yInterpolation = y + thickness;
                    float xInterpolationInvers = x - thickness;
                    float yInterpolationInvers = y - thickness;
                    // Upper coordinates pinned to width − 1 and height − 1, and lower ones to 0,
                    // so every sample point lies inside the image.
                    if (xInterpolation >= imageWidth - 1) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight - 1) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Eight bilinear samples around the pixel, summed per channel as absolute
                    // differences from the centre.
                    byte[] result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    // The shift happens inside the parentheses before the subtraction, so the
                    // 0..255 grey level is inverted, not the 32-bit total. A grey level of 43 is
                    // stored as 212.
                    byte outputGap = (byte)(255 - ((uint)(Util.CastToByte(gap_r) * 1920622 + Util.CastToByte(gap_g) * 9841699 + Util.CastToByte(gap_b) * 5014911) >> 24));
                    // The inverted grey value is copied to all three colour bytes.
                    dst[pos] = outputGap;
                    dst[pos + 1] = outputGap;
                    dst[pos + 2] = outputGap;
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            });
        }
        /// <summary>
        /// Colour edge detection on whole pixels, with rows in parallel. The four offset
        /// coordinates are rounded to integers, and the eight neighbours are read directly from src
        /// instead of through Bilinear. With thickness 0 every neighbour is the centre pixel
        /// itself, so all sums are 0.
        /// </summary>
        static void FindEdgeNonInterpolationMT(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            Parallel.For(yBegin, yEnd, delegate(int y)
            {
                int x = xBegin;
                // Starting byte offset of the row's first pixel in roi; pos then advances 4 bytes
                // per pixel.
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    // targetPos is reassigned for each of the eight neighbours in turn.
                    int targetPos = 0;
                    // Util.RoundToEvenInt32 turns x ± thickness and y ± thickness into whole
                    // column and row indices. The centre coordinates x and y are already integers,
                    // so they are used unchanged for the four straight neighbours.
                    int xInterpolation = Util.RoundToEvenInt32(x + thickness);
                    int yInterpolation = Util.RoundToEvenInt32(y + thickness);
                    int xInterpolationInvers = Util.RoundToEvenInt32(x - thickness);
                    int yInterpolationInvers = Util.RoundToEvenInt32(y - thickness);
                    // Unlike the bilinear path, the test is >= width rather than >= width − 1,
                    // because every integer index up to width − 1 is valid. With width 100, x = 98
                    // and thickness 3, x + t = 101 is pinned to 99; at x = 1, x − t = −2 is pinned
                    // to 0.
                    if (xInterpolation >= imageWidth) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // The byte offset of neighbour (column, row) is (row × width + column) × 4.
                    // Bytes +0, +1 and +2 there are compared with the centre's three channels.
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    // Each channel sum (0..2040) is converted with Util.CastToByte and stored in
                    // the matching output byte.
                    dst[pos] = Util.CastToByte(gap_r);
                    dst[pos + 1] = Util.CastToByte(gap_g);
                    dst[pos + 2] = Util.CastToByte(gap_b);
                    // Alpha comes from the parameter for every pixel in roi.
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            });
        }
        /// <summary>
        /// Whole-pixel variant of FindEdgeInversMT. Neighbour indices are rounded and clamped as in
        /// FindEdgeNonInterpolationMT, and each channel is stored as 255 minus its converted sum.
        /// </summary>
        static void FindEdgeNonInterpolationInversMT(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            // Rows are processed concurrently; each row's output bytes are disjoint from every
            // other row's.
            Parallel.For(yBegin, yEnd, delegate(int y)
            {
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    int targetPos = 0;
                    // Offsets are rounded to integer indices, so the reads below can use the array
                    // directly.
                    int xInterpolation = Util.RoundToEvenInt32(x + thickness);
                    int yInterpolation = Util.RoundToEvenInt32(y + thickness);
                    int xInterpolationInvers = Util.RoundToEvenInt32(x - thickness);
                    int yInterpolationInvers = Util.RoundToEvenInt32(y - thickness);
                    // Border clamp for integer indices: values at or above the size become size −
                    // 1, and negative values become 0.
                    if (xInterpolation >= imageWidth) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // First neighbour, at the rounded (x−t, y−t); the remaining seven follow round
                    // the pixel.
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    // Inverted after conversion: a converted sum of 40 is stored as 215, and a
                    // converted 0 (no change around the pixel) as 255.
                    dst[pos] = (byte)(255 - Util.CastToByte(gap_r));
                    dst[pos + 1] = (byte)(255 - Util.CastToByte(gap_g));
                    dst[pos + 2] = (byte)(255 - Util.CastToByte(gap_b));
                    // The alpha byte is not inverted.
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            });
        }
        /// <summary>
        /// Whole-pixel neighbours as in FindEdgeNonInterpolationMT, merged into one grey level per
        /// pixel using the same fixed-point weights as FindEdgeMonoMT.
        /// </summary>
        static void FindEdgeNonInterpolationMonoMT(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            // Parallel over rows; src is only read, and each row writes its own part of dst.
            Parallel.For(yBegin, yEnd, delegate(int y)
            {
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    int targetPos = 0;
                    // Rounded neighbour indices; the straight neighbours reuse the integer x and
                    // y.
                    int xInterpolation = Util.RoundToEvenInt32(x + thickness);
                    int yInterpolation = Util.RoundToEvenInt32(y + thickness);
                    int xInterpolationInvers = Util.RoundToEvenInt32(x - thickness);
                    int yInterpolationInvers = Util.RoundToEvenInt32(y - thickness);
                    // Clamps indices into 0..width−1 and 0..height−1 before any array access.
                    if (xInterpolation >= imageWidth) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Direct reads of the eight neighbours; each adds its per-channel absolute
                    // difference from the centre.
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    // The weights give the three channels very different influence. A converted
                    // 255 in channel 0 alone gives 489758610 >> 24 = 29, in channel 1 alone
                    // 2509633245 >> 24 = 149, and in channel 2 alone 1278802305 >> 24 = 76.
                    byte outputGap = (byte)((uint)(Util.CastToByte(gap_r) * 1920622 + Util.CastToByte(gap_g) * 9841699 + Util.CastToByte(gap_b) * 5014911) >> 24);
                    // The same grey value is stored in bytes 0, 1 and 2.
                    dst[pos] = outputGap;
                    dst[pos + 1] = outputGap;
                    dst[pos + 2] = outputGap;
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            });
        }
        /// <summary>
        /// Whole-pixel, grey and inverted variant. Rounded neighbour reads, the weighted grey level
        /// from FindEdgeMonoMT, and 255 minus that level as the output.
        /// </summary>
        static void FindEdgeNonInterpolationInversMonoMT(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            // Row-parallel loop, structured like the other MT workers.
            Parallel.For(yBegin, yEnd, delegate(int y)
            {
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    int targetPos = 0;
                    // Offsets are rounded to whole pixels before clamping.
                    int xInterpolation = Util.RoundToEvenInt32(x + thickness);
                    int yInterpolation = Util.RoundToEvenInt32(y + thickness);
                    int xInterpolationInvers = Util.RoundToEvenInt32(x - thickness);
                    int yInterpolationInvers = Util.RoundToEvenInt32(y - thickness);
                    // Pins out-of-range indices to the nearest valid row or column, so the reads
                    // below never leave the image.
                    if (xInterpolation >= imageWidth) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Eight direct neighbour reads around (x, y), each summed per channel.
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    // Inverts the grey level, not the channels. A converted 255 in channel 1 alone
                    // gives grey 149, which is stored as 106.
                    byte outputGap = (byte)(255 - ((uint)(Util.CastToByte(gap_r) * 1920622 + Util.CastToByte(gap_g) * 9841699 + Util.CastToByte(gap_b) * 5014911) >> 24));
                    // Bytes 0 to 2 receive the inverted grey value, and byte 3 receives alpha.
                    dst[pos] = outputGap;
                    dst[pos + 1] = outputGap;
                    dst[pos + 2] = outputGap;
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            });
        }
        #endregion
        /// <summary>
        /// Single-threaded counterpart of FindEdgeMT, used when Parallel.CanMultiThreading is
        /// false. The per-pixel arithmetic is identical; only the row loop differs.
        /// </summary>
        static void FindEdgeST(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            //Start EdgeDetection
            for (int y = yBegin; y < yEnd; ++y)
            {
                // Rows run in ascending order on the calling thread. Each step writes only the
                // current pixel of dst and reads only src, so the order does not affect the
                // result.
                int x = xBegin;
                // Byte offset of (xBegin, y): four bytes per pixel, moving on by 4 for each x.
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    // Float offsets let Bilinear sample between pixels when thickness has a
                    // fractional part.
                    float xInterpolation = x + thickness;
                    float yInterpolation = y + thickness;
                    float xInterpolationInvers = x - thickness;
                    float yInterpolationInvers = y - thickness;
                    // Clamp keeps every sample inside the image. With height 50, y = 49 and
                    // thickness 1, y + t = 50 is pinned to 49, so the lower samples reuse the last
                    // row.
                    if (xInterpolation >= imageWidth - 1) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight - 1) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Eight bilinear samples around (x, y); each contributes |centre − sample| to
                    // the sum for each channel.
                    byte[] result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    // Channel sums of up to 2040 are turned into stored bytes by Util.CastToByte.
                    dst[pos] = Util.CastToByte(gap_r);
                    dst[pos + 1] = Util.CastToByte(gap_g);
                    dst[pos + 2] = Util.CastToByte(gap_b);
                    // The caller's alpha replaces whatever byte 3 held in the source.
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            }
        }
        /// <summary>
        /// Single-threaded counterpart of FindEdgeInversMT: bilinear colour sums, each stored as
        /// 255 minus its converted value.
        /// </summary>
        static void FindEdgeInversST(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            //Start EdgeDetection
            for (int y = yBegin; y < yEnd; ++y)
            {
                // Plain row loop. The x loop walks pos forward by 4 bytes from the start of the
                // row's part of roi.
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    // Offsets t pixels away in each direction, kept as floats for interpolation.
                    float xInterpolation = x + thickness;
                    float yInterpolation = y + thickness;
                    float xInterpolationInvers = x - thickness;
                    float yInterpolationInvers = y - thickness;
                    // Upper coordinates are limited to width − 1 and height − 1, and lower
                    // coordinates to 0.
                    if (xInterpolation >= imageWidth - 1) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight - 1) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Eight interpolated samples go round the pixel, and all of them are summed
                    // into the same three channel totals.
                    byte[] result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    // Inversion after conversion: unchanging areas become 255 and the strongest
                    // differences become 0.
                    dst[pos] = (byte)(255 - Util.CastToByte(gap_r));
                    dst[pos + 1] = (byte)(255 - Util.CastToByte(gap_g));
                    dst[pos + 2] = (byte)(255 - Util.CastToByte(gap_b));
                    // Alpha is the parameter, unchanged by inversion.
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            }
        }
        /// <summary>
        /// Single-threaded counterpart of FindEdgeMonoMT. Bilinear colour sums are merged into one
        /// weighted grey level per pixel.
        /// </summary>
        static void FindEdgeMonoST(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            //Start EdgeDetection
            for (int y = yBegin; y < yEnd; ++y)
            {
                // Rows in order on one thread; the output of each pixel depends only on src.
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    float xInterpolation = x + thickness;
                    float yInterpolation = y + thickness;
                    float xInterpolationInvers = x - thickness;
                    float yInterpolationInvers = y - thickness;
                    // Border clamp identical to the other bilinear workers.
                    if (xInterpolation >= imageWidth - 1) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight - 1) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Eight samples summed per channel; the three totals feed the grey mix below.
                    byte[] result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    // Weighted grey level: the weights total 16777232, just over 2^24, so >> 24
                    // averages them. Equal converted channels of 120 give 120 × 16777232 =
                    // 2013267840, and 2013267840 >> 24 = 120.
                    byte outputGap = (byte)((uint)(Util.CastToByte(gap_r) * 1920622 + Util.CastToByte(gap_g) * 9841699 + Util.CastToByte(gap_b) * 5014911) >> 24);
                    // The same grey value goes into all three colour bytes.
                    dst[pos] = outputGap;
                    dst[pos + 1] = outputGap;
                    dst[pos + 2] = outputGap;
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            }
        }
        /// <summary>
        /// Single-threaded counterpart of FindEdgeInversMonoMT: bilinear sums, weighted grey level,
        /// then 255 minus that level.
        /// </summary>
        static void FindEdgeInversMonoST(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            //Start EdgeDetection
            for (int y = yBegin; y < yEnd; ++y)
            {
                // Sequential row loop; each row starts at byte (y × width + xBegin) × 4.
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    float xInterpolation = x + thickness;
                    float yInterpolation = y + thickness;
                    float xInterpolationInvers = x - thickness;
                    float yInterpolationInvers = y - thickness;
                    // Keeps sample coordinates within the image before interpolation.
                    if (xInterpolation >= imageWidth - 1) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight - 1) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Eight bilinear samples around the pixel, accumulated as absolute
                    // differences.
                    byte[] result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolationInvers), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolation, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(x, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, yInterpolation), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    result = InterpolationMethods.Bilinear(src, new PointF(xInterpolationInvers, y), imageWidth, imageHeight);
                    gap_r += Util.Abs(color_r - result[0]);
                    gap_g += Util.Abs(color_g - result[1]);
                    gap_b += Util.Abs(color_b - result[2]);
                    // Grey level first, inversion second. Converted sums 100, 50 and 10 give grey
                    // 43, which is stored as 212.
                    byte outputGap = (byte)(255 - ((uint)(Util.CastToByte(gap_r) * 1920622 + Util.CastToByte(gap_g) * 9841699 + Util.CastToByte(gap_b) * 5014911) >> 24));
                    // All three colour bytes receive the inverted grey value.
                    dst[pos] = outputGap;
                    dst[pos + 1] = outputGap;
                    dst[pos + 2] = outputGap;
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            }
        }
        /// <summary>
        /// Single-threaded counterpart of FindEdgeNonInterpolationMT. Rounded neighbour indices are
        /// read directly from src, and colour sums are stored per channel.
        /// </summary>
        static void FindEdgeNonInterpolationST(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            //Start EdgeDetection
            for (int y = yBegin; y < yEnd; ++y)
            {
                // Rows in ascending order; the result does not depend on that order, because src
                // is never written.
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    int targetPos = 0;
                    // Offsets are rounded to whole pixels by Util.RoundToEvenInt32, and the
                    // straight neighbours keep the integer x and y.
                    int xInterpolation = Util.RoundToEvenInt32(x + thickness);
                    int yInterpolation = Util.RoundToEvenInt32(y + thickness);
                    int xInterpolationInvers = Util.RoundToEvenInt32(x - thickness);
                    int yInterpolationInvers = Util.RoundToEvenInt32(y - thickness);
                    // The integer clamp uses >= width, because index width − 1 is still valid.
                    // With width 100, x = 97 and thickness 5, x + t = 102 becomes 99.
                    if (xInterpolation >= imageWidth) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Byte offset of each neighbour: (row × width + column) × 4, then bytes +0, +1
                    // and +2 for the channels.
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    // Each per-channel sum is converted and stored directly, without mixing.
                    dst[pos] = Util.CastToByte(gap_r);
                    dst[pos + 1] = Util.CastToByte(gap_g);
                    dst[pos + 2] = Util.CastToByte(gap_b);
                    // Alpha is taken from the parameter.
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            }
        }
        /// <summary>
        /// Single-threaded counterpart of FindEdgeNonInterpolationInversMT: whole-pixel neighbour
        /// sums, with each channel stored as 255 minus its converted value.
        /// </summary>
        static void FindEdgeNonInterpolationInversST(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            //Start EdgeDetection
            for (int y = yBegin; y < yEnd; ++y)
            {
                // Sequential row loop over roi; pos moves in 4-byte steps along the row.
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    int targetPos = 0;
                    // Whole-pixel offsets, so the neighbour reads below need no interpolation.
                    int xInterpolation = Util.RoundToEvenInt32(x + thickness);
                    int yInterpolation = Util.RoundToEvenInt32(y + thickness);
                    int xInterpolationInvers = Util.RoundToEvenInt32(x - thickness);
                    int yInterpolationInvers = Util.RoundToEvenInt32(y - thickness);
                    // Indices are pinned into the image before they are used in the offset
                    // formula.
                    if (xInterpolation >= imageWidth) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Eight neighbour reads around (x, y); with thickness 0 every read hits the
                    // centre, so each sum stays 0 and every colour byte is stored as 255 minus the
                    // converted 0.
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    // Channel-wise inversion: a converted sum of 200 is stored as 55.
                    dst[pos] = (byte)(255 - Util.CastToByte(gap_r));
                    dst[pos + 1] = (byte)(255 - Util.CastToByte(gap_g));
                    dst[pos + 2] = (byte)(255 - Util.CastToByte(gap_b));
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            }
        }
        /// <summary>
        /// Single-threaded counterpart of FindEdgeNonInterpolationMonoMT: whole-pixel neighbour
        /// sums merged into one weighted grey level.
        /// </summary>
        static void FindEdgeNonInterpolationMonoST(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            //Start EdgeDetection
            for (int y = yBegin; y < yEnd; ++y)
            {
                // Plain for loop over rows on the calling thread.
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    int targetPos = 0;
                    // Rounded neighbour offsets; x and y themselves are used for the straight
                    // neighbours.
                    int xInterpolation = Util.RoundToEvenInt32(x + thickness);
                    int yInterpolation = Util.RoundToEvenInt32(y + thickness);
                    int xInterpolationInvers = Util.RoundToEvenInt32(x - thickness);
                    int yInterpolationInvers = Util.RoundToEvenInt32(y - thickness);
                    // Border clamp for integer indices: at or above the size becomes size − 1, and
                    // below 0 becomes 0.
                    if (xInterpolation >= imageWidth) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Eight direct reads, each adding its per-channel absolute difference from the
                    // centre.
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    // Weighted grey mix. Because channel 1 has the largest weight, a converted 255
                    // there alone gives 149, while the same value in channel 0 alone gives only
                    // 29.
                    byte outputGap = (byte)((uint)(Util.CastToByte(gap_r) * 1920622 + Util.CastToByte(gap_g) * 9841699 + Util.CastToByte(gap_b) * 5014911) >> 24);
                    // The grey value is copied into the three colour bytes.
                    dst[pos] = outputGap;
                    dst[pos + 1] = outputGap;
                    dst[pos + 2] = outputGap;
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            }
        }
        /// <summary>
        /// Single-threaded counterpart of FindEdgeNonInterpolationInversMonoMT: whole-pixel sums,
        /// weighted grey level, then 255 minus that level.
        /// </summary>
        static void FindEdgeNonInterpolationInversMonoST(NBitmap image, NBitmap dstImage, float thickness, byte alpha, Rectangle roi)
        {
            int xBegin = roi.Left;
            int yBegin = roi.Top;
            int xEnd = roi.Right;
            int yEnd = roi.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            byte[] src = image.GetData();
            byte[] dst = dstImage.GetData();
            //Start EdgeDetection
            for (int y = yBegin; y < yEnd; ++y)
            {
                // Sequential rows; each row starts at the first roi column of that row in the
                // 4-byte layout.
                int x = xBegin;
                int pos = (y * imageWidth + xBegin) << 2;
                while (x < xEnd)
                {
                    int gap_r = 0;
                    int gap_g = 0;
                    int gap_b = 0;
                    int color_r = src[pos];
                    int color_g = src[pos + 1];
                    int color_b = src[pos + 2];
                    int targetPos = 0;
                    // Offsets are rounded to integers before clamping.
                    int xInterpolation = Util.RoundToEvenInt32(x + thickness);
                    int yInterpolation = Util.RoundToEvenInt32(y + thickness);
                    int xInterpolationInvers = Util.RoundToEvenInt32(x - thickness);
                    int yInterpolationInvers = Util.RoundToEvenInt32(y - thickness);
                    // Keeps all eight neighbour indices within the image.
                    if (xInterpolation >= imageWidth) { xInterpolation = imageWidth - 1; }
                    if (yInterpolation >= imageHeight) { yInterpolation = imageHeight - 1; }
                    if (xInterpolationInvers < 0) { xInterpolationInvers = 0; }
                    if (yInterpolationInvers < 0) { yInterpolationInvers = 0; }
                    // Direct neighbour reads summed per channel, in the same order as the other
                    // workers.
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolationInvers * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolation) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + x) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (yInterpolation * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    targetPos = (y * imageWidth + xInterpolationInvers) << 2;
                    gap_r += Util.Abs(color_r - src[targetPos]);
                    gap_g += Util.Abs(color_g - src[targetPos + 1]);
                    gap_b += Util.Abs(color_b - src[targetPos + 2]);
                    // Inverts the 0..255 grey level after the shift. A grey level of 76 (a
                    // converted 255 in channel 2 alone) is stored as 179.
                    byte outputGap = (byte)(255 - ((uint)(Util.CastToByte(gap_r) * 1920622 + Util.CastToByte(gap_g) * 9841699 + Util.CastToByte(gap_b) * 5014911) >> 24));
                    // Bytes 0 to 2 receive the same inverted grey value.
                    dst[pos] = outputGap;
                    dst[pos + 1] = outputGap;
                    dst[pos + 2] = outputGap;
                    // Byte 3 is set to the caller's alpha for every pixel processed.
                    dst[pos + 3] = alpha;
                    ++x;
                    pos += 4;
                }
            }
        }
    }
}
