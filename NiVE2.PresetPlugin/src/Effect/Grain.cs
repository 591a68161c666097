/*
 * Randomly replaces or blends pixels inside the region of interest of a video frame with random
 * grey or colour values. A seed taken in Initialize is returned by SaveInnerData and restored by
 * LoadInnerData, so a reloaded effect starts from the same seed. ProcessingImage reads an amount,
 * an opacity and two switches from the property dictionary. It seeds a generator from the stored
 * seed, adding the frame time when per-frame randomness is on, and walks the region row by row.
 * The keys in GetDefaultProperty, GetControl and the lookups in ProcessingImage must match.
 */
using System;
using NiVE2.Drawing;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    [SimulationEffect]
    public class Grain:EffectBase
    {
        /// <summary>
        /// Seed for the noise generator; it stays zero until Initialize or LoadInnerData sets it,
        /// and it is the only state kept between calls.
        /// </summary>
        int seed = 0;

        public override string PluginName
        {
            get { return "グレイン"; }
        }

        public override string Author
        {
            get { return "Sample Author"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "イメージに砂粒状のノイズを乗せます。"; }
        }

        public override string Category
        {
            get { return "ノイズ"; }
        }

        public override bool IsAudioEffect
        {
            get { return false; }
        }

        public override bool IsVideoEffect
        {
            get { return true; }
        }

        public override void Initialize(ILayer layer)
        {
            // Takes the effect object's own hash code as the seed; the layer argument is not used.
            seed = GetHashCode();
        }

        public override object SaveInnerData()
        {
            return seed;
        }

        public override void LoadInnerData(object data)
        {
            // Expects the boxed int that SaveInnerData returns; any other object makes the
            // unboxing cast throw.
            seed = (int)data;
        }

        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]
                   {
                       new NumberProperty("ノイズ量", 10.0, 100.0, 0.0),
                       new NumberProperty("不透明度", 100.0, 100.0, 0.0),
                       new BooleanProperty("カラーノイズを使用する", true),
                       new BooleanProperty("各フレームランダムにノイズを乗せる", true),
                   };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
                   {
                       new NumberPropertyEditControl("ノイズ量", 1.0, NumberPropertyEditControlType.Double),
                       new NumberPropertyEditControl("不透明度", 1.0, NumberPropertyEditControlType.Double),
                       new BooleanPropertyEditControl("カラーノイズを使用する"),
                       new BooleanPropertyEditControl("各フレームランダムにノイズを乗せる"),
                   };
        }

        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            // Returned unchanged because each output pixel depends only on the same input pixel.
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // Converts percent to a fraction, so the default 10 gives 0.1. A pixel is changed only
            // when the next random double is no greater than this, about one pixel in ten if those
            // doubles spread evenly over 0 to 1.
            double volume = ((NumberProperty)property["ノイズ量"]).DoubleValue*0.01;
            // Converts percent to the byte range: 100 gives 255.0 and 50 gives 127.5 before
            // rounding.
            byte opacity = Util.RoundToEvenByte(((NumberProperty)property["不透明度"]).DoubleValue*2.55);
            // With either value at zero, no generator is created and the image comes back
            // untouched.
            if(volume > 0 && opacity > 0) {
                int left, top, right, bottom;
                {
                    left = roi.Interest.Left;
                    top = roi.Interest.Top;
                    right = roi.Interest.Right;
                    bottom = roi.Interest.Bottom;
                }
                int width = image.Width;
                byte[] data = image.GetData();
                XorShift xrs = null;
                if(((BooleanProperty)property["各フレームランダムにノイズを乗せる"]).Boolean) {
                    // Adding the time's hash gives each frame its own pattern, and an int overflow
                    // in the sum wraps in the default unchecked context. In the other branch the
                    // generator is seeded identically on every call.
                    xrs = new XorShift(seed + time.GetHashCode());
                } else {
                    xrs = new XorShift(seed);
                }
                // Below full opacity the noise is mixed into the existing pixel through
                // Blend.Normal. At 255 the bytes are written directly and alpha is forced to 255.
                if(opacity < 255) {
                    if(((BooleanProperty)property["カラーノイズを使用する"]).Boolean) {
                        for(int y = top; y < bottom; y++) {
                            // Each pixel is four bytes in rows of width pixels, so i starts at the
                            // region's left edge in row y: width 100, y 2 and left 5 give (200 +
                            // 5) * 4 = 820. Right and bottom are exclusive.
                            for(int x = left, i = (y*width + left)*4; x < right; x++, i += 4) {
                                if(volume >= xrs.NextDouble()) {
                                    // Each hit pixel draws NextDouble and then three more values,
                                    // one per channel. Reordering these draws changes the pattern
                                    // a saved seed reproduces.
                                    Blend.Normal(data, (byte)xrs.Next(), (byte)xrs.Next(), (byte)xrs.Next(), opacity, i);
                                }
                            }
                        }
                    } else {
                        for(int y = top; y < bottom; y++) {
                            for(int x = left, i = (y*width + left)*4; x < right; x++, i += 4) {
                                if(volume >= xrs.NextDouble()) {
                                    // One draw is shared by all three channels, which yields a
                                    // grey value.
                                    byte c = (byte)xrs.Next();
                                    Blend.Normal(data, c, c, c, opacity, i);
                                }
                            }
                        }
                    }
                } else {
                    if(((BooleanProperty)property["カラーノイズを使用する"]).Boolean) {
                        for(int y = top; y < bottom; y++) {
                            for(int x = left, i = (y*width + left)*4; x < right; x++, i += 4) {
                                if(volume >= xrs.NextDouble()) {
                                    data[i] = (byte)xrs.Next();
                                    data[i + 1] = (byte)xrs.Next();
                                    data[i + 2] = (byte)xrs.Next();
                                    data[i + 3] = 255;
                                }
                            }
                        }
                    } else {
                        for(int y = top; y < bottom; y++) {
                            for(int x = left, i = (y*width + left)*4; x < right; x++, i += 4) {
                                if(volume >= xrs.NextDouble()) {
                                    byte c = (byte)xrs.Next();
                                    data[i] = c;
                                    data[i + 1] = c;
                                    data[i + 2] = c;
                                    data[i + 3] = 255;
                                }
                            }
                        }
                    }
                }
            }
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            // Only video is handled, matching IsAudioEffect returning false.
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
            
        }
    }
}
