/*
 * Grows or shrinks the layer's non-transparent area by a number of pixels and paints the result as
 * a coloured mask, drawn either under the original inside the interest rectangle or on its own.
 * ProcessingImage scales the size by the layer's ResolutionRate, so Initialize must run first. It
 * then builds a mask bitmap filled with the chosen colour at alpha 0. InflateImage (positive size)
 * or ReductionImage (otherwise) writes the opacity into the mask's alpha wherever the grown or
 * shrunk area lies. The mask edge may then be Gaussian-blurred before the mask is composited into
 * the input bitmap, which is modified in place and returned.
 */
using System;

using System.Drawing;
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Utils;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using NiVE2.PresetPlugin.Utils;
using NiVE2.PresetPlugin;

namespace NiVE2.PresetPlugin.Effect
{
    public class Inflate : EffectBase
    {
        /// <summary>
        /// Layer stored by Initialize; its ResolutionRate converts size and border blur to pixels.
        /// </summary>
        ILayer l;

        public override string PluginName
        {
            get
            {
                return "膨張";
            }
        }

        public override string Author
        {
            get
            {
                return "Taro Example";
            }
        }

        public override string InfoLink
        {
            get
            {
                return "";
            }
        }

        public override string Description
        {
            get
            {
                return "イメージを指定色で膨張、または収縮します。";
            }
        }

        public override string Category
        {
            get
            {
                return "スタイライズ";
            }
        }

        public override bool IsAudioEffect
        {
            get
            {
                return false;
            }
        }

        public override bool IsVideoEffect
        {
            get
            {
                return true;
            }
        }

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

        /// <summary>
        /// The detection method's selected index, 0 or 1, reaches InflateImage and ReductionImage
        /// as type, and each of those methods maps the two indices to its own pair of algorithms.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]
            {
                new NumberProperty("サイズ", 1, 100, -100),
                new ColorProperty("色", Color.Red),
                new NumberProperty("不透明度", 100, 100, 0),
                new NumberProperty("境界をぼかす", 0, 300, 0),
                new BooleanProperty("範囲のみ表示", false),
                new SelectableProperty("範囲検出方法", 0, new string[] { "透明部分検出", "不透明部分検出" })
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new NumberPropertyEditControl("サイズ",1,NumberPropertyEditControlType.Double),
                new ColorPropertyEditControl("色"),
                new NumberPropertyEditControl("不透明度",1,NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("境界をぼかす",1,NumberPropertyEditControlType.Double),
                new BooleanPropertyEditControl("範囲のみ表示"),
                new SelectablePropertyEditControl("範囲検出方法")
            };
        }

        /// <summary>
        /// The interest area is returned unchanged, so growth is drawn only inside what the host
        /// already supplies, although the searches below read neighbours anywhere in the bitmap.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // Size in pixels, rounded half to even; for example, size 3 at rate 0.5 gives 1.5,
            // which becomes 2.
            int size = Util.RoundToEvenInt32(((NumberProperty)property["サイズ"]).DoubleValue * l.ResolutionRate);
            // Opacity 0–100 as a byte alpha; 50 gives 127.5, which rounds to the even value 128.
            byte a = Util.RoundToEvenByte(((NumberProperty)property["不透明度"]).DoubleValue * 2.55);

