/*
 * Accumulates several transformed BGRA images into a floating-point buffer sized to a
 * BlendableGraphics target, then composites their weighted average into that target's image. Each
 * DrawImage or FilteredDrawImage call maps every target pixel through the graphics transform,
 * shifted by the given point, back into the source. It samples the source by nearest or bilinear
 * lookup and adds colour, alpha and weight into buffer and addPixel while raising the frame total;
 * AddNullFrame raises only the total. Flush divides colour by each pixel's own weight and alpha by
 * the frame total, then writes through Blend.Replace or the graphics blend method; Clear zeroes
 * the sums for the next batch. Single- and multi-threaded twins are chosen by
 * Parallel.CanMultiThreading, and the threaded ones split work by rows so no two threads write the
 * same entries.
 */
#region

using System;
using System.Drawing;
using System.Drawing.Imaging;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;

#endregion

namespace NiVE2.Drawing.Drawing2D
{
    /// <summary>
    /// The sums are plain fields with no locking; the threaded routines keep writes apart only
    /// within one call, by giving each thread whole rows of the target.
    /// </summary>
    public class FrameBlender
    {
        /// <summary>
        /// Holds, for each target pixel, the summed add weight of the draws that actually deposited
        /// something there; Flush divides colour by it, so colour becomes an average over the
        /// covering frames only.
        /// </summary>
        private float[] addPixel; //加算するピクセル数
        /// <summary>
        /// Four floats per target pixel in B, G, R, A order, matching the byte order read from
        /// source images; entries 0 to 2 sum channel times add and entry 3 sums alpha times add.
        /// </summary>
        private float[] buffer;
        /// <summary>
        /// Total weight of every draw and null frame since the last Clear; Flush divides alpha by
        /// it, so frames that leave a pixel uncovered make that pixel more transparent.
        /// </summary>
        private float frame;
        private BlendableGraphics gr;
        /// <summary>
        /// Target size captured once in the constructor; buffer strides and loop bounds use it, so
        /// a later change of the graphics size is not seen by this blender.
        /// </summary>
        private Size s = new Size();

        /// <summary>
        /// Sizes both arrays from the graphics size: a 640x480 target gives buffer 640*480&lt;&lt;2
        /// = 1,228,800 floats and addPixel 307,200, one per pixel. The shift binds looser than the
        /// multiplication, so it scales the whole area.
        /// </summary>
        public FrameBlender(BlendableGraphics graphics)
        {
            gr = graphics;
            s = graphics.Size;

            buffer = new float[s.Width*s.Height << 2];
            addPixel = new float[buffer.Length >> 2];
        }

        /// <summary>
        /// Returns the graphics given to the constructor; its Image, Method, Transform, Clip,
        /// EnableClip and Interpolation drive every draw and the flush.
        /// </summary>
        public BlendableGraphics Graphics
        {
            get { return gr; }
        }

        /// <summary>
        /// Reports the bytes the two arrays need: 16 bytes of buffer plus 4 of addPixel per pixel,
        /// that is width*height*4*5; a 100x100 target gives 200,000.
        /// </summary>
        public static long GetDataSize(BlendableGraphics graphics)
        {
            var s = graphics.Size;
            return s.Width*s.Height*4*5;
        }

        /// <summary>
        /// Counts one empty frame of weight 1.
        /// </summary>
        public void AddNullFrame()
        {
            AddNullFrame(1);
        }

        /// <summary>
        /// Counts a frame in which nothing is drawn. Example: two opaque draws of a pixel with add
        /// 1 plus AddNullFrame(1) leave an alpha sum of 510 and frame 3, so Flush writes alpha 170
        /// while colour stays the average of the two covering draws.
        /// </summary>
        public void AddNullFrame(float add)
        {
            frame += add;
        }

