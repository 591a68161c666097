using System;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Blurs SpreadMasks with repeated box blurs, using one work buffer that is kept for every
    /// mask up to the size given to the constructor (plus padding on each side).
    /// </summary>
    internal class MaskBlur
    {
        private float[] buffer;
        private float[] line;

        public MaskBlur(int width, int height, int padding)
        {
            int w = width + padding * 2;
            int h = height + padding * 2;
            buffer = new float[w * h];
            line = new float[Math.Max(w, h)];
        }

        /// <summary>
        /// Bytes held by the work buffers.
        /// </summary>
        public long DataSize
        {
            get { return ((long)buffer.Length + line.Length) * sizeof(float); }
        }

        /// <summary>
        /// Runs count passes of a horizontal and a vertical box blur of the given radius over the
        /// mask. A fractional radius gives the two outermost taps the fractional weight; pixels
        /// outside the mask count as 0. Two passes of radius r come close to a Gaussian blur with
        /// sigma r.
        /// </summary>
        public void Blur(SpreadMask mask, float radius, int count)
        {
            int w = mask.Width;
            int h = mask.Height;
            byte[] data = mask.Data;
            for (int i = 0; i < w * h; i++)
            {
                buffer[i] = data[i];
            }
            int r = (int)radius;
            float edge = radius - r;
            float norm = 1f / (radius * 2f + 1f);
            for (int c = 0; c < count; c++)
            {
                for (int y = 0; y < h; y++)
                {
                    BoxLine(y * w, 1, w, r, edge, norm);
                }
                for (int x = 0; x < w; x++)
                {
                    BoxLine(x, w, h, r, edge, norm);
                }
            }
            for (int i = 0; i < w * h; i++)
            {
                float v = buffer[i];
                data[i] = v <= 0f ? (byte)0 : v >= 255f ? (byte)255 : (byte)(v + 0.5f);
            }
        }

        /// <summary>
        /// Box blur of one row or column of the buffer: length values from start, step apart.
        /// </summary>
        private void BoxLine(int start, int step, int length, int r, float edge, float norm)
        {
            for (int i = 0, p = start; i < length; i++, p += step)
            {
                line[i] = buffer[p];
            }
            // Running sum of the full-weight taps i-r..i+r.
            float sum = 0f;
            for (int k = 0; k <= r && k < length; k++)
            {
                sum += line[k];
            }
            for (int i = 0, p = start; i < length; i++, p += step)
            {
                float v = sum;
                if (edge > 0f)
                {
                    int lo = i - r - 1;
                    int hi = i + r + 1;
                    if (lo >= 0)
                    {
                        v += line[lo] * edge;
                    }
                    if (hi < length)
                    {
                        v += line[hi] * edge;
                    }
                }
                buffer[p] = v * norm;
                int add = i + r + 1;
                int remove = i - r;
                if (add < length)
                {
                    sum += line[add];
                }
                if (remove >= 0)
                {
                    sum -= line[remove];
                }
            }
        }
    }
}
