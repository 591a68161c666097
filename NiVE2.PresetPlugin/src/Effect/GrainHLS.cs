/*
 * Adds random grain to each pixel in the region of interest by shifting its hue, lightness and
 * saturation, then blends the shifted color back over the pixel at the chosen opacity. Initialize
 * takes a seed from the instance hash, and SaveInnerData and LoadInnerData store and restore it,
 * so a reloaded effect produces the same noise. When the per-frame flag is set, the seed is
 * combined with the frame time's hash, which gives each frame different grain. When the flag is
 * clear, every frame gets the same pattern. The property keys set up in GetDefaultProperty must
 * match the names read in ProcessingImage.
 */
using System;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Controls;
using NiVE2.Utils;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect {
    [SimulationEffect]
    public class GrainHLS : EffectBase {
        /// <summary>
        /// The seed is set in Initialize and replaced by LoadInnerData, and SaveInnerData returns
        /// it boxed as an int.
        /// </summary>
        private int seed;

        public override string PluginName {
            get { return "グレイン(HLS)" ; }
        }

        public override string Author {
            get { return "Sample Author"; }
        }

        public override string InfoLink {
            get { return ""; }
        }

        public override string Description {
            get { return "イメージにHLS色空間を用いて砂粒状のノイズを乗せます。"; }
        }

        public override string Category {
            get { return "ノイズ"; }
        }

        public override bool IsAudioEffect {
            get { return false; }
        }

        public override bool IsVideoEffect {
            get { return true; }
        }

        public override void Initialize(ILayer layer) {
            seed = GetHashCode();
        }

        public override object SaveInnerData() {
            return seed;
        }

        public override void LoadInnerData(object data) {
            // The cast needs data to be a boxed int, which is what SaveInnerData returns; any
            // other type throws an InvalidCastException.
            seed = (int)data;
        }

        public override PropertyBase[] GetDefaultProperty() {
            return new PropertyBase[] {
                new NumberProperty("色相", 0, float.MaxValue, 0),
                new NumberProperty("明度", 0, float.MaxValue, 0),
                new NumberProperty("彩度", 0, float.MaxValue, 0),
                new NumberProperty("不透明度", 100, 100, 0),
                new BooleanProperty("各フレームランダムにノイズを乗せる", true)
            };
        }

        public override PropertyEditControlBase[] GetControl() {
            return new PropertyEditControlBase[] { 
                new NumberPropertyEditControl("色相", 1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("明度", 1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("彩度", 1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("不透明度", 1, NumberPropertyEditControlType.Double),
                new BooleanPropertyEditControl("各フレームランダムにノイズを乗せる")
            };
        }

        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time) {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time) {
            // Turns the percentage-style inputs into working units, so a hue of 100 becomes 360
            // degrees and a lightness or saturation of 100 becomes 1.0. Each one scales a centered
            // random offset (NextDouble minus 0.5).
            double h = ((NumberProperty)property["色相"]).DoubleValue * 3.6,
                l = ((NumberProperty)property["明度"]).DoubleValue * 0.01,
                s = ((NumberProperty)property["彩度"]).DoubleValue * 0.01;
            // Maps the 0–100 opacity onto a byte, so 100 becomes 255.
            byte opacity = Util.RoundToEvenByte(((NumberProperty)property["不透明度"]).DoubleValue * 2.55);
            if(opacity > 0) {
                // The pixel loop is skipped when all three amounts are zero or below, and the
                // image is left untouched.
                if((h > 0.0) || (l > 0.0) || (s > 0.0)) {
                    int interestLeft = roi.Interest.Left,
                        interestTop = roi.Interest.Top,
                        interestRight = roi.Interest.Right,
                        interestBottom = roi.Interest.Bottom;
                    int imageWidth = image.Width;
                    byte[] imageData = image.GetData();
                    XorShift random = null;
                    if(((BooleanProperty)property["各フレームランダムにノイズを乗せる"]).Boolean) {
                        // A new generator is built on every call, so the noise depends only on the
                        // seed and the frame time, and the same frame renders the same way again.
                        random = new XorShift(seed + time.GetHashCode());
                    }
                    else {
                        // With the same seed on every frame, the grain stays fixed from frame to
                        // frame.
                        random = new XorShift(seed);
                    }

                    for(int y = interestTop; y < interestBottom; y++) {
                        int x = interestLeft,
                            index = (y * imageWidth + interestLeft) * 4;
                        while(x < interestRight) {
                            // The color is built from the bytes at offsets 2, 1 and 0, and
                            // Blend.Normal writes back at the same index.
                            HLS hls = new HLS(imageData[index + 2], imageData[index + 1], imageData[index + 0]);
                            // The three NextDouble calls per pixel run in a fixed order that pairs
                            // each random value with a channel, so reordering them changes the
                            // pattern for a saved seed. In C#, % keeps the sign of its left
                            // operand, so 10 plus an offset of -30 gives -20.
                            hls.H = (float)((hls.H + ((random.NextDouble() - 0.5) * h)) % 360.0);
                            // No clamping happens here; the adjusted L and S go to ToRgb as they
                            // are.
                            hls.L += (float)((random.NextDouble() - 0.5) * l);
                            hls.S += (float)((random.NextDouble() - 0.5) * s);
                            Color color = hls.ToRgb();
                            Blend.Normal(imageData, color.R, color.G, color.B, opacity, index);

                            x++;
                            index += 4;
                        }
                    }
                }
            }
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time) {
            // Audio is not handled, since IsAudioEffect is false.
            throw new NotImplementedException();
        }

        public override void Dispose() { }
    }
}