        /// <summary>
        /// Writes the accumulated average into the target image but leaves the sums in place; Clear
        /// has to run before the next batch or earlier frames stay in the result.
        /// </summary>
        public void Flush()
        {
            // The target's raw pixel array is written directly, so a swapped target is rejected
            // before any pixel is touched.
            var src = gr.Image;

            if (src.Swaped)
                throw new InvalidOperationException("Base image is swaped");

            int width = s.Width,
                height = s.Height;

            // image shares the target layout, so the same byte offset p addresses a pixel in both
            // image and buffer.
            var image = src.Data;
            // bm is the graphics blend method, called with the same arguments as Blend.Replace.
            var bm = gr.Method;

            // With no frames counted nothing is written, which also keeps alpha from being divided
            // by zero.
            if (frame > 0)
            {
                // Each row is one task; rows cover disjoint slices of buffer, addPixel and image,
                // so tasks never write the same entries.
                if (Parallel.CanMultiThreading)
                {
                    // Bytes per target row, used to find where each task's row starts.
                    int line = width << 2;
                    Parallel.For(0, height, h =>
                    {
                        int p = h*line;
                        for (int w = 0; w < width; w++)
                        {
                            // Pixels that never received alpha are left untouched. Every deposit
                            // that adds alpha also adds its weight to addPixel, so the colour
                            // divisor below is set for these pixels.
                            if (buffer[p + 3] > 0)
                            {
                                var a = (byte) (buffer[p + 3]/frame);
                                // Colour is divided by this pixel's own weight and alpha by the
                                // frame total. Example: frame 2 and one deposit with red sum 200
                                // and alpha sum 255 give red 200 and alpha (byte)127.5 = 127.
                                float add = addPixel[p >> 2];

                                // A fully transparent target pixel is overwritten through
                                // Blend.Replace; otherwise the graphics blend method mixes the
                                // result with what is there. Channels go in as entries 2, 1, 0,
                                // then alpha, then the byte offset.
                                if (image[p + 3] == 0)
                                    Blend.Replace(image,
                                        (byte) (buffer[p + 2]/add),
                                        (byte) (buffer[p + 1]/add),
                                        (byte) (buffer[p + 0]/add),
                                        (byte) (buffer[p + 3]/frame),
                                        p);
                                else
                                    bm(image,
                                        (byte) (buffer[p + 2]/add),
                                        (byte) (buffer[p + 1]/add),
                                        (byte) (buffer[p + 0]/add),
                                        (byte) (buffer[p + 3]/frame),
                                        p);
                            }

                            // Advances one pixel within this task's row.
                            p += 4;
                        }
                    });
                }
                else
                {
                    // Single-threaded: p runs through the whole buffer without reset, because rows
                    // lie back to back with a stride of width*4.
                    int p = 0;
                    for (int h = 0; h < height; h++)
                    {
                        for (int w = 0; w < width; w++)
                        {
                            if (buffer[p + 3] > 0)
                            {
                                var a = (byte) (buffer[p + 3]/frame);
                                float add = addPixel[p >> 2];

                                // Same choice as the threaded branch: Replace for transparent
                                // target pixels, the graphics blend method elsewhere.
                                if (image[p + 3] == 0)
                                    Blend.Replace(image, 
                                        (byte) (buffer[p + 2]/add),
                                        (byte) (buffer[p + 1]/add),
                                        (byte) (buffer[p + 0]/add),
                                        (byte) (buffer[p + 3]/frame),
                                        p);
                                else
                                    bm(image,
                                        (byte) (buffer[p + 2]/add),
                                        (byte) (buffer[p + 1]/add),
                                        (byte) (buffer[p + 0]/add),
                                        (byte) (buffer[p + 3]/frame),
                                        p);
                            }

                            p += 4;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Allocates fresh zeroed arrays of the same lengths and zeroes the frame total, so the
        /// size fixed at construction still holds afterwards.
        /// </summary>
        public void Clear()
        {
            buffer = new float[buffer.Length];
            addPixel = new float[addPixel.Length];

            frame = 0;
        }

        /// <summary>
        /// Draws with weight 1 through the blurring path.
        /// </summary>
        public void FilteredDrawImage(NBitmap image, PointF point)
        {
            FilteredDrawImage(image, point, 1);
        }

        /// <summary>
        /// Rejects a swapped source up front, then picks the threaded or single-threaded filter;
        /// both finish through DrawImage.
        /// </summary>
        public void FilteredDrawImage(NBitmap image, PointF point, float add)
        {
            if (image.Swaped)
                throw new ArgumentException("Image is swaped");

            if (Parallel.CanMultiThreading)
            {
                FilteredDrawImageMT(image, point, add);
            }
            else
            {
                FilteredDrawImageST(image, point, add);
            }
        }

        /// <summary>
        /// Draws with weight 1, the same as one ordinary frame.
        /// </summary>
        public void DrawImage(NBitmap image, PointF point)
        {
            DrawImage(image, point, 1);
        }

        /// <summary>
        /// add is this frame's weight: colour and alpha are multiplied by it, and it is added to
        /// frame and to addPixel of covered pixels. Three switches pick one of eight routines:
        /// clipping, threading and interpolation.
        /// </summary>
        public void DrawImage(NBitmap image, PointF point, float add)
        {
            if (image.Swaped)
                throw new ArgumentException("Image is swaped");

            // With clipping only the gr.Clip rectangle of the target is visited, and the
            // direct-copy shortcut of the unclipped routines is not tried.
            if (gr.EnableClip)
            {
                if (Parallel.CanMultiThreading)
                {
                    if (gr.Interpolation)
                    {
                        DrawClippedImageInterpolationMT(image, point, add);
                    }
                    else
                    {
                        DrawClippedImageNonInterpolationMT(image, point, add);
                    }
                }
                else
                {
                    if (gr.Interpolation)
                    {
                        DrawClippedImageInterpolationST(image, point, add);
                    }
                    else
                    {
                        DrawClippedImageNonInterpolationST(image, point, add);
                    }
                }
            }
            else
            {
                // Without clipping every target pixel is visited; these routines first test for
                // the direct-copy shortcut.
                if (Parallel.CanMultiThreading)
                {
                    if (gr.Interpolation)
                    {
                        DrawImageInterpolationMT(image, point, add);
                    }
                    else
                    {
                        DrawImageNonInterpolationMT(image, point, add);
                    }
                }
                else
                {
                    if (gr.Interpolation)
                    {
                        DrawImageInterpolationST(image, point, add);
                    }
                    else
                    {
                        DrawImageNonInterpolationST(image, point, add);
                    }
                }
            }
        }

        /// <summary>
        /// Blurs the source before drawing when the transform makes one target pixel step cross
        /// more than one source pixel, so the sampler that follows reads smoothed data instead of
        /// skipping detail.
        /// </summary>
        private void FilteredDrawImageST(NBitmap image, PointF point, float add)
        {
            // GetPoint maps target positions into source space, so the distance between the images
            // of (0,0) and (1,0) is how many source pixels one horizontal target step crosses;
            // (0,1) gives the vertical figure.
            var matrix = gr.Transform;

            //determination of the applying a gaussian blur 
            PointF zero = matrix.GetPoint(0, 0),
                   unitx = matrix.GetPoint(1, 0),
                   unity = matrix.GetPoint(0, 1);

            float wzone = Utils.Abs(
                (float) Math.Sqrt((zero.X - unitx.X)*(zero.X - unitx.X) + (zero.Y - unitx.Y)*(zero.Y - unitx.Y)));
            float hzone = Utils.Abs(
                (float) Math.Sqrt((zero.X - unity.X)*(zero.X - unity.X) + (zero.Y - unity.Y)*(zero.Y - unity.Y)));

            // Steps of one source pixel or less get no blur and larger ones are capped at 16.
            // Example: a 4x horizontal shrink gives wzone 4, which is halved below to 2.
            if (wzone <= 1)
            {
                wzone = 0;
            }
            else if (wzone > 16)
            {
                wzone = 16;
            }
            if (hzone <= 1)
            {
                hzone = 0;
            }
            else if (hzone > 16)
            {
                hzone = 16;
            }

            // The halved value serves as the blur's sigma and, rounded up, as its kernel radius,
            // so it tops out at 8.
            wzone *= 0.5f;
            hzone *= 0.5f;

            // When both zones are zero the image is drawn unchanged.
            if (wzone > 0 || hzone > 0)
            {
                byte[] src = image.GetData();
                // The margins equal the kernel radius on each side, giving the blur room to spread
                // past the original edges instead of being cut off there.
                int offsetw = Utils.Ceiling(wzone),
                    offseth = Utils.Ceiling(hzone);

                // The cache is sized to the padded bitmap's byte count and is held locked while
                // that bitmap exists, then released after it is disposed.
                var cache = new LockTemporalCache((image.Width + offsetw*2)*(image.Height + offseth*2) << 2);
                cache.Lock();
                using (var img = new NBitmap(image.Width + offsetw*2, image.Height + offseth*2))
                {
                    byte[] data = img.GetData();

                    // Copies the source into the middle of the padded bitmap. Example: a 10x10
                    // source with both offsets 2 gives a 14x14 bitmap; p starts at (2*14)<<2 = 112
                    // and the left margin moves it to 120 before the first source byte.
                    int toh = image.Height + offseth,
                        baseWidth = image.Width << 2;
                    for (int h = offseth, p = offseth*img.Width << 2, sp = 0; h < toh; h++)
                    {
                        // Skips the left margin, then image.Width*4 bytes are copied, then the
                        // right margin is skipped; together they make one padded row.
                        p += offsetw << 2;
                        for (int w = 0; w < baseWidth; w++, p++, sp++)
                        {
                            data[p] = src[sp];
                        }
                        p += offsetw << 2;
                    }

                    // Blurs the padded copy in place.
                    GaussianBlur(data, wzone, hzone, img.Width, img.Height);
                    // Draws the padded copy shifted up and left by the margins so its centre lands
                    // where the unpadded image would; the plain DrawImage is called, so the blur
                    // happens once.
                    DrawImage(img, new PointF(point.X - offsetw, point.Y - offseth), add);
                }
                // Released after the using block has disposed the padded bitmap.
                cache.Unlock();
            }
            else
                DrawImage(image, point, add);
        }

        /// <summary>
        /// Threaded twin of FilteredDrawImageST: the same scale test, clamping and padding, with
        /// the row-parallel GaussianBlurMT.
        /// </summary>
        private void FilteredDrawImageMT(NBitmap image, PointF point, float add)
        {
            var matrix = gr.Transform;

            //determination of the applying a gaussian blur 
            PointF zero = matrix.GetPoint(0, 0),
                   unitx = matrix.GetPoint(1, 0),
                   unity = matrix.GetPoint(0, 1);

            // Length of one horizontal target step in source pixels; the next line gives the
            // vertical one.
            float wzone = Utils.Abs(
                (float) Math.Sqrt((zero.X - unitx.X)*(zero.X - unitx.X) + (zero.Y - unitx.Y)*(zero.Y - unitx.Y)));
            float hzone = Utils.Abs(
                (float) Math.Sqrt((zero.X - unity.X)*(zero.X - unity.X) + (zero.Y - unity.Y)*(zero.Y - unity.Y)));

            // Same clamping as the single-threaded filter: at most one pixel means no blur, above
            // 16 is capped.
            if (wzone <= 1)
            {
                wzone = 0;
            }
            else if (wzone > 16)
            {
                wzone = 16;
            }
            if (hzone <= 1)
            {
                hzone = 0;
            }
            else if (hzone > 16)
            {
                hzone = 16;
            }

            wzone *= 0.5f;
            hzone *= 0.5f;

            // Either direction may be blurred alone; a zero zone skips that pass inside the blur.
            if (wzone > 0 || hzone > 0)
            {
                byte[] src = image.GetData();
                int offsetw = Utils.Ceiling(wzone),
                    offseth = Utils.Ceiling(hzone);

                var cache = new LockTemporalCache((image.Width + offsetw*2)*(image.Height + offseth*2) << 2);
                cache.Lock();
                // Padded by the rounded-up radius on each side, so a 10x10 source with wzone 1.5
                // and hzone 0 becomes 14x10.
                using (var img = new NBitmap(image.Width + offsetw*2, image.Height + offseth*2))
                {
                    byte[] data = img.GetData();

                    int toh = image.Height + offseth,
                        baseWidth = image.Width << 2;
                    // Fills the centre of the padded bitmap row by row; margin bytes are skipped,
                    // not written.
                    for (int h = offseth, p = offseth*img.Width << 2, sp = 0; h < toh; h++)
                    {
                        p += offsetw << 2;
                        for (int w = 0; w < baseWidth; w++, p++, sp++)
                        {
                            data[p] = src[sp];
                        }
                        p += offsetw << 2;
                    }

                    // Row-parallel separable blur of the padded copy.
                    GaussianBlurMT(data, wzone, hzone, img.Width, img.Height);
                    // Offsets the draw by the margins so the unblurred content keeps its position.
                    DrawImage(img, new PointF(point.X - offsetw, point.Y - offseth), add);
                }
                cache.Unlock();
            }
            else
                DrawImage(image, point, add);
        }

        /// <summary>
        /// Default Matrix3D that the unclipped routines compare the translated transform against;
        /// on a match they skip per-pixel mapping and copy pixels straight across.
        /// </summary>
        private static readonly Matrix3D identity = new Matrix3D();

        /// <summary>
        /// Bilinear sampling: each target pixel is mapped back into the source, and the four
        /// surrounding source pixels are blended with colour weighted by alpha.
        /// </summary>
        private void DrawImageInterpolationST(NBitmap image, PointF point, float add)
        {
            var matrix = gr.Transform;
            // Shifting by minus the draw position folds the placement into the mapping, so point
            // needs no handling inside the loop.
            matrix.Translate(-point.X, -point.Y);
            if (identity.Equals(matrix))
            {
                DrawImageNoneTranslateST(image, add);
                return;
            }

            // The frame weight is counted even if no pixel ends up covered, so an image drawn
            // wholly outside the target fades the others like a null frame.
            frame += add;

            int w = image.Width,
                h = image.Height,
                line = w << 2;
            // maxw and maxh are the last valid column and row; a sample there has no right or
            // lower neighbour.
            int maxh = h - 1,
                maxw = w - 1;
            var src = image.GetData();

            for (int y = 0; y < s.Height; y++)
            {
                for (int x = 0; x < s.Width; x++)
                {
                    PointF pt = matrix.GetPoint(x, y);
                    // p indexes buffer with the target stride s.Width, while source offsets use
                    // the image width w.
                    int p = y*s.Width + x << 2;

                    // An exact integer hit on the same coordinates needs no interpolation and
                    // takes the direct read in the else branch.
                    if (pt.X != x || pt.Y != y)
                    {
                        // pxx is the byte offset of the top-left neighbour (xx, yy); it can be
                        // negative here and is only used after the bounds test and the adjustments
                        // below.
                        int xx = Utils.Floor(pt.X),
                            yy = Utils.Floor(pt.Y),
                            pxx = yy*w + xx << 2;

                        // A value of -1 is allowed for xx and yy because a point in [-1, 0) still
                        // overlaps column or row 0 through its right or lower neighbour.
                        if (xx > -2 && xx < w && yy > -2 && yy < h)
                        {
                            // Neighbours are numbered 1 (xx,yy), 2 (xx+1,yy), 3 (xx,yy+1), 4
                            // (xx+1,yy+1). Those outside the source keep alpha 0, so their default
                            // colour of 255 gets no weight.
                            float ax = pt.X - xx,
                                  ay = pt.Y - yy,
                                  a1 = 0, a2 = 0, a3 = 0, a4 = 0, b1 = 255, b2 = 255, b3 = 255, b4 = 255,
                                  g1 = 255, g2 = 255, g3 = 255, g4 = 255, r1 = 255, r2 = 255, r3 = 255, r4 = 255;
                            // Both columns exist when 0 <= xx < maxw; at xx == maxw only the left
                            // column is read, and at xx == -1 only the right one.
                            if (xx > -1)
                            {
                                if (xx < maxw)
                                {
                                    // Row yy exists: read neighbours 1 and 2, then 4 and 3 one
                                    // line down if row yy+1 exists too.
                                    if (yy > -1)
                                    {
                                        {
                                            a1 = src[pxx + 3];
                                            r1 = src[pxx + 2];
                                            g1 = src[pxx + 1];
                                            b1 = src[pxx + 0];
                                        }
                                        pxx += 4;
                                        {
                                            a2 = src[pxx + 3];
                                            r2 = src[pxx + 2];
                                            g2 = src[pxx + 1];
                                            b2 = src[pxx + 0];
                                        }
                                        if (yy < maxh)
                                        {
                                            pxx += line;
                                            {
                                                a4 = src[pxx + 3];
                                                r4 = src[pxx + 2];
                                                g4 = src[pxx + 1];
                                                b4 = src[pxx + 0];
                                            }
                                            // Steps back from neighbour 4 to neighbour 3 on the
                                            // lower row.
                                            pxx -= 4;
                                            {
                                                a3 = src[pxx + 3];
                                                r3 = src[pxx + 2];
                                                g3 = src[pxx + 1];
                                                b3 = src[pxx + 0];
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // yy == -1: adding one line to the offset of row -1 lands
                                        // on row 0, which supplies the lower neighbours 3 and 4.
                                        pxx += line;
                                        {
                                            a3 = src[pxx + 3];
                                            r3 = src[pxx + 2];
                                            g3 = src[pxx + 1];
                                            b3 = src[pxx + 0];
                                        }
                                        pxx += 4;
                                        {
                                            a4 = src[pxx + 3];
                                            r4 = src[pxx + 2];
                                            g4 = src[pxx + 1];
                                            b4 = src[pxx + 0];
                                        }
                                    }
                                }
                                else if (yy > -1)
                                {
                                    {
                                        // Last column with row yy in range: only the left
                                        // neighbours 1 and, if a lower row exists, 3 are read.
                                        a1 = src[pxx + 3];
                                        r1 = src[pxx + 2];
                                        g1 = src[pxx + 1];
                                        b1 = src[pxx + 0];
                                    }
                                    if (yy < maxh)
                                    {
                                        pxx += line;
                                        {
                                            a3 = src[pxx + 3];
                                            r3 = src[pxx + 2];
                                            g3 = src[pxx + 1];
                                            b3 = src[pxx + 0];
                                        }
                                    }
                                }
                                else
                                {
                                    // Last column and row -1: only neighbour 3 on row 0 is read.
                                    pxx += line;
                                    {
                                        a3 = src[pxx + 3];
                                        r3 = src[pxx + 2];
                                        g3 = src[pxx + 1];
                                        b3 = src[pxx + 0];
                                    }
                                }
                            }
                            else
                            {
                                // xx == -1: four bytes on is column 0, holding the right-hand
                                // neighbours 2 and 4. Example: with xx = yy = -1, pxx starts at
                                // (-w-1)*4, becomes -w*4, and one more line gives 0, the first
                                // source pixel.
                                pxx += 4;
                                if (yy > -1)
                                {
                                    {
                                        a2 = src[pxx + 3];
                                        r2 = src[pxx + 2];
                                        g2 = src[pxx + 1];
                                        b2 = src[pxx + 0];
                                    }
                                    if (yy < maxh)
                                    {
                                        pxx += line;
                                        {
                                            a4 = src[pxx + 3];
                                            r4 = src[pxx + 2];
                                            g4 = src[pxx + 1];
                                            b4 = src[pxx + 0];
                                        }
                                    }
                                }
                                else
                                {
                                    pxx += line;
                                    {
                                        a4 = src[pxx + 3];
                                        r4 = src[pxx + 2];
                                        g4 = src[pxx + 1];
                                        b4 = src[pxx + 0];
                                    }
                                }
                            }

                            // bx and by weight the left and upper neighbours. Example: pt (2.25,
                            // 3.5) gives weights 0.375, 0.125, 0.375, 0.125 for neighbours 1 to 4;
                            // four opaque neighbours give alpha 255.
                            float bx = 1 - ax,
                                  by = 1 - ay;

                            // Alpha is the plain bilinear mix; the colours below are
                            // alpha-weighted mixes divided by it, so transparent neighbours do not
                            // pull colour toward their default.
                            float alpha = bx*(by*a1 + ay*a3) + ax*(by*a2 + ay*a4);
                            // A zero mix means no coverage; skipping it also avoids the division
                            // by alpha.
                            if (alpha > 0)
                            {
                                int bp = p;
                                // Each colour deposit is the alpha-weighted channel average times
                                // add, with the fraction kept, and alpha is scaled the same way so
                                // Flush can divide by addPixel and frame.
                                buffer[bp + 0] += (bx*(by*b1*a1 + ay*b3*a3) + ax*(by*b2*a2 + ay*b4*a4))/
                                                  alpha*add;
                                buffer[bp + 1] += (bx*(by*g1*a1 + ay*g3*a3) + ax*(by*g2*a2 + ay*g4*a4))/
                                                  alpha*add;
                                buffer[bp + 2] += (bx*(by*r1*a1 + ay*r3*a3) + ax*(by*r2*a2 + ay*r4*a4))/
                                                  alpha*add;
                                buffer[bp + 3] += alpha*add;
                                // The weight goes in only when something was deposited, keeping
                                // addPixel equal to the frames that actually cover this pixel.
                                addPixel[p >> 2] += add;
                            }
                        }
                    }
                    else if (x < w && y < h)
                    {
                        // pt equals (x, y) exactly here, so this is the source offset of the same
                        // pixel; the test above keeps it inside the image.
                        int bp = (int) (pt.X + pt.Y*w) << 2;
                        float alpha = src[bp + 3]*add;
                        if (alpha > 0)
                        {
                            buffer[p + 0] += src[bp + 0]*add;
                            buffer[p + 1] += src[bp + 1]*add;
                            buffer[p + 2] += src[bp + 2]*add;
                            buffer[p + 3] += alpha;
                            addPixel[p >> 2] += add;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Nearest-neighbour version: the source pixel containing the mapped point, found by
        /// flooring, is added whole.
        /// </summary>
        private void DrawImageNonInterpolationST(NBitmap image, PointF point, float add)
        {
            var matrix = gr.Transform;
            // Folds the draw position into the mapping before the shortcut test, so an image drawn
            // at its own offset under a matching transform can still take the direct copy.
            matrix.Translate(-point.X, -point.Y);
            if (identity.Equals(matrix))
            {
                DrawImageNoneTranslateST(image, add);
                return;
            }

            // Counted before sampling, so uncovered target pixels fade by this frame's weight.
            frame += add;

            int width = image.Width,
                height = image.Height;
            var src = image.GetData();

            for (int y = 0; y < s.Height; y++)
            {
                for (int x = 0; x < s.Width; x++)
                {
                    PointF pt = matrix.GetPoint(x, y);
                    // Target byte offset of (x, y), independent of the source width.
                    int p = y*s.Width + x << 2;

                    if (pt.X != x || pt.Y != y)
                    {
                        int xx = Utils.Floor(pt.X),
                            yy = Utils.Floor(pt.Y),
                            pxx = yy*width + xx << 2;

                        // Only points inside the source contribute; unlike the bilinear routine
                        // there is no partial overlap for xx or yy of -1.
                        if (xx > -1 && xx < width && yy > -1 && yy < height)
                        {
                            // A source pixel with zero alpha adds nothing; otherwise its colour is
                            // added as stored, not weighted by its alpha.
                            float aa = src[pxx + 3]*add;
                            if (aa > 0)
                            {
                                buffer[p + 0] += src[pxx + 0]*add;
                                buffer[p + 1] += src[pxx + 1]*add;
                                buffer[p + 2] += src[pxx + 2]*add;
                                buffer[p + 3] += aa;
                                addPixel[p >> 2] += add;
                            }
                        }
                    }
                    else if (x < width && y < height)
                    {
                        // Exact hit: source offset of the same integer pixel, reached only when it
                        // lies within the image.
                        int bp = (int) (pt.X + pt.Y*width) << 2;
                        float alpha = src[bp + 3]*add;
                        if (alpha > 0)
                        {
                            buffer[p + 0] += src[bp + 0]*add;
                            buffer[p + 1] += src[bp + 1]*add;
                            buffer[p + 2] += src[bp + 2]*add;
                            buffer[p + 3] += alpha;
                            addPixel[p >> 2] += add;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Bilinear sampling limited to the clip rectangle; the neighbour reads follow the same
        /// cases as DrawImageInterpolationST.
        /// </summary>
        private void DrawClippedImageInterpolationST(NBitmap image, PointF point, float add)
        {
            var matrix = gr.Transform;
            matrix.Translate(-point.X, -point.Y);

            // Counted whether or not the clip rectangle meets the image.
            frame += add;

            int width = image.Width,
                height = image.Height,
                line = width << 2;
            int maxh = height - 1,
                maxw = width - 1;
            var src = image.GetData();
            // Clip bounds are used as target coordinates and p uses s.Width as stride, so the
            // rectangle has to lie within the target size.
            var clip = gr.Clip;

            // Bottom and Right are exclusive ends of the loops.
            for (int y = clip.Top; y < clip.Bottom; y++)
            {
                for (int x = clip.Left; x < clip.Right; x++)
                {
                    PointF pt = matrix.GetPoint(x, y);
                    int p = y*s.Width + x << 2;

                    if (pt.X != x || pt.Y != y)
                    {
                        int xx = Utils.Floor(pt.X),
                            yy = Utils.Floor(pt.Y),
                            pxx = yy*width + xx << 2;

                        // Same -1 allowance as the unclipped bilinear routine, so the image edge
                        // blends half a pixel outward.
                        if (xx > -2 && xx < width && yy > -2 && yy < height)
                        {
                            float ax = pt.X - xx,
                                  ay = pt.Y - yy,
                                  a1 = 0, a2 = 0, a3 = 0, a4 = 0, b1 = 255, b2 = 255, b3 = 255, b4 = 255,
                                  g1 = 255, g2 = 255, g3 = 255, g4 = 255, r1 = 255, r2 = 255, r3 = 255, r4 = 255;
                            if (xx > -1)
                            {
                                if (xx < maxw)
                                {
                                    if (yy > -1)
                                    {
                                        {
                                            a1 = src[pxx + 3];
                                            r1 = src[pxx + 2];
                                            g1 = src[pxx + 1];
                                            b1 = src[pxx + 0];
                                        }
                                        pxx += 4;
                                        {
                                            a2 = src[pxx + 3];
                                            r2 = src[pxx + 2];
                                            g2 = src[pxx + 1];
                                            b2 = src[pxx + 0];
                                        }
                                        if (yy < maxh)
                                        {
                                            pxx += line;
                                            {
                                                a4 = src[pxx + 3];
                                                r4 = src[pxx + 2];
                                                g4 = src[pxx + 1];
                                                b4 = src[pxx + 0];
                                            }
                                            pxx -= 4;
                                            {
                                                a3 = src[pxx + 3];
                                                r3 = src[pxx + 2];
                                                g3 = src[pxx + 1];
                                                b3 = src[pxx + 0];
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Row -1 case: one line down reaches row 0 for neighbours
                                        // 3 and 4.
                                        pxx += line;
                                        {
                                            a3 = src[pxx + 3];
                                            r3 = src[pxx + 2];
                                            g3 = src[pxx + 1];
                                            b3 = src[pxx + 0];
                                        }
                                        pxx += 4;
                                        {
                                            a4 = src[pxx + 3];
                                            r4 = src[pxx + 2];
                                            g4 = src[pxx + 1];
                                            b4 = src[pxx + 0];
                                        }
                                    }
                                }
                                else if (yy > -1)
                                {
                                    {
                                        a1 = src[pxx + 3];
                                        r1 = src[pxx + 2];
                                        g1 = src[pxx + 1];
                                        b1 = src[pxx + 0];
                                    }
                                    if (yy < maxh)
                                    {
                                        pxx += line;
                                        {
                                            a3 = src[pxx + 3];
                                            r3 = src[pxx + 2];
                                            g3 = src[pxx + 1];
                                            b3 = src[pxx + 0];
                                        }
                                    }
                                }
                                else
                                {
                                    pxx += line;
                                    {
                                        a3 = src[pxx + 3];
                                        r3 = src[pxx + 2];
                                        g3 = src[pxx + 1];
                                        b3 = src[pxx + 0];
                                    }
                                }
                            }
                            else
                            {
                                // Column -1 case: the right-hand neighbours sit in column 0.
                                pxx += 4;
                                if (yy > -1)
                                {
                                    {
                                        a2 = src[pxx + 3];
                                        r2 = src[pxx + 2];
                                        g2 = src[pxx + 1];
                                        b2 = src[pxx + 0];
                                    }
                                    if (yy < maxh)
                                    {
                                        pxx += line;
                                        {
                                            a4 = src[pxx + 3];
                                            r4 = src[pxx + 2];
                                            g4 = src[pxx + 1];
                                            b4 = src[pxx + 0];
                                        }
                                    }
                                }
                                else
                                {
                                    pxx += line;
                                    {
                                        a4 = src[pxx + 3];
                                        r4 = src[pxx + 2];
                                        g4 = src[pxx + 1];
                                        b4 = src[pxx + 0];
                                    }
                                }
                            }

                            float bx = 1 - ax,
                                  by = 1 - ay;

                            // Bilinear alpha from the four weights; the colour sums below are
                            // divided by it.
                            float alpha = bx*(by*a1 + ay*a3) + ax*(by*a2 + ay*a4);
                            if (alpha > 0)
                            {
                                int bp = p;
                                buffer[bp + 0] += (bx*(by*b1*a1 + ay*b3*a3) + ax*(by*b2*a2 + ay*b4*a4))/
                                                  alpha*add;
                                buffer[bp + 1] += (bx*(by*g1*a1 + ay*g3*a3) + ax*(by*g2*a2 + ay*g4*a4))/
                                                  alpha*add;
                                buffer[bp + 2] += (bx*(by*r1*a1 + ay*r3*a3) + ax*(by*r2*a2 + ay*r4*a4))/
                                                  alpha*add;
                                buffer[bp + 3] += alpha*add;
                                addPixel[p >> 2] += add;
                            }
                        }
                    }
                    else if (x < width && y < height)
                    {
                        // Exact hit read at the same coordinates, guarded by the image bounds.
                        int bp = (int) (pt.X + pt.Y*width) << 2;
                        float alpha = src[bp + 3]*add;
                        if (alpha > 0)
                        {
                            buffer[p + 0] += src[bp + 0]*add;
                            buffer[p + 1] += src[bp + 1]*add;
                            buffer[p + 2] += src[bp + 2]*add;
                            buffer[p + 3] += alpha;
                            addPixel[p >> 2] += add;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Nearest-neighbour sampling limited to the clip rectangle, with no direct-copy shortcut.
        /// </summary>
        private void DrawClippedImageNonInterpolationST(NBitmap image, PointF point, float add)
        {
            var matrix = gr.Transform;
            matrix.Translate(-point.X, -point.Y);

            // The frame weight is counted even if the clip rectangle misses the image.
            frame += add;

            int width = image.Width,
                height = image.Height;
            var src = image.GetData();

            var clip = gr.Clip;

            // Visits only clip rows and columns; the rest of buffer keeps its sums from earlier
            // draws.
            for (int y = clip.Top; y < clip.Bottom; y++)
            {
                for (int x = clip.Left; x < clip.Right; x++)
                {
                    PointF pt = matrix.GetPoint(x, y);
                    int p = y*s.Width + x << 2;

                    if (pt.X != x || pt.Y != y)
                    {
                        int xx = Utils.Floor(pt.X),
                            yy = Utils.Floor(pt.Y),
                            pxx = yy*width + xx << 2;

                        // Floored point must fall inside the source; otherwise this target pixel
                        // gets nothing from this frame.
                        if (xx > -1 && xx < width && yy > -1 && yy < height)
                        {
                            float aa = src[pxx + 3]*add;
                            if (aa > 0)
                            {
                                buffer[p + 0] += src[pxx + 0]*add;
                                buffer[p + 1] += src[pxx + 1]*add;
                                buffer[p + 2] += src[pxx + 2]*add;
                                buffer[p + 3] += aa;
                                addPixel[p >> 2] += add;
                            }
                        }
                    }
                    else if (x < width && y < height)
                    {
                        // Direct read for an exact hit at the same integer coordinates.
                        int bp = (int) (pt.X + pt.Y*width) << 2;
                        float alpha = src[bp + 3]*add;
                        if (alpha > 0)
                        {
                            buffer[p + 0] += src[bp + 0]*add;
                            buffer[p + 1] += src[bp + 1]*add;
                            buffer[p + 2] += src[bp + 2]*add;
                            buffer[p + 3] += alpha;
                            addPixel[p >> 2] += add;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Threaded bilinear routine; each target row is one Parallel.For task and writes only its
        /// own buffer and addPixel entries. minw and minh hold the last valid column and row, as
        /// maxw and maxh do in the single-threaded routine.
        /// </summary>
        private void DrawImageInterpolationMT(NBitmap image, PointF point, float add)
        {
            var matrix = gr.Transform;
            matrix.Translate(-point.X, -point.Y);
            if (identity.Equals(matrix))
            {
                // Matching transform: hand off to the threaded direct copy.
                DrawImageNoneTranslateMT(image, add);
                return;
            }

            {
                // frame is raised before the tasks start, so only this thread changes it.
                frame += add;

                int width = image.Width,
                    height = image.Height,
                    line = width << 2;
                int minh = height - 1,
                    minw = width - 1;
                var src = image.GetData();

                // Row tasks share matrix, src and the size fields, which they only read.
                Parallel.For(0, s.Height, y =>
                {
                    for (int x = 0; x < s.Width; x++)
                    {
                        PointF pt = matrix.GetPoint(x, y);
                        int p = y*s.Width + x << 2;

                        if (pt.X != x || pt.Y != y)
                        {
                            int xx = Utils.Floor(pt.X),
                                yy = Utils.Floor(pt.Y),
                                pxx = yy*width + xx << 2;

                            // Points with xx or yy of -1 still blend into row or column 0 through
                            // their lower or right neighbours.
                            if (xx > -2 && xx < width && yy > -2 && yy < height)
                            {
                                float ax = pt.X - xx,
                                      ay = pt.Y - yy,
                                      a1 = 0, a2 = 0, a3 = 0, a4 = 0, b1 = 255, b2 = 255, b3 = 255, b4 = 255,
                                      g1 = 255, g2 = 255, g3 = 255, g4 = 255, r1 = 255, r2 = 255, r3 = 255, r4 = 255;
                                if (xx > -1)
                                {
                                    if (xx < minw)
                                    {
                                        if (yy > -1)
                                        {
                                            {
                                                a1 = src[pxx + 3];
                                                r1 = src[pxx + 2];
                                                g1 = src[pxx + 1];
                                                b1 = src[pxx + 0];
                                            }
                                            pxx += 4;
                                            {
                                                a2 = src[pxx + 3];
                                                r2 = src[pxx + 2];
                                                g2 = src[pxx + 1];
                                                b2 = src[pxx + 0];
                                            }
                                            if (yy < minh)
                                            {
                                                pxx += line;
                                                {
                                                    a4 = src[pxx + 3];
                                                    r4 = src[pxx + 2];
                                                    g4 = src[pxx + 1];
                                                    b4 = src[pxx + 0];
                                                }
                                                pxx -= 4;
                                                {
                                                    a3 = src[pxx + 3];
                                                    r3 = src[pxx + 2];
                                                    g3 = src[pxx + 1];
                                                    b3 = src[pxx + 0];
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Row -1: the neighbours come from row 0 one line
                                            // below.
                                            pxx += line;
                                            {
                                                a3 = src[pxx + 3];
                                                r3 = src[pxx + 2];
                                                g3 = src[pxx + 1];
                                                b3 = src[pxx + 0];
                                            }
                                            pxx += 4;
                                            {
                                                a4 = src[pxx + 3];
                                                r4 = src[pxx + 2];
                                                g4 = src[pxx + 1];
                                                b4 = src[pxx + 0];
                                            }
                                        }
                                    }
                                    else if (yy > -1)
                                    {
                                        {
                                            a1 = src[pxx + 3];
                                            r1 = src[pxx + 2];
                                            g1 = src[pxx + 1];
                                            b1 = src[pxx + 0];
                                        }
                                        if (yy < minh)
                                        {
                                            pxx += line;
                                            {
                                                a3 = src[pxx + 3];
                                                r3 = src[pxx + 2];
                                                g3 = src[pxx + 1];
                                                b3 = src[pxx + 0];
                                            }
                                        }
                                    }
                                    else
                                    {
                                        pxx += line;
                                        {
                                            a3 = src[pxx + 3];
                                            r3 = src[pxx + 2];
                                            g3 = src[pxx + 1];
                                            b3 = src[pxx + 0];
                                        }
                                    }
                                }
                                else
                                {
                                    // Column -1: move to column 0 for neighbours 2 and 4.
                                    pxx += 4;
                                    if (yy > -1)
                                    {
                                        {
                                            a2 = src[pxx + 3];
                                            r2 = src[pxx + 2];
                                            g2 = src[pxx + 1];
                                            b2 = src[pxx + 0];
                                        }
                                        if (yy < minh)
                                        {
                                            pxx += line;
                                            {
                                                a4 = src[pxx + 3];
                                                r4 = src[pxx + 2];
                                                g4 = src[pxx + 1];
                                                b4 = src[pxx + 0];
                                            }
                                        }
                                    }
                                    else
                                    {
                                        pxx += line;
                                        {
                                            a4 = src[pxx + 3];
                                            r4 = src[pxx + 2];
                                            g4 = src[pxx + 1];
                                            b4 = src[pxx + 0];
                                        }
                                    }
                                }

                                float bx = 1 - ax,
                                      by = 1 - ay;

                                // Bilinear alpha from the four neighbour weights; zero means
                                // nothing is deposited.
                                float alpha = bx*(by*a1 + ay*a3) + ax*(by*a2 + ay*a4);
                                if (alpha > 0)
                                {
                                    int bp = p;
                                    // Here the averaged channel is converted to a byte, dropping
                                    // its fraction, before add scales it.
                                    buffer[bp + 0] += (byte) ((bx*(by*b1*a1 + ay*b3*a3) +
                                                               ax*(by*b2*a2 + ay*b4*a4))/
                                                              alpha)*add;
                                    buffer[bp + 1] += (byte) ((bx*(by*g1*a1 + ay*g3*a3) +
                                                               ax*(by*g2*a2 + ay*g4*a4))/
                                                              alpha)*add;
                                    buffer[bp + 2] += (byte) ((bx*(by*r1*a1 + ay*r3*a3) +
                                                               ax*(by*r2*a2 + ay*r4*a4))/
                                                              alpha)*add;
                                    // Alpha keeps its fractional value and is scaled by add.
                                    buffer[bp + 3] += alpha*add;
                                    addPixel[p >> 2] += add;
                                }
                            }
                        }
                        else if (x < width && y < height)
                        {
                            // Exact hit: the source pixel at the same coordinates, inside the
                            // image.
                            int bp = (int) (pt.X + pt.Y*width) << 2;
                            float alpha = src[bp + 3]*add;
                            if (alpha > 0)
                            {
                                buffer[p + 0] += src[bp + 0]*add;
                                buffer[p + 1] += src[bp + 1]*add;
                                buffer[p + 2] += src[bp + 2]*add;
                                buffer[p + 3] += alpha;
                                addPixel[p >> 2] += add;
                            }
                        }
                    }
                    ;
                });
            }
        }

        /// <summary>
        /// Threaded nearest-neighbour routine; rows run as separate tasks over disjoint parts of
        /// buffer and addPixel.
        /// </summary>
        private void DrawImageNonInterpolationMT(NBitmap image, PointF point, float add)
        {
            var matrix = gr.Transform;
            matrix.Translate(-point.X, -point.Y);
            if (identity.Equals(matrix))
            {
                DrawImageNoneTranslateMT(image, add);
                return;
            }

            {
                // Counted on the calling thread before the tasks start.
                frame += add;

                int width = image.Width,
                    height = image.Height,
                    line = width << 2;
                var src = image.GetData();

                Parallel.For(0, s.Height, y =>
                {
                    for (int x = 0; x < s.Width; x++)
                    {
                        PointF pt = matrix.GetPoint(x, y);
                        int p = y*s.Width + x << 2;

                        if (pt.X != x || pt.Y != y)
                        {
                            int xx = Utils.Floor(pt.X),
                                yy = Utils.Floor(pt.Y),
                                pxx = yy*width + xx << 2;

                            // Only floored points inside the source deposit anything.
                            if (xx > -1 && xx < width && yy > -1 && yy < height)
                            {
                                // A zero-alpha source pixel adds nothing and does not count toward
                                // addPixel.
                                float aa = src[pxx + 3]*add;
                                if (aa > 0)
                                {
                                    buffer[p + 0] += src[pxx + 0]*add;
                                    buffer[p + 1] += src[pxx + 1]*add;
                                    buffer[p + 2] += src[pxx + 2]*add;
                                    buffer[p + 3] += aa;
                                    addPixel[p >> 2] += add;
                                }
                            }
                        }
                        else if (x < width && y < height)
                        {
                            // Exact hit at the same integer coordinates.
                            int bp = (int) (pt.X + pt.Y*width) << 2;
                            float alpha = src[bp + 3]*add;
                            if (alpha > 0)
                            {
                                buffer[p + 0] += src[bp + 0]*add;
                                buffer[p + 1] += src[bp + 1]*add;
                                buffer[p + 2] += src[bp + 2]*add;
                                buffer[p + 3] += alpha;
                                addPixel[p >> 2] += add;
                            }
                        }
                    }
                    ;
                });
            }
        }

        /// <summary>
        /// Threaded bilinear routine over the clip rectangle; each clip row is one task.
        /// </summary>
        private void DrawClippedImageInterpolationMT(NBitmap image, PointF point, float add)
        {
            var matrix = gr.Transform;
            matrix.Translate(-point.X, -point.Y);

            // Counted once before the row tasks start.
            frame += add;

            int width = image.Width,
                height = image.Height,
                line = width << 2;
            int minh = height - 1,
                minw = width - 1;
            var src = image.GetData();

            var clip = gr.Clip;

            // Rows run from clip.Top up to but not including clip.Bottom.
            Parallel.For(clip.Top, clip.Bottom, y =>
            {
                for (int x = clip.Left; x < clip.Right; x++)
                {
                    PointF pt = matrix.GetPoint(x, y);
                    // Target offset uses the full target stride even though only clip columns are
                    // visited.
                    int p = y*s.Width + x << 2;

                    if (pt.X != x || pt.Y != y)
                    {
                        int xx = Utils.Floor(pt.X),
                            yy = Utils.Floor(pt.Y),
                            pxx = yy*width + xx << 2;

                        // Bounds allow -1 so partly overlapping edge samples still blend.
                        if (xx > -2 && xx < width && yy > -2 && yy < height)
                        {
                            float ax = pt.X - xx,
                                  ay = pt.Y - yy,
                                  a1 = 0, a2 = 0, a3 = 0, a4 = 0, b1 = 255, b2 = 255, b3 = 255, b4 = 255,
                                  g1 = 255, g2 = 255, g3 = 255, g4 = 255, r1 = 255, r2 = 255, r3 = 255, r4 = 255;
                            if (xx > -1)
                            {
                                if (xx < minw)
                                {
                                    if (yy > -1)
                                    {
                                        {
                                            a1 = src[pxx + 3];
                                            r1 = src[pxx + 2];
                                            g1 = src[pxx + 1];
                                            b1 = src[pxx + 0];
                                        }
                                        pxx += 4;
                                        {
                                            a2 = src[pxx + 3];
                                            r2 = src[pxx + 2];
                                            g2 = src[pxx + 1];
                                            b2 = src[pxx + 0];
                                        }
                                        if (yy < minh)
                                        {
                                            pxx += line;
                                            {
                                                a4 = src[pxx + 3];
                                                r4 = src[pxx + 2];
                                                g4 = src[pxx + 1];
                                                b4 = src[pxx + 0];
                                            }
                                            pxx -= 4;
                                            {
                                                a3 = src[pxx + 3];
                                                r3 = src[pxx + 2];
                                                g3 = src[pxx + 1];
                                                b3 = src[pxx + 0];
                                            }
                                        }
                                    }
                                    else
                                    {
                                        pxx += line;
                                        {
                                            a3 = src[pxx + 3];
                                            r3 = src[pxx + 2];
                                            g3 = src[pxx + 1];
                                            b3 = src[pxx + 0];
                                        }
                                        pxx += 4;
                                        {
                                            a4 = src[pxx + 3];
                                            r4 = src[pxx + 2];
                                            g4 = src[pxx + 1];
                                            b4 = src[pxx + 0];
                                        }
                                    }
                                }
                                else if (yy > -1)
                                {
                                    {
                                        a1 = src[pxx + 3];
                                        r1 = src[pxx + 2];
                                        g1 = src[pxx + 1];
                                        b1 = src[pxx + 0];
                                    }
                                    if (yy < minh)
                                    {
                                        pxx += line;
                                        {
                                            a3 = src[pxx + 3];
                                            r3 = src[pxx + 2];
                                            g3 = src[pxx + 1];
                                            b3 = src[pxx + 0];
                                        }
                                    }
                                }
                                else
                                {
                                    pxx += line;
                                    {
                                        a3 = src[pxx + 3];
                                        r3 = src[pxx + 2];
                                        g3 = src[pxx + 1];
                                        b3 = src[pxx + 0];
                                    }
                                }
                            }
                            else
                            {
                                pxx += 4;
                                if (yy > -1)
                                {
                                    {
                                        a2 = src[pxx + 3];
                                        r2 = src[pxx + 2];
                                        g2 = src[pxx + 1];
                                        b2 = src[pxx + 0];
                                    }
                                    if (yy < minh)
                                    {
                                        pxx += line;
                                        {
                                            a4 = src[pxx + 3];
                                            r4 = src[pxx + 2];
                                            g4 = src[pxx + 1];
                                            b4 = src[pxx + 0];
                                        }
                                    }
                                }
                                else
                                {
                                    pxx += line;
                                    {
                                        a4 = src[pxx + 3];
                                        r4 = src[pxx + 2];
                                        g4 = src[pxx + 1];
                                        b4 = src[pxx + 0];
                                    }
                                }
                            }

                            float bx = 1 - ax,
                                  by = 1 - ay;

                            float alpha = bx*(by*a1 + ay*a3) + ax*(by*a2 + ay*a4);
                            if (alpha > 0)
                            {
                                int bp = p;
                                // As in the unclipped threaded routine, each averaged channel is
                                // converted to a byte before being scaled by add.
                                buffer[bp + 0] += (byte) ((bx*(by*b1*a1 + ay*b3*a3) +
                                                           ax*(by*b2*a2 + ay*b4*a4))/
                                                          alpha)*add;
                                buffer[bp + 1] += (byte) ((bx*(by*g1*a1 + ay*g3*a3) +
                                                           ax*(by*g2*a2 + ay*g4*a4))/
                                                          alpha)*add;
                                buffer[bp + 2] += (byte) ((bx*(by*r1*a1 + ay*r3*a3) +
                                                           ax*(by*r2*a2 + ay*r4*a4))/
                                                          alpha)*add;
                                buffer[bp + 3] += alpha*add;
                                addPixel[p >> 2] += add;
                            }
                        }
                    }
                    else if (x < width && y < height)
                    {
                        // Exact hit read from the same source coordinates.
                        int bp = (int) (pt.X + pt.Y*width) << 2;
                        float alpha = src[bp + 3]*add;
                        if (alpha > 0)
                        {
                            buffer[p + 0] += src[bp + 0]*add;
                            buffer[p + 1] += src[bp + 1]*add;
                            buffer[p + 2] += src[bp + 2]*add;
                            buffer[p + 3] += alpha;
                            addPixel[p >> 2] += add;
                        }
                    }
                }
                ;
            });
        }

        /// <summary>
        /// Threaded nearest-neighbour routine over the clip rectangle, one task per clip row.
        /// </summary>
        private void DrawClippedImageNonInterpolationMT(NBitmap image, PointF point, float add)
        {
            var matrix = gr.Transform;
            matrix.Translate(-point.X, -point.Y);

            // Counted before the tasks run.
            frame += add;

            int width = image.Width,
                height = image.Height,
                line = width << 2;
            var src = image.GetData();

            var clip = gr.Clip;

            Parallel.For(clip.Top, clip.Bottom, y =>
            {
                for (int x = clip.Left; x < clip.Right; x++)
                {
                    PointF pt = matrix.GetPoint(x, y);
                    int p = y*s.Width + x << 2;

                    if (pt.X != x || pt.Y != y)
                    {
                        int xx = Utils.Floor(pt.X),
                            yy = Utils.Floor(pt.Y),
                            pxx = yy*width + xx << 2;

                        // Floored point must lie inside the source image.
                        if (xx > -1 && xx < width && yy > -1 && yy < height)
                        {
                            float aa = src[pxx + 3]*add;
                            if (aa > 0)
                            {
                                buffer[p + 0] += src[pxx + 0]*add;
                                buffer[p + 1] += src[pxx + 1]*add;
                                buffer[p + 2] += src[pxx + 2]*add;
                                buffer[p + 3] += aa;
                                addPixel[p >> 2] += add;
                            }
                        }
                    }
                    else if (x < width && y < height)
                    {
                        // Exact hit at the same integer coordinates.
                        int bp = (int) (pt.X + pt.Y*width) << 2;
                        float alpha = src[bp + 3]*add;
                        if (alpha > 0)
                        {
                            buffer[p + 0] += src[bp + 0]*add;
                            buffer[p + 1] += src[bp + 1]*add;
                            buffer[p + 2] += src[bp + 2]*add;
                            buffer[p + 3] += alpha;
                            addPixel[p >> 2] += add;
                        }
                    }
                }
                ;
            });
        }

        /// <summary>
        /// Direct copy used when the translated transform matches the default matrix: target pixel
        /// (x, y) takes source pixel (x, y) over the overlap of both sizes. Example: a 300x100
        /// image on a 200x200 target copies 200 columns of 100 rows, with sp starting each row 1200
        /// bytes on and tp 800.
        /// </summary>
        private void DrawImageNoneTranslateST(NBitmap image, float add)
        {
            // Counted even where the overlap is empty.
            frame += add;

            int width = image.Width,
                height = image.Height,
                twidth = s.Width,
                theight = s.Height;
            int w = width << 2,
                tw = twidth << 2;
            // Limits copying to the overlap so neither array is indexed past its end.
            int h = Math.Min(height, theight),
                mw = Math.Min(width, twidth);
            var src = image.GetData();

            for (int hh = 0; hh < h; hh++)
            {
                // Row starts are recomputed from each stride, since source and target widths can
                // differ.
                int tp = hh*tw, sp = hh*w;
                for (int ww = 0; ww < mw; ww++)
                {
                    // Transparent source pixels are skipped, so they neither dilute colour nor
                    // count in addPixel.
                    float alpha = src[sp + 3]*add;
                    if (alpha > 0)
                    {
                        buffer[tp + 0] += src[sp + 0]*add;
                        buffer[tp + 1] += src[sp + 1]*add;
                        buffer[tp + 2] += src[sp + 2]*add;
                        buffer[tp + 3] += alpha;
                        addPixel[tp >> 2] += add;
                    }
                    tp += 4;
                    sp += 4;
                }
            }
        }

        /// <summary>
        /// Threaded direct copy; each overlap row is one task writing only its own target row.
        /// </summary>
        private void DrawImageNoneTranslateMT(NBitmap image, float add)
        {
            // Raised before the tasks start.
            frame += add;

            int width = image.Width,
                height = image.Height,
                twidth = s.Width,
                theight = s.Height;
            int baseLine = width << 2,
                line = twidth << 2;
            // Overlap of source and target, as in the single-threaded copy.
            int h = Math.Min(height, theight),
                minWidth = Math.Min(width, twidth);
            var src = image.GetData();

            Parallel.For(0, h, hh =>
            {
                // Each task finds its row start from the row index, so tasks need no shared
                // cursor.
                int tp = hh*line, sp = hh*baseLine;
                for (int ww = 0; ww < minWidth; ww++)
                {
                    float alpha = src[sp + 3]*add;
                    if (alpha > 0)
                    {
                        buffer[tp + 0] += src[sp + 0]*add;
                        buffer[tp + 1] += src[sp + 1]*add;
                        buffer[tp + 2] += src[sp + 2]*add;
                        buffer[tp + 3] += alpha;
                        addPixel[tp >> 2] += add;
                    }
                    tp += 4;
                    sp += 4;
                }
            });
        }

        /// <summary>
        /// Separable blur of a BGRA byte array in place: a vertical pass with sigma hzone writes a
        /// float array, then a horizontal pass with sigma wzone writes back. A zone of 0 replaces
        /// its pass with a copy.
        /// </summary>
        private void GaussianBlur(byte[] data, float wzone, float hzone, int width, int height)
        {
            // temp starts zeroed, so pixels the vertical pass finds fully transparent stay all
            // zero.
            var temp = new float[data.Length];

            float sum = 0,
                  b = 0,
                  r = 0,
                  g = 0,
                  a = 0,
                  distance = 0;
            int kernelsize = 0, p = 0;
            float[] kernel = null;

            if (hzone > 0)
            {
                // The radius is the zone rounded up and kernel holds the weight for each distance
                // 0..radius. Example: hzone 1.5 gives radius 2 and weights about 0.399, 0.319 and
                // 0.164.
                kernelsize = Utils.Ceiling(hzone);
                kernel = new float[kernelsize + 1];

                //calculate the kernel
                for (int i = 0; i <= kernelsize; i++)
                {
                    // The constant factor cancels, since every result is divided by summed
                    // weights.
                    kernel[i] =
                        (float)
                        (1/Math.Sqrt(2*Math.PI)*
                         Math.Exp(-(i*i)/(double) (2 * hzone * hzone)));
                }

                for (int h = 0; h < height; h++)
                {
                    for (int w = 0; w < width; w++)
                    {
                        b = g = r = a = sum = 0;
                        // Taps beyond the top or bottom edge are skipped, and sum counts only
                        // in-range weights, so edge alpha is not pulled toward zero by missing
                        // rows.
                        for (int i = -kernelsize + h; i < h + kernelsize + 1; i++)
                        {
                            if (i <= -1 || i >= height) continue;
                            distance = kernel[Utils.Abs(i - h)];
                            p = i*width + w << 2;
                            // In this pass a gathers channel 0, r channel 1 and g channel 2, each
                            // weighted by alpha times kernel, and b gathers those alpha weights;
                            // the stores below return each result to the channel it came from.
                            float v = data[p + 3]*distance;
                            a += data[p + 0]*v;
                            r += data[p + 1]*v;
                            g += data[p + 2]*v;
                            b += v;
                            sum += distance;
                        }

                        // Colour is the alpha-weighted mean and alpha the kernel-weighted mean of
                        // alpha. Example: taps with alpha 255 and 0 at weights 0.4 and 0.32 give
                        // alpha 255*0.4/0.72, about 142, while colour stays that of the opaque
                        // tap.
                        if (b > 0)
                        {
                            p = h*width + w << 2;
                            temp[p + 0] = Utils.RoundToByte(a/b);
                            temp[p + 1] = Utils.RoundToByte(r/b);
                            temp[p + 2] = Utils.RoundToByte(g/b);
                            temp[p + 3] = Utils.RoundToByte(b/sum);
                        }
                    }
                }
            }
            else
            {
                // No vertical blur: carry the bytes into temp unchanged for the horizontal pass.
                Array.Copy(data, 0, temp, 0, data.Length);
            }

            if (wzone > 0)
            {
                // Horizontal kernel built the same way with sigma wzone.
                kernelsize = Utils.Ceiling(wzone);
                kernel = new float[kernelsize + 1];

                //calculate the kernel
                for (int i = 0; i <= kernelsize; i++)
                {
                    kernel[i] =
                        (float)
                        (1/Math.Sqrt(2*Math.PI)*
                         Math.Exp(-(i*i)/(double)(2 * wzone * wzone)));
                }

                for (int h = 0; h < height; h++)
                {
                    for (int w = 0; w < width; w++)
                    {
                        b = g = r = a = sum = 0;
                        // Same scheme along the row, reading temp; here b, g and r gather channels
                        // 0, 1 and 2 and a the alpha weights.
                        for (int i = -kernelsize + w; i < w + kernelsize + 1; i++)
                        {
                            if (i <= -1 || i >= width) continue;
                            distance = kernel[Utils.Abs(i - w)];
                            p = h*width + i << 2;
                            float v = temp[p + 3]*distance;
                            b += temp[p + 0]*v;
                            g += temp[p + 1]*v;
                            r += temp[p + 2]*v;
                            a += v;
                            sum += distance;
                        }

                        // Pixels whose in-range taps are all transparent are not written and keep
                        // their bytes from before the blur.
                        if (a > 0)
                        {
                            p = h*width + w << 2;
                            data[p + 2] = Utils.RoundToByte(r/a);
                            data[p + 1] = Utils.RoundToByte(g/a);
                            data[p + 0] = Utils.RoundToByte(b/a);
                            data[p + 3] = Utils.RoundToByte(a/sum);
                        }
                    }
                }
            }
            else
            {
                // No horizontal blur: the float results of the vertical pass are cast back to
                // bytes and copied into data.
                var converted = Array.ConvertAll(temp, x => (byte) x);
                Array.Copy(converted, data, data.Length);
            }
        }

        /// <summary>
        /// Threaded GaussianBlur: each pass runs its rows in parallel. In the vertical pass a row
        /// reads data from neighbouring rows but writes only its own row of temp; in the horizontal
        /// pass it reads and writes only its own row, so tasks never share written entries.
        /// </summary>
        private void GaussianBlurMT(byte[] data, float wzone, float hzone, int width, int height)
        {
            var temp = new float[data.Length];

            int kernelsize = 0;
            float[] kernel = null;

            if (hzone > 0)
            {
                // Vertical kernel from hzone, built once before the row tasks and only read by
                // them.
                kernelsize = Utils.Ceiling(hzone);
                kernel = new float[kernelsize + 1];

                //calculate the kernel
                for (int i = 0; i <= kernelsize; i++)
                {
                    kernel[i] =
                        (float)
                        (1/Math.Sqrt(2*Math.PI)*
                         Math.Exp(-(i*i)/(double)(2 * hzone * hzone)));
                }

                int ofs = 0;
                int toh = height;
                // Accumulators are declared inside the lambda so each row task has its own set.
                Action<int> proc = h =>
                {
                    float sum = 0, b = 0, r = 0, g = 0, a = 0;
                    {
                        float distance = 0;
                        int p = 0;
                        for (int w = 0; w < width; w++)
                        {
                            b = g = r = a = sum = 0;
                            for (int i = -kernelsize + h; i < h + kernelsize + 1; i++)
                            {
                                // Skips rows outside the image; sum covers only in-range taps, as
                                // in the single-threaded blur.
                                if (i <= -1 || i >= height) continue;
                                distance = kernel[Utils.Abs(i - h)];
                                p = i*width + w << 2;
                                float v = data[p + 3]*distance;
                                a += data[p + 0]*v;
                                r += data[p + 1]*v;
                                g += data[p + 2]*v;
                                b += v;
                                sum += distance;
                            }

                            // A column window with no alpha leaves this temp pixel at zero.
                            if (b > 0)
                            {
                                p = h*width + w << 2;
                                temp[p + 0] = Utils.RoundToByte(a/b);
                                temp[p + 1] = Utils.RoundToByte(r/b);
                                temp[p + 2] = Utils.RoundToByte(g/b);
                                temp[p + 3] = Utils.RoundToByte(b/sum);
                            }
                        }
                    }
                };

                // One task per row from 0 to height.
                Parallel.For(ofs, toh, proc);
            }
            else
            {
                // Without vertical blur the bytes are copied into temp for the horizontal pass.
                Array.Copy(data, 0, temp, 0, data.Length);
            }

            if (wzone > 0)
            {
                // Horizontal kernel from wzone, built before the tasks start.
                kernelsize = Utils.Ceiling(wzone);
                kernel = new float[kernelsize + 1];

                //calculate the kernel
                for (int i = 0; i <= kernelsize; i++)
                {
                    kernel[i] =
                        (float)
                        (1/Math.Sqrt(2*Math.PI)*
                         Math.Exp(-(i*i)/(double) (2 * wzone * wzone)));
                }

                int ofs = 0;
                int toh = height;
                // Each task blurs one row of temp back into the same row of data, declaring its
                // own accumulators.
                Action<int> proc = h =>
                {
                    float sum = 0, b = 0, r = 0, g = 0, a = 0;
                    float distance = 0;
                    int p = 0;
                    for (int w = 0; w < width; w++)
                    {
                        b = g = r = a = sum = 0;
                        for (int i = -kernelsize + w; i < w + kernelsize + 1; i++)
                        {
                            if (i <= -1 || i >= width) continue;
                            distance = kernel[Utils.Abs(i - w)];
                            p = h*width + i << 2;
                            float v = temp[p + 3]*distance;
                            b += temp[p + 0]*v;
                            g += temp[p + 1]*v;
                            r += temp[p + 2]*v;
                            a += v;
                            sum += distance;
                        }

                        // A row window with no alpha leaves this pixel of data as it was.
                        if (a > 0)
                        {
                            p = h*width + w << 2;
                            data[p + 2] = Utils.RoundToByte(r/a);
                            data[p + 1] = Utils.RoundToByte(g/a);
                            data[p + 0] = Utils.RoundToByte(b/a);
                            data[p + 3] = Utils.RoundToByte(a/sum);
                        }
                    }
                };

                Parallel.For(ofs, toh, proc);
            }
            else
            {
                // Without horizontal blur the vertical result is cast to bytes and copied back
                // into data.
                var converted = Array.ConvertAll(temp, x => (byte) x);
                Array.Copy(converted, data, data.Length);
            }
        }
    }
}
