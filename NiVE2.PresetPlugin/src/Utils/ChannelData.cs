/*
 * Turns a channel selection index into a function that reads one pixel from a byte array at a
 * given offset and maps the chosen channel to a float from -1 to 1. Offset pos holds blue, pos+1
 * green, pos+2 red and pos+3 alpha.
 */
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
    internal static class ChannelData
    {
        /// <summary>
        /// Display labels, kept in the same order as the indices GetMethod accepts.
        /// </summary>
        public static readonly string[] UseChannel = new string[] {
            "赤", "緑", "青", "アルファ", "輝度", "色相", "明度", "彩度", "フル", "オフ"
        };

        /// <summary>
        /// Equals 2/255, so byte 0 maps to -1, byte 255 to 1, and byte 128 to about 0.004.
        /// </summary>
        private const float ToSingleTwice = 1f / 255f * 2f;

        public static GetMapData GetMethod(int use)
        {
            switch (use)
            {
                case 1: return GetGreenData;
                case 2: return GetBlueData;
                case 3: return GetAlphaData;
                case 4: return GetLuminousData;
                case 5: return GetHueData;
                case 6: return GetBrightnessData;
                case 7: return GetSaturationData;
                case 8: return GetFullData;
                case 9: return GetOffData;
                // Any index outside 1 to 9, including 0 and negatives, reads red.
                default: return GetRedData;
            }
        }

        public static float GetRedData(byte[] data, int pos)
        {
            return (data[pos + 2] * ToSingleTwice) - 1f;
        }

        public static float GetGreenData(byte[] data, int pos)
        {
            return (data[pos + 1] * ToSingleTwice) - 1f;
        }

        public static float GetBlueData(byte[] data, int pos)
        {
            return (data[pos] * ToSingleTwice) - 1f;
        }

        public static float GetAlphaData(byte[] data, int pos)
        {
            return (data[pos + 3] * ToSingleTwice) - 1f;
        }

        public static float GetLuminousData(byte[] data, int pos)
        {
            // Each coefficient is a channel weight times 2/255, and the three weights sum to about
            // 1. A white pixel gives about 2 - 1 = 1.
            return (data[pos] * 0.0008978823f) + (data[pos + 1] * 0.004600862f) + (data[pos + 2] * 0.002344392f) - 1f;
        }

        public static float GetHueData(byte[] data, int pos)
        {
            HLS h = new HLS(data[pos + 2], data[pos + 1], data[pos]);
            // A hue of 180 maps to 0.
            return ((h.H / 360f) * 2f) - 1f;
        }

        public static float GetSaturationData(byte[] data, int pos)
        {
            HLS h = new HLS(data[pos + 2], data[pos + 1], data[pos]);
            return (h.S * 2f) - 1f;
        }

        public static float GetBrightnessData(byte[] data, int pos)
        {
            HLS h = new HLS(data[pos + 2], data[pos + 1], data[pos]);
            return (h.L * 2f) - 1f;
        }

        public static float GetFullData(byte[] data, int pos)
        {
            // Constant values ignore the pixel data.
            return 1f;
        }

        public static float GetOffData(byte[] data, int pos)
        {
            return -1f;
        }
    }
}
