/*
 * Scatters the pixels of a video frame by moving each pixel inside the region of interest to a
 * random nearby position, horizontally, vertically or both. ProcessingImage scales the range by
 * the layer's resolution and seeds a Random from the stored seed, plus the frame time when
 * per-frame randomness is on. It then runs either HorizonalDiffusion and VerticalDiffusion or one
 * of the inline loops of the older algorithm. Both paths write into the byte array from
 * image.GetData, treating it as four bytes per pixel, and use Swap to exchange pixels that stay
 * inside the region. The seed is created in Initialize and persisted through SaveInnerData and
 * LoadInnerData.
 */
using System;
using System.Collections.Generic;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    /// <summary>
    /// Effect plugin whose per-instance state is only the layer and the random seed; property
    /// values arrive with each ProcessingImage call rather than being stored.
    /// </summary>
    [SimulationEffect]
    public class Diffusion : EffectBase
    {
        /// <summary>
        /// Base seed for every Random the effect creates; it is fixed between calls, so the same
        /// frame time and settings draw the same offsets again.
        /// </summary>
        private int seed;
        /// <summary>
        /// Layer passed to Initialize; only its ResolutionRate is read, to scale the range in
        /// ProcessingImage, so Initialize must run before ProcessingImage.
        /// </summary>
        private ILayer lay;
        #region Proparty
        /// <summary>
        /// Fixed metadata reported to the host; none of these values affect processing.
        /// </summary>
        public override string PluginName
        {
            get { return "拡散"; }
        }

        public override string Author
        {
            get { return "sample"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "イメージのピクセルを拡散させます。"; }
        }

        public override string Category
        {
            get { return "スタイライズ"; }
        }

        /// <summary>
        /// Only video is handled; ProcessingAudio below throws NotImplementedException.
        /// </summary>
        public override bool IsAudioEffect
        {
            get { return false; }
        }

        public override bool IsVideoEffect
        {
            get { return true; }
        }

        /// <summary>
        /// The initial seed is this object's hash code, so separate instances can scatter
        /// differently; LoadInnerData can overwrite it.
        /// </summary>
        public override void Initialize(ILayer layer)
        {
            lay = layer;
            seed = GetHashCode();
        }

        /// <summary>
        /// Persists only the seed, boxed as an int, so reloading reproduces the same scatter
        /// pattern; property values are not part of this data.
        /// </summary>
        public override object SaveInnerData()
        {
            return (object)seed;
        }

        /// <summary>
        /// Expects the boxed int written by SaveInnerData; the cast throws InvalidCastException for
        /// any other type and NullReferenceException for null.
        /// </summary>
        public override void LoadInnerData(object data)
        {
            seed = (int)data;
        }

        /// <summary>
        /// The keys given here are the ones ProcessingImage looks up by string, so renaming one
        /// needs the same change there and in GetControl. For the selectable property, index 0 runs
        /// both passes, 1 only the horizontal pass and 2 only the vertical pass.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]
            {
                new NumberProperty("範囲", 10, int.MaxValue, 0),
                new SelectableProperty("粉", 0, new string[]{"両方", "水平", "垂直"}),
                new BooleanProperty("各フレームランダムに拡散", true),
                new BooleanProperty("画面外に拡散", false),
                new BooleanProperty("古いアルゴリズムを使用する", false)
            };
        }

        /// <summary>
        /// One editor per property, matched by the same key strings as GetDefaultProperty.
        /// </summary>
        public override NiVE2.Plugin.Interface.PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new NumberPropertyEditControl("範囲", 1),
                new SelectablePropertyEditControl("粉"),
                new BooleanPropertyEditControl("各フレームランダムに拡散"),
                new BooleanPropertyEditControl("画面外に拡散"),
                new BooleanPropertyEditControl("古いアルゴリズムを使用する")
            };
        }
        #endregion

        /// <summary>
        /// Returns the requested region unchanged; pixels are only written inside roi.Interest,
        /// although the processing can read pixels from elsewhere in the image.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        /// <summary>
        /// Scatters the interest rectangle of image and returns the same image object. Each
        /// property is cast by key, so each key must exist with the type given in
        /// GetDefaultProperty.
        /// </summary>
        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // Range in pixels at the current resolution, truncated toward zero: a range of 10 at
            // ResolutionRate 0.5 gives 5, and at 0.05 gives 0, which leaves the image untouched.
            int z = (int)(((NumberProperty)property["範囲"]).Int32Value * lay.ResolutionRate);
            // A range of zero skips all work and returns image as received.
            if (z > 0)
            {
                Random rand = null;
                // With per-frame randomness the seed also mixes in the hash of the frame time, so
                // each time value draws its own offsets; otherwise every frame replays the same
                // sequence and the scatter stays still.
                if (((BooleanProperty)property["各フレームランダムに拡散"]).Boolean)
                {
                    rand = new Random(seed + time.GetHashCode());
                }
                else
                {
                    rand = new Random(seed);
                }
                // Bounds of the interest rectangle, with right and bottom used as exclusive
                // limits, and the full image size, which bounds every computed target.
                int x = roi.Interest.Left, y = roi.Interest.Top, right = roi.Interest.Right, bottom = roi.Interest.Bottom, width = image.Width, height = image.Height;
                // Pixels are four bytes each in row-major order, so pixel (i, j) starts at byte (j
                // * width + i) << 2; for width 100, pixel (5, 2) starts at 820.
                byte[] data = image.GetData();
                // Default path: the helper methods track how far each pixel has already travelled
                // and cap it at z, which the older loops below do not.
                if (!((BooleanProperty)property["古いアルゴリズムを使用する"]).Boolean)
                {
                    // A Selected value other than 0, 1 or 2 matches no case and leaves the image
                    // unchanged.
                    switch (((SelectableProperty)property["粉"]).Selected)
                    {
                        // The horizontal pass runs first and the vertical pass continues the same
                        // Random, so the vertical offsets depend on how many draws the horizontal
                        // pass consumed.
                        case 0:
                            HorizonalDiffusion(image, roi, rand, z, ((BooleanProperty)property["画面外に拡散"]).Boolean);
                            VerticalDiffusion(image, roi, rand, z, ((BooleanProperty)property["画面外に拡散"]).Boolean);
                            break;
                        case 1:
                            HorizonalDiffusion(image, roi, rand, z, ((BooleanProperty)property["画面外に拡散"]).Boolean);
                            break;
                        case 2:
                            VerticalDiffusion(image, roi, rand, z, ((BooleanProperty)property["画面外に拡散"]).Boolean);
                            break;
                    }
                }
                else
                {
                    // Older algorithm: each pixel independently draws an offset in -z..z - 1
                    // (Random.Next excludes its upper bound) and trades places with the target
                    // without any record of earlier moves, so a pixel swapped forward in the scan
                    // can be moved again when the scan reaches it.
                    switch (((SelectableProperty)property["粉"]).Selected)
                    {
                        case 0://縦横
                            // Targets off the image make the pixel fully transparent zero bytes
                            // instead of being redrawn.
                            if (((BooleanProperty)property["画面外に拡散"]).Boolean)
                            {
                                for (int j = y; j < bottom; j++)
                                {
                                    for (int i = x, dataPos = (j * width + x) << 2; i < right; i++)
                                    {
                                        // Row target is drawn first; when it is off the image the
                                        // column offset is not drawn at all, which shifts the rest
                                        // of the Random sequence.
                                        int dz = j + rand.Next(-z, z);
                                        if (dz < 0 || dz >= height)
                                        {
                                            data[dataPos] = 0;
                                            data[dataPos + 1] = 0;
                                            data[dataPos + 2] = 0;
                                            data[dataPos + 3] = 0;
                                        }
                                        else
                                        {
                                            int dzx = i + rand.Next(-z, z);
                                            if (dzx < 0 || dzx >= width)
                                            {
                                                data[dataPos] = 0;
                                                data[dataPos + 1] = 0;
                                                data[dataPos + 2] = 0;
                                                data[dataPos + 3] = 0;
                                            }
                                            else if (dz != j && dzx != i)
                                            {
                                                // Reached only when both offsets are nonzero, so a
                                                // pixel with a zero offset on either axis stays put.
                                                // A target inside the interest rectangle is swapped
                                                // so its pixel is kept; one outside is only copied
                                                // from, since pixels outside the rectangle are not
                                                // written.
                                                if (dz >= y && dz < bottom && dzx >= x && dzx < right)
                                                {
                                                    Swap(data, dataPos, ((dz * width) + dzx) << 2);
                                                }
                                                else
                                                {
                                                    int dpos = ((dz * width) + dzx) << 2;
                                                    data[dataPos] = data[dpos];
                                                    data[dataPos + 1] = data[dpos + 1];
                                                    data[dataPos + 2] = data[dpos + 2];
                                                    data[dataPos + 3] = data[dpos + 3];
                                                }
                                            }//if (dz != j && dzx != i)
                                        }//else if (dz < 0 || dz >= height)
                                        // Advances to the next pixel's byte offset on every path,
                                        // including those that change nothing.
                                        dataPos += 4;
                                    }
                                }
                            }
                            else
                            {
                                for (int j = y; j < bottom; j++)
                                {
                                    for (int i = x, dataPos = (j * width + x) << 2; i < right; i++)
                                    {
                                        // Redraws until the target row is on the image; because z
                                        // > 0 an offset of 0 is always possible, so a valid draw
                                        // always exists.
                                        int dz = -1;
                                        while (dz < 0 || dz >= height)
                                        {
                                            dz = j + rand.Next(-z, z);
                                        }
                                        int dzx = -1;
                                        while (dzx < 0 || dzx >= width)
                                        {
                                            dzx = i + rand.Next(-z, z);
                                        }
                                        // As above, both offsets must be nonzero before anything
                                        // moves.
                                        if (dz != j && dzx != i)
                                        {
                                            if (dz >= y && dz < bottom && dzx >= x && dzx < right)
                                            {
                                                Swap(data, dataPos, ((dz * width) + dzx) << 2);
                                            }
                                            else
                                            {
                                                int dpos = ((dz * width) + dzx) << 2;
                                                data[dataPos] = data[dpos];
                                                data[dataPos + 1] = data[dpos + 1];
                                                data[dataPos + 2] = data[dpos + 2];
                                                data[dataPos + 3] = data[dpos + 3];
                                            }
                                        }
                                        dataPos += 4;
                                    }
                                }
                            }
                            break;
                        case 1://横
                            if (((BooleanProperty)property["画面外に拡散"]).Boolean)
                            {
                                // Row j is fixed and only the column is scattered, so the target
                                // byte offset stays in the same row.
                                for (int j = roi.Interest.Top; j < bottom; j++)
                                {
                                    for (int i = x, dataPos = (j * width + x) << 2; i < right; i++)
                                    {
                                        // Column target in the same row; off the image the pixel
                                        // is cleared to zero.
                                        int dz = i + rand.Next(-z, z);
                                        if (dz < 0 || dz >= width)
                                        {
                                            data[dataPos] = 0;
                                            data[dataPos + 1] = 0;
                                            data[dataPos + 2] = 0;
                                            data[dataPos + 3] = 0;
                                        }
                                        else if (dz != i)
                                        {
                                            // Swap within the interest columns; otherwise copy
                                            // from the outside column without writing to it.
                                            if (dz >= x && dz < right)
                                            {
                                                Swap(data, dataPos, ((j * width) + dz) << 2);
                                            }
                                            else
                                            {
                                                int dpos = ((j * width) + dz) << 2;
                                                data[dataPos] = data[dpos];
                                                data[dataPos + 1] = data[dpos + 1];
                                                data[dataPos + 2] = data[dpos + 2];
                                                data[dataPos + 3] = data[dpos + 3];
                                            }
                                        }
                                        dataPos += 4;
                                    }
                                }
                            }
                            else
                            {
                                for (int j = roi.Interest.Top; j < bottom; j++)
                                {
                                    for (int i = x, dataPos = (j * width + x) << 2; i < right; i++)
                                    {
                                        // Redraws until the column is on the image; offset 0
                                        // always qualifies, so a valid draw exists.
                                        int dz = -1;
                                        while (dz < 0 || dz >= width)
                                        {
                                            dz = i + rand.Next(-z, z);
                                        }
                                        if (dz != i)
                                        {
                                            if (dz >= x && dz < right)
                                            {
                                                Swap(data, dataPos, ((j * width) + dz) << 2);
                                            }
                                            else
                                            {
                                                int dpos = ((j * width) + dz) << 2;
                                                data[dataPos] = data[dpos];
                                                data[dataPos + 1] = data[dpos + 1];
                                                data[dataPos + 2] = data[dpos + 2];
                                                data[dataPos + 3] = data[dpos + 3];
                                            }
                                        }
                                        dataPos += 4;
                                    }
                                }
                            }
                            break;
                        case 2://縦
                            if (((BooleanProperty)property["画面外に拡散"]).Boolean)
                            {
                                // Same as the horizontal case with rows and columns exchanged:
                                // column i stays fixed and the row target is tested against the
                                // image height and the interest rows y to bottom.
                                for (int j = roi.Interest.Top; j < bottom; j++)
                                {
                                    for (int i = x, dataPos = (j * width + x) << 2; i < right; i++)
                                    {
                                        int dz = j + rand.Next(-z, z);
                                        if (dz < 0 || dz >= height)
                                        {
                                            data[dataPos] = 0;
                                            data[dataPos + 1] = 0;
                                            data[dataPos + 2] = 0;
                                            data[dataPos + 3] = 0;
                                        }
                                        else if (dz != j)
                                        {
                                            if (dz >= y && dz < bottom)
                                            {
                                                Swap(data, dataPos, ((dz * width) + i) << 2);
                                            }
                                            else
                                            {
                                                int dpos = ((dz * width) + i) << 2;
                                                data[dataPos] = data[dpos];
                                                data[dataPos + 1] = data[dpos + 1];
                                                data[dataPos + 2] = data[dpos + 2];
                                                data[dataPos + 3] = data[dpos + 3];
                                            }
                                        }
                                        dataPos += 4;
                                    }
                                }
                            }
                            else
                            {
                                for (int j = roi.Interest.Top; j < bottom; j++)
                                {
                                    for (int i = x, dataPos = (j * width + x) << 2; i < right; i++)
                                    {
                                        // Redraws until the target row is inside the image.
                                        int dz = -1;
                                        while (dz < 0 || dz >= height)
                                        {
                                            dz = j + rand.Next(-z, z);
                                        }
                                        if (dz != j)
                                        {
                                            if (dz >= y && dz < bottom)
                                            {
                                                Swap(data, dataPos, ((dz * width) + i) << 2);
                                            }
                                            else
                                            {
                                                int dpos = ((dz * width) + i) << 2;
                                                data[dataPos] = data[dpos];
                                                data[dataPos + 1] = data[dpos + 1];
                                                data[dataPos + 2] = data[dpos + 2];
                                                data[dataPos + 3] = data[dpos + 3];
                                            }
                                        }
                                        dataPos += 4;
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            // Returned whether or not anything changed; the caller receives the same NBitmap
            // instance it passed in.
            return image;
        }

        /// <summary>
        /// Scatters each row of the interest rectangle horizontally, keeping each pixel's travel
        /// within zone columns. offsets[p] holds how far the pixel now at column p has travelled
        /// from its original column, positive meaning right; each draw is limited so both pixels of
        /// a swap stay within zone. Draws happen row by row in scan order, so the result is fixed
        /// by the state of r on entry.
        /// </summary>
        private static void HorizonalDiffusion(NBitmap image, Roi roi, Random r, int zone, bool outOfWindow)
        {
            int x = roi.Interest.Left, y = roi.Interest.Top, right = roi.Interest.Right, bottom = roi.Interest.Bottom, width = image.Width, height = image.Height;
            byte[] data = image.GetData();
            // Requests memory from the cache manager before allocating the per-row offsets array,
            // which is then registered as a weak cache entry with its byte size.
            CacheManager.Manager.DemandTemporalMemory(width * 4);
            int[] offsets = new int[width];
            CacheManager.Manager.AddWeakCache(offsets, offsets.Length * 4);
            if (outOfWindow)
            {
                // Extra bytes for this branch: 4 per column for sortToPoint and 4 per column for
                // the cache row, plus 8 bytes for each of 2 * zone + 1 dictionary entries,
                // matching the dictionary's initial capacity.
                CacheManager.Manager.DemandTemporalMemory(width * 8 + (zone + zone + 1) * 8);
                // sortToPoint[p] names the source column whose original pixel ends up at column p;
                // a value outside 0..width - 1 makes column p transparent.
                int[] sortToPoint = new int[width];
                // Holds one finished row before it is copied back, so the row in data stays in its
                // original state while all moves are planned.
                byte[] cache = new byte[width * 4];
                // Maps an off-image column to the in-image column last sent there, letting a later
                // draw to the same off-image column take that column as its source instead of a
                // transparent pixel.
                Dictionary<int, int> pointToSort = new Dictionary<int, int>(zone + zone + 1);
                CacheManager.Manager.AddWeakCache(sortToPoint, sortToPoint.Length * 4);
                CacheManager.Manager.AddWeakCache(cache, cache.Length);
                CacheManager.Manager.AddWeakCache(pointToSort, (zone + zone + 1) * 8);
                for (int iy = roi.Interest.Top; iy < bottom; iy++)
                {
                    // Reset per row so no pixel has moved and every column is its own source; this
                    // covers the whole width because targets may lie outside the interest columns.
                    for (int ix = 0; ix < width; ix++)
                    {
                        offsets[ix] = 0;
                        sortToPoint[ix] = ix;
                    }
                    pointToSort.Clear();
                    for (int ix = x, dataPos = ((iy * width) + x) << 2; ix < right; ix++)
                    {
                        int dx = 0;
                        while (true)
                        {
                            // Relative offset in -zone - o..zone - o - 1 where o is offsets[ix],
                            // so the pixel's total travel o + dx stays within -zone..zone - 1.
                            // Example: zone 3 and o = 2 give a draw in -5..0 and a total travel of
                            // -3..2.
                            dx = r.Next(-zone - offsets[ix], zone - offsets[ix]);
                            if (Util.Abs(offsets[ix] + dx) <= zone)
                            {
                                dx += ix;
                                // An off-image target is accepted outright; an in-image target
                                // also needs the pixel there to remain within zone after moving
                                // back by the same distance.
                                if (dx < 0 || dx >= width || Util.Abs(offsets[dx] - (dx - ix)) <= zone)
                                {
                                    break;
                                }
                            }
                        }
                        // Pixel sent off the image has no in-image partner, so only this column's
                        // entries change. If the same off-image column was used before, this
                        // column takes the recorded column as its source and becomes the new
                        // record; otherwise its source is the off-image column itself, which later
                        // yields a transparent pixel.
                        if (dx < 0 || dx >= width)
                        {
                            offsets[ix] -= (dx - ix);
                            if (pointToSort.ContainsKey(dx))
                            {
                                sortToPoint[ix] = pointToSort[dx];
                                pointToSort[dx] = ix;
                            }
                            else
                            {
                                sortToPoint[ix] = dx;
                                pointToSort.Add(dx, ix);
                            }
                        }
                        else
                        {
                            // In-image target: the move is added to this pixel's travel and
                            // subtracted from the partner's, then travel values and sources are
                            // swapped so each entry follows its pixel. Example: zone 2, both
                            // offsets 0, ix 5 and dx 6 leave offsets[5] = -1 and offsets[6] = 1,
                            // with sources 6 and 5.
                            offsets[ix] += (dx - ix);
                            offsets[dx] -= (dx - ix);
                            int buf = offsets[ix];
                            offsets[ix] = offsets[dx];
                            offsets[dx] = buf;
                            buf = sortToPoint[ix];
                            sortToPoint[ix] = sortToPoint[dx];
                            sortToPoint[dx] = buf;
                        }
                        dataPos += 4;
                    }
                    // Builds the whole row from the original pixels of row iy using the planned
                    // sources, with zero bytes for sources off the image; only the interest
                    // columns, starting at byte x << 2 of the cache, are then copied back.
                    for (int k = 0, cachePos = 0; k < sortToPoint.Length; k++)
                    {
                        if (sortToPoint[k] > -1 && sortToPoint[k] < width)
                        {
                            int cpos = ((iy * width) + sortToPoint[k]) << 2;
                            cache[cachePos] = data[cpos];
                            cache[cachePos + 1] = data[cpos + 1];
                            cache[cachePos + 2] = data[cpos + 2];
                            cache[cachePos + 3] = data[cpos + 3];
                        }
                        else
                        {
                            cache[cachePos] = 0;
                            cache[cachePos + 1] = 0;
                            cache[cachePos + 2] = 0;
                            cache[cachePos + 3] = 0;
                        }
                        cachePos += 4;
                    }
                    //オーバーして移動した分はCopyしない
                    Buffer.BlockCopy(cache, x << 2, data, ((iy * width) + x) << 2, roi.InterestWidth << 2);
                }// for (int iy = roi.Interest.Top; iy < bottom; iy++)
            }
            else
            {
                // Without off-image targets, pixels are moved directly in data under the same
                // travel limit, and targets are redrawn until they lie on the image.
                for (int iy = roi.Interest.Top; iy < bottom; iy++)
                {
                    Array.Clear(offsets, 0, offsets.Length);
                    for (int ix = x, dataPos = ((iy * width) + x) << 2; ix < right; ix++)
                    {
                        int dx = 0;
                        do
                        {
                            // Redraws until the target column is on the image and both this pixel
                            // and the one at dx would stay within zone of their original columns.
                            dx = ix + r.Next(-zone - offsets[ix], zone - offsets[ix]);
                        } while (dx < 0 || dx >= width || Util.Abs(offsets[ix] + (dx - ix)) > zone || Util.Abs(offsets[dx] - (dx - ix)) > zone);
                        // A zero move changes nothing. Targets inside the interest columns are
                        // swapped; outside ones are only copied from, yet their travel entry is
                        // still updated as for a swap.
                        if (dx != ix)
                        {
                            if (dx >= x && dx < right)
                            {
                                Swap(data, dataPos, ((iy * width) + dx) << 2);
                            }
                            else
                            {
                                int npos = ((iy * width) + dx) << 2;
                                data[dataPos] = data[npos];
                                data[dataPos + 1] = data[npos + 1];
                                data[dataPos + 2] = data[npos + 2];
                                data[dataPos + 3] = data[npos + 3];
                            }
                            // Same bookkeeping as the other branch: after the exchange of travel
                            // values, offsets[dx] holds the moved pixel's travel.
                            offsets[ix] += (dx - ix);
                            offsets[dx] -= (dx - ix);
                            int buf = offsets[ix];
                            offsets[ix] = offsets[dx];
                            offsets[dx] = buf;
                        }
                        dataPos += 4;
                    }
                }
            }
        }


        /// <summary>
        /// Column-wise counterpart of HorizonalDiffusion: each column of the interest rectangle is
        /// scattered along its rows, with offsets, sortToPoint and cache sized by height instead of
        /// width. One row down is widthx4 bytes, so dataPos steps by that amount.
        /// </summary>
        private static void VerticalDiffusion(NBitmap image, Roi roi, Random r, int zone, bool outOfWindow)
        {
            int x = roi.Interest.Left, y = roi.Interest.Top, right = roi.Interest.Right, bottom = roi.Interest.Bottom, width = image.Width, height = image.Height, widthx4 = width << 2;
            byte[] data = image.GetData();
            CacheManager.Manager.DemandTemporalMemory(height * 4);
            int[] offsets = new int[height];
            CacheManager.Manager.AddWeakCache(offsets, offsets.Length * 4);
            if (outOfWindow)
            {
                // Same memory estimate as the horizontal pass, counted per row instead of per
                // column.
                CacheManager.Manager.DemandTemporalMemory(height * 8 + (zone + zone + 1) * 8);
                int[] sortToPoint = new int[height];
                byte[] cache = new byte[height * 4];
                Dictionary<int, int> pointToSort = new Dictionary<int, int>(zone + zone + 1);
                CacheManager.Manager.AddWeakCache(sortToPoint, sortToPoint.Length * 4);
                CacheManager.Manager.AddWeakCache(cache, cache.Length);
                CacheManager.Manager.AddWeakCache(pointToSort, (zone + zone + 1) * 8);
                // Columns are processed one at a time, so the random draws run column by column,
                // unlike the row order of the horizontal pass.
                for (int ix = x; ix < right; ix++)
                {
                    for (int iy = 0; iy < height; iy++)
                    {
                        offsets[iy] = 0;
                        sortToPoint[iy] = iy;
                    }
                    pointToSort.Clear();
                    for (int iy = y, dataPos = ((iy * width) + ix) << 2; iy < bottom; iy++)
                    {
                        int dy = 0;
                        while (true)
                        {
                            // Same draw rule as the horizontal pass: total travel stays within
                            // -zone..zone - 1 and an in-image partner must also stay within zone.
                            dy = r.Next(-zone - offsets[iy], zone - offsets[iy]);
                            if (Util.Abs(offsets[iy] + dy) <= zone)
                            {
                                dy += iy;
                                if (dy < 0 || dy >= height || Util.Abs(offsets[dy] - (dy - iy)) <= zone)
                                {
                                    break;
                                }
                            }
                        }
                        // Off-image row: same chaining through pointToSort as in the horizontal
                        // pass.
                        if (dy < 0 || dy >= height)
                        {
                            offsets[iy] -= (dy - iy);
                            if (pointToSort.ContainsKey(dy))
                            {
                                sortToPoint[iy] = pointToSort[dy];
                                pointToSort[dy] = iy;
                            }
                            else
                            {
                                sortToPoint[iy] = dy;
                                pointToSort.Add(dy, iy);
                            }
                        }
                        else
                        {
                            offsets[iy] += (dy - iy);
                            offsets[dy] -= (dy - iy);
                            int buf = offsets[iy];
                            offsets[iy] = offsets[dy];
                            offsets[dy] = buf;
                            buf = sortToPoint[iy];
                            sortToPoint[iy] = sortToPoint[dy];
                            sortToPoint[dy] = buf;
                        }
                        dataPos += widthx4;
                    }
                    // Assembles the column from the original pixels of column ix, top to bottom;
                    // only rows y to bottom are then written back one pixel at a time, since a
                    // column is not contiguous in data and cannot be block-copied.
                    for (int k = 0, cachePos = 0; k < sortToPoint.Length; k++)
                    {
                        if (sortToPoint[k] > -1 && sortToPoint[k] < height)
                        {
                            int cpos = ((sortToPoint[k] * width) + ix) << 2;
                            cache[cachePos] = data[cpos];
                            cache[cachePos + 1] = data[cpos + 1];
                            cache[cachePos + 2] = data[cpos + 2];
                            cache[cachePos + 3] = data[cpos + 3];
                        }
                        else
                        {
                            cache[cachePos] = 0;
                            cache[cachePos + 1] = 0;
                            cache[cachePos + 2] = 0;
                            cache[cachePos + 3] = 0;
                        }
                        cachePos += 4;
                    }
                    //オーバーして移動した分はCopyしない
                    for (int iy = y, cachePos = y << 2, dataPos = ((y * width) + ix) << 2; iy < bottom; iy++)
                    {
                        data[dataPos] = cache[cachePos];
                        data[dataPos + 1] = cache[cachePos + 1];
                        data[dataPos + 2] = cache[cachePos + 2];
                        data[dataPos + 3] = cache[cachePos + 3];
                        cachePos += 4;
                        dataPos += widthx4;
                    }
                }// for (int ix = x; ix < right; ix++)
            }
            else
            {
                // Direct path: same as the horizontal direct branch with rows and columns
                // exchanged.
                for (int ix = x; ix < right; ix++)
                {
                    Array.Clear(offsets, 0, offsets.Length);
                    for (int iy = y, dataPos = ((iy * width) + ix) << 2; iy < bottom; iy++)
                    {
                        int dy = 0;
                        do
                        {
                            // Redraws until the target row is on the image and both pixels would
                            // stay within zone.
                            dy = iy + r.Next(-zone - offsets[iy], zone - offsets[iy]);
                        } while (dy < 0 || dy >= height || Util.Abs(offsets[iy] + (dy - iy)) > zone || Util.Abs(offsets[dy] - (dy - iy)) > zone);
                        if (dy != iy)
                        {
                            // Rows inside y..bottom are swapped; rows outside are only read.
                            if (dy >= y && dy < bottom)
                            {
                                Swap(data, dataPos, ((dy * width) + ix) << 2);
                            }
                            else
                            {
                                int npos = ((dy * width) + ix) << 2;
                                data[dataPos] = data[npos];
                                data[dataPos + 1] = data[npos + 1];
                                data[dataPos + 2] = data[npos + 2];
                                data[dataPos + 3] = data[npos + 3];
                            }
                            offsets[iy] += (dy - iy);
                            offsets[dy] -= (dy - iy);
                            int buf = offsets[iy];
                            offsets[iy] = offsets[dy];
                            offsets[dy] = buf;
                        }
                        dataPos += widthx4;
                    }
                }
            }
        }

        /// <summary>
        /// Exchanges the four bytes of the pixel at byte offset pos with those at dpos; both must
        /// be pixel starts with four bytes left in data, and equal offsets leave data unchanged.
        /// </summary>
        private static void Swap(byte[] data, int pos, int dpos)
        {
            byte b = data[pos];
            data[pos] = data[dpos];
            data[dpos] = b;

            pos++;
            dpos++;
            b = data[pos];
            data[pos] = data[dpos];
            data[dpos] = b;

            pos++;
            dpos++;
            b = data[pos];
            data[pos] = data[dpos];
            data[dpos] = b;

            pos++;
            dpos++;
            b = data[pos];
            data[pos] = data[dpos];
            data[dpos] = b;
        }

        /// <summary>
        /// Throws NotImplementedException; IsAudioEffect reports false.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public override void Dispose()
        {
        }
    }
}
