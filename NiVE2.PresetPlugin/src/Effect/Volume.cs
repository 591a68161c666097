/*
 * Scales the two channels of interleaved 16-bit stereo audio by separate percentages and clamps
 * each result to the 16-bit range. Initialize stores the layer, and ProcessingAudio later needs it
 * for the frame rate, so Initialize must run first. ProcessingAudio receives one property set per
 * video frame and walks the buffer sample by sample. It moves to the next set each time one
 * frame's worth of sample time has passed. The last set stays in force once the array runs out.
 */
namespace NiVE2.PresetPlugin.Effect
{
    using System;
    using NiVE2.Drawing;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Controls;
    using NiVE2.Plugin.Property;
    using NiVE2.Utils;

    public class Volume : EffectBase
    {
        public override string PluginName
        {
            get { return "ボリューム"; }
        }

        public override string Author
        {
            get { return "Kazu"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "オーディオのボリュームを変更します。"; }
        }

        public override string Category
        {
            get { return "オーディオ"; }
        }

        public override bool IsAudioEffect
        {
            get { return true; }
        }

        public override bool IsVideoEffect
        {
            get { return false; }
        }

        /// <summary>
        /// Layer handed in by Initialize; ProcessingAudio reads it for the composition frame rate.
        /// </summary>
        private ILayer layer;

        public override void Initialize(ILayer layer)
        {
            this.layer = layer;
        }

        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }

        /// <summary>
        /// Right and left gain in percent, default 100. The names must match the controls and the
        /// keys read in ProcessingAudio.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]{
                new NumberProperty("右", 100, 300, 0),
                new NumberProperty("左", 100, 300, 0)
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]{
                new NumberPropertyEditControl("右", 1d, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("左", 1d, NumberPropertyEditControlType.Double)
            };
        }

        public override NiVE2.Drawing.Roi CheckRoi(NiVE2.Drawing.Roi roi, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        /// <summary>
        /// Audio-only effect: images pass through unchanged.
        /// </summary>
        public override NiVE2.Drawing.NBitmap ProcessingImage(NiVE2.Drawing.NBitmap image, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, NiVE2.Drawing.Roi roi, double time)
        {
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            float amp_right;
            float amp_left;
            
            // Gains for the first frame come from property[0], and the percent is turned into a
            // factor, so 150 becomes 1.5.
            amp_right = ((NumberProperty)property[0]["右"]).SingleValue * 0.01f;
            amp_left = ((NumberProperty)property[0]["左"]).SingleValue * 0.01f;

            // Durations of one sample and of one video frame, in seconds. For example, at 48000 Hz
            // and 30 fps one frame lasts 1600 samples.
            double samplePerSec = 1.0 / ReferenceData.WaveFormat.nSamplesPerSec;
            double framePerSec = 1.0 / layer.CompositionSetting.FrameRate;

            // prevTime is the sample time elapsed since the last switch, and pi is the index of
            // the next property set to load.
            double prevTime = 0;
            int i = 0;

            int pi = 1;

            while (i < audio.Length)
            {
                // Once a frame's duration has built up, it is subtracted (the remainder is kept)
                // and the next frame's gains are loaded. At 48000 Hz and 30 fps this happens about
                // every 1600 samples.
                if (pi < property.Length && prevTime >= framePerSec)
                {
                    prevTime -= framePerSec;
                    amp_right = ((NumberProperty)property[pi]["右"]).SingleValue * 0.01f;
                    amp_left = ((NumberProperty)property[pi]["左"]).SingleValue * 0.01f;
                    pi++;
                }
                
                // Samples are little-endian 16-bit: bytes i and i+1 form the left sample, and i+2
                // and i+3 the right. The scaled value is clamped before the cast, so 20000 at 300
                // % gives 60000 and is stored as 32767.
                short l = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, (short)(audio[i] | (audio[i + 1] << 8)) * amp_left));
                short r = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, (short)(audio[i+2] | (audio[i + 3] << 8))*amp_right));

                // Writes the clamped samples back in place, low byte first.
                audio[i] = (byte)(l & 0xFF);
                audio[i + 1] = (byte)(l >> 8);
                audio[i + 2] = (byte)(r & 0xFF);
                audio[i + 3] = (byte)(r >> 8);

                // Each stereo frame takes four bytes, so the buffer length is expected to be a
                // multiple of 4.
                i += 4;
                prevTime += samplePerSec;
            }
            return audio;
        }

        public override void Dispose()
        {
        }
    }
}