            // A zero or negative size is processed only when show-range-only is on. Otherwise, and
            // whenever the alpha works out to 0, the image is returned untouched.
            if (size > 0 || ((BooleanProperty)property["範囲のみ表示"]).Boolean)
            {
                if (a > 0)
                {
                    float borderWeight = (float)(((NumberProperty)property["境界をぼかす"]).DoubleValue * l.ResolutionRate);

                    CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                    NBitmap mask = new NBitmap(image.Width, image.Height);
                    CacheManager.Manager.AddWeakCache(mask, mask.DataSize);
                    
                    // Mask alpha is 0 everywhere, so only pixels the helpers mark with a become
                    // visible, and those already carry the chosen colour.
                    Util.FillRect(mask.GetData(), Color.FromArgb(0, ((ColorProperty)property["色"]).Color).ToArgb(), 0, 0, image.Width, image.Height, image.Width * 4);

                    // ReductionImage receives the magnitude of the size. A size of 0 reaches it
                    // only in show-range-only mode, and then the window is the single pixel
                    // itself.
                    if (size > 0) InflateImage(image, roi, size, ((SelectableProperty)property["範囲検出方法"]).Selected, a, mask.GetData());
                    else ReductionImage(image, roi, -size, ((SelectableProperty)property["範囲検出方法"]).Selected, a, mask.GetData());

                    if (borderWeight > 0)
                    {
                        // Blurs the mask only within the interest rectangle, using the border
                        // value in pixels and channel argument 3, the alpha byte the helpers
                        // write.
                        Blur.ChannelGaussianBlur(mask, roi.Interest, borderWeight, 3, false);
                    }

                    // Draws straight into the input bitmap. Interpolation is off because the mask
                    // and the copy sit at whole-pixel positions.
                    BlendableGraphics g = new BlendableGraphics(image);
                    g.Interpolation = false;
                    g.Clip = roi.Interest;
                    // Show-range-only clears the interest area and draws only the mask there.
                    if (((BooleanProperty)property["範囲のみ表示"]).Boolean)
                    {
                        g.Clear(Color.Transparent);
                        g.DrawImage(mask, PointF.Empty);
                    }
                    else
                    {
                        // Otherwise the interest area of the original is copied first, the mask is
                        // drawn over the image, and the copy is drawn back at the same origin, so
                        // the original ends up on top of the mask. The copy must be taken before
                        // the mask is drawn.
                        CacheManager.Manager.DemandTemporalMemory(roi.InterestHeight * roi.InterestWidth * 4);
                        NBitmap orig = image.Copy(roi.InterestX, roi.InterestY, roi.InterestWidth, roi.InterestHeight);
                        CacheManager.Manager.AddWeakCache(orig, orig.DataSize);
                        g.DrawImage(mask, PointF.Empty);
                        g.DrawImage(orig, new System.Drawing.PointF(roi.InterestX, roi.InterestY));
                        orig.Dispose();
                    }
                    mask.Dispose();
                }
            }
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Marks in the mask's alpha each interest-area pixel that lies within size pixels of a
        /// pixel with non-zero alpha, using a square window of (2·size+1)² pixels (25 for size 2).
        /// Type 0 gathers: each transparent pixel searches its own window and stops at the first
        /// non-zero neighbour, so sources outside the interest area also count. Other types
        /// scatter: each non-zero pixel inside the interest area stamps its whole window, so mask
        /// writes may land outside that area.
        /// </summary>
        private void InflateImage(NBitmap image,Roi roi,int size, int type, byte a, byte[] mask)
        {
            int left = roi.Interest.Left;
            int top = roi.Interest.Top;
            int right = roi.Interest.Right;
            int bottom = roi.Interest.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            // Bytes per row. The image and the mask have the same size, so one index p addresses
            // the same pixel's alpha byte in both.
            int line = imageWidth << 2;
            byte[] ptr = image.GetData();

            if (type == 0)
            {
                if (Parallel.CanMultiThreading)
                {
                    int index1 = top, index2 = bottom;
                    Parallel.For(index1, index2, (h) =>
                    {
                        // p points at byte 3 of pixel (x, h), the byte the searches treat as
                        // alpha.
                        for (int x = left, p = (h * imageWidth + left) * 4 + 3; x < right; x++, p += 4)
                        {
                            // A non-zero pixel is marked directly; only transparent pixels search
                            // their window.
                            if (ptr[p] == 0)
                            {
                                bool flag = false;
                                // p is walked around the window in place: up size rows here, then
                                // left size pixels on each row. It is restored column by column
                                // and row by row before the loop's own p += 4, so the restoring
                                // arithmetic must stay exact even after a break.
                                p -= line * size;
                                int i = -size;
                                for (int y = h - size; i <= size; y++, p += line, i++)
                                {
                                    if (y > -1 && y < imageHeight)
                                    {
                                        // Neighbours outside the bitmap are skipped by the bounds
                                        // checks, so at an edge the window is clipped rather than
                                        // wrapped; the out-of-range values of p are computed but
                                        // never read.
                                        p -= size << 2;
                                        int j = -size;
                                        for (int w = x - size; j <= size; w++, p += 4, j++)
                                        {
                                            if (w > -1 && w < imageWidth)
                                            {
                                                if (ptr[p] != 0)
                                                {
                                                    flag = true;
                                                    break;
                                                }
                                            }
                                        }
                                        // Whether the inner loop ran out or broke, p now sits at
                                        // column x + j, since a break leaves j unincremented, so
                                        // subtracting j·4 returns p to column x.
                                        p -= j << 2;
                                    }
                                    if (flag)
                                        break;
                                }
                                // In the same way, p is at row h + i here, so this returns it to
                                // the centre pixel before the write.
                                p -= line * i;
                                if (flag)
                                    mask[p] = a;
                            }
                            else
                            {
                                mask[p] = a;
                            }
                        }
                    });
                }
                else
                {
                    // The same search run on one thread, with the loop variables renamed: j is the
                    // row offset and w1 the column offset.
                    for (int y = top; y < bottom; y++)
                    {
                        for (int x = left, p = (y * imageWidth + left) * 4 + 3; x < right; x++, p += 4)
                        {
                            if (ptr[p] == 0)
                            {
                                bool flag = false;
                                p -= line * size;
                                int j = -size;
                                for (int i = y - size; j <= size; i++, p += line, j++)
                                {
                                    if (i > -1 && i < imageHeight)
                                    {
                                        p -= size << 2;
                                        int w1 = -size;
                                        for (int x1 = x - size; w1 <= size; x1++, p += 4, w1++)
                                        {
                                            if (x1 > -1 && x1 < imageWidth)
                                            {
                                                if (ptr[p] != 0)
                                                {
                                                    flag = true;
                                                    break;
                                                }
                                            }
                                        }
                                        p -= w1 << 2;
                                    }
                                    if (flag)
                                        break;
                                }
                                p -= line * j;
                                if (flag)
                                    mask[p] = a;
                            }
                            else
                            {
                                mask[p] = a;
                            }
                        }
                    }
                }
            }
            else
            {
                // Scatter path: every pixel within the window of any non-zero source pixel in the
                // interest area gets alpha a.
                if (Parallel.CanMultiThreading)
                {
                    int index1 = top, index2 = bottom;
                    Parallel.For(index1, index2, (h) =>
                    {
                        for (int x = left, p = (h * imageWidth + left) * 4 + 3; x < right; x++, p += 4)
                        {
                            if (ptr[p] != 0)
                            {
                                // p1 is the alpha byte at the start of window row i, and p2 steps
                                // along that row from column x − size. Negative i or x1 give
                                // negative indices, which the bounds checks keep from being used.
                                for (int j = -size, i = h - size, p1 = i * line + 3; j <= size; i++, p1 += line, j++)
                                {
                                    if (i > -1 && i < imageHeight)
                                    {
                                        for (int w1 = -size, x1 = x - size, p2 = p1 + (x1 << 2); w1 <= size; x1++, p2 += 4, w1++)
                                        {
                                            if (x1 > -1 && x1 < imageWidth)
                                            {
                                                mask[p2] = a;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
                else
                {
                    for (int y = top; y < bottom; y++)
                    {
                        for (int x = left, p = (y * imageWidth + left) * 4 + 3; x < right; x++, p += 4)
                        {
                            if (ptr[p] != 0)
                            {
                                for (int j = -size, i = y - size, p1 = i * line + 3; j <= size; i++, p1 += line, j++)
                                {
                                    if (i > -1 && i < imageHeight)
                                    {
                                        for (int w1 = -size, x1 = x - size, p2 = p1 + (x1 << 2); w1 <= size; x1++, p2 += 4, w1++)
                                        {
                                            if (x1 > -1 && x1 < imageWidth)
                                            {
                                                mask[p2] = a;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
            }
        }
        
        /// <summary>
        /// Marks the pixels that survive shrinking by size: a pixel with non-zero alpha keeps mask
        /// alpha a only if no fully transparent pixel lies in its (2·size+1)² window. Here type 1
        /// selects the gather search and other types the scatter, the reverse of InflateImage.
        /// Neighbours outside the bitmap are ignored, so the bitmap border itself does not erode
        /// the shape.
        /// </summary>
        private void ReductionImage(NBitmap image, Roi roi, int size, int type, byte a, byte[] mask)
        {
            int left = roi.Interest.Left;
            int top = roi.Interest.Top;
            int right = roi.Interest.Right;
            int bottom = roi.Interest.Bottom;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            int line = imageWidth << 2;
            byte[] ptr = image.GetData();

            // Gather path: each non-zero pixel in the interest area searches its window and stops
            // at the first transparent neighbour.
            if (type == 1)
            {
                if (Parallel.CanMultiThreading)
                {
                    int index1 = top, index2 = bottom;
                    Parallel.For(index1, index2, (h) =>
                    {
                        for (int x = left, p = (h * imageWidth + left) * 4 + 3; x < right; x++, p += 4)
                        {
                            // Only non-zero pixels can survive; transparent ones leave the mask at
                            // alpha 0.
                            if (ptr[p] != 0)
                            {
                                bool flag = false;
                                p -= line * size;
                                int i = -size;
                                for (int y = h - size; i <= size; y++, p += line, i++)
                                {
                                    if (y > -1 && y < imageHeight)
                                    {
                                        p -= size << 2;
                                        int j = -size;
                                        for (int w = x - size; j <= size; w++, p += 4, j++)
                                        {
                                            if (w > -1 && w < imageWidth)
                                            {
                                                // A single transparent neighbour is enough to drop
                                                // the pixel, so the search stops there.
                                                if (ptr[p] == 0)
                                                {
                                                    flag = true;
                                                    break;
                                                }
                                            }
                                        }
                                        p -= j << 2;
                                    }
                                    if (flag)
                                        break;
                                }
                                p -= line * i;
                                // With size 0 the window is the pixel itself, so every non-zero
                                // pixel in the interest area is kept.
                                if (!flag)
                                    mask[p] = a;
                            }
                        }
                    });
                }
                else
                {
                    for (int y = top; y < bottom; y++)
                    {
                        for (int x = left, p = (y * imageWidth + left) * 4 + 3; x < right; x++, p += 4)
                        {
                            if (ptr[p] != 0)
                            {
                                bool flag = false;
                                p -= line * size;
                                int j = -size;
                                for (int i = y - size; j <= size; i++, p += line, j++)
                                {
                                    if (i > -1 && i < imageHeight)
                                    {
                                        p -= size << 2;
                                        int w1 = -size;
                                        for (int x1 = x - size; w1 <= size; x1++, p += 4, w1++)
                                        {
                                            if (x1 > -1 && x1 < imageWidth)
                                            {
                                                if (ptr[p] == 0)
                                                {
                                                    flag = true;
                                                    break;
                                                }
                                            }
                                        }
                                        p -= w1 << 2;
                                    }
                                    if (flag)
                                        break;
                                }
                                p -= line * j;
                                if (!flag)
                                    mask[p] = a;
                            }
                        }
                    }
                }
            }
            else
            {
                // Scatter path: the whole mask's alpha, including outside the interest area, is
                // first set to a. Then each transparent pixel in the interest area clears its
                // window to 0. The second pass must follow the first, or the fill would overwrite
                // the cleared bytes.
                if (Parallel.CanMultiThreading)
                {
                    Parallel.ForStep4(3, mask.Length, (i) =>
                    {
                        mask[i] = a;
                    });

                    int index1 = top, index2 = bottom;
                    Parallel.For(index1, index2, (h) =>
                    {
                        for (int x = left, p = (h * imageWidth + left) * 4 + 3; x < right; x++, p += 4)
                        {
                            // Only pixels farther than size from every transparent pixel in the
                            // interest area keep a; a transparent pixel also clears itself because
                            // the window includes its centre.
                            if (ptr[p] == 0)
                            {
                                for (int j = -size, i = h - size, p1 = i * line + 3; j <= size; i++, p1 += line, j++)
                                {
                                    if (i > -1 && i < imageHeight)
                                    {
                                        for (int w1 = -size, x1 = x - size, p2 = p1 + (x1 << 2); w1 <= size; x1++, p2 += 4, w1++)
                                        {
                                            if (x1 > -1 && x1 < imageWidth)
                                            {
                                                mask[p2] = 0;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
                else
                {
                    // The same two passes, run in order on one thread: fill every alpha byte with
                    // a, then clear around transparent pixels.
                    for (int i = 3; i < mask.Length; i += 4) mask[i] = a;
                    for (int y = top; y < bottom; y++)
                    {
                        for (int x = left, p = (y * imageWidth + left) * 4 + 3; x < right; x++, p += 4)
                        {
                            if (ptr[p] == 0)
                            {
                                for (int j = -size, i = y - size, p1 = i * line + 3; j <= size; i++, p1 += line, j++)
                                {
                                    if (i > -1 && i < imageHeight)
                                    {
                                        for (int w1 = -size, x1 = x - size, p2 = p1 + (x1 << 2); w1 <= size; x1++, p2 += 4, w1++)
                                        {
                                            if (x1 > -1 && x1 < imageWidth)
                                            {
                                                mask[p2] = 0;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public override void Dispose()
        {
        }
    }
}
