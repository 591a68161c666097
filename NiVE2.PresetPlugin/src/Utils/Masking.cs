/*
 * Lowers the alpha byte of each pixel in a rectangle of a 4-byte-per-pixel image by one byte
 * channel of a mask bitmap, or by that channel's inverse. Each public entry point runs the row
 * loop on several threads when Parallel.CanMultiThreading is true, and on the calling thread
 * otherwise. The image is changed in place.
 */
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Utils.Threading;
using Parallel = NiVE2.Utils.Threading.Parallel;

namespace NiVE2.PresetPlugin.Utils
{
    internal static class Masking
    {
        /// <summary>
        /// Subtracts the mask channel from the image alpha. Rows run from interest.Top up to but
        /// not including Bottom, and columns from Left up to but not including Right. An empty
        /// rectangle changes nothing.
        /// </summary>
        public static void Mask(NBitmap image, NBitmap mask, Rectangle interest, int channel)
        {
            if (Parallel.CanMultiThreading) MaskMT(image, mask, interest, channel);
            else MaskST(image, mask, interest, channel);
        }

        /// <summary>
        /// Same as Mask, but subtracts 255 minus the mask value, so a mask byte of 255 leaves the
        /// alpha untouched.
        /// </summary>
        public static void MaskInvert(NBitmap image, NBitmap mask, Rectangle interest, int channel)
        {
            if (Parallel.CanMultiThreading) MaskInvertMT(image, mask, interest, channel);
            else MaskInvertST(image, mask, interest, channel);
        }

        #region Methods

        private static void MaskST(NBitmap image, NBitmap mask, Rectangle interest, int channel)
        {
            int x = interest.Left;
            int width = interest.Right;
            int height = interest.Bottom;
            int imageWidth = image.Width;

            byte[] idata = image.GetData();
            byte[] mdata = mask.GetData();

            for (int h = interest.Top; h < height; h++)
            {
                int w = x;
                // The byte offset is (row * image width + column) * 4. For example, row 2, column
                // 3 in a 10-pixel-wide image gives (2*10+3)<<2 = 92. The mask is read at these
                // same offsets, so it must have the image's width and byte layout. The channel
                // value selects the byte within each 4-byte mask pixel.
                int i = (h * imageWidth + x) << 2;
                int m = i + channel;

                while (w < width)
                {
                    // Offset 3 of each pixel is the alpha. An alpha of 200 with a mask of 80
                    // becomes 120, and any negative result is clamped to 0.
                    idata[i + 3] = (byte)Util.Max(idata[i + 3] - mdata[m], 0);

                    w++;
                    i += 4;
                    m += 4;
                }
            }
        }

        private static void MaskInvertST(NBitmap image, NBitmap mask, Rectangle interest, int channel)
        {
            int x = interest.Left;
            int width = interest.Right;
            int height = interest.Bottom;
            int imageWidth = image.Width;

            byte[] idata = image.GetData();
            byte[] mdata = mask.GetData();

            for (int h = interest.Top; h < height; h++)
            {
                int w = x;
                int i = (h * imageWidth + x) << 2;
                int m = i + channel;

                while (w < width)
                {
                    // An alpha of 200 with a mask of 80 becomes 200-(255-80)=25. With a mask of 50
                    // it would be 200-205, which is clamped to 0.
                    idata[i + 3] = (byte)Util.Max(idata[i + 3] - (255 - mdata[m]), 0);

                    w++;
                    i += 4;
                    m += 4;
                }
            }
        }

        private static void MaskMT(NBitmap image, NBitmap mask, Rectangle interest, int channel)
        {
            int x = interest.Left;
            int width = interest.Right;
            int imageWidth = image.Width;

            byte[] idata = image.GetData();
            byte[] mdata = mask.GetData();

            // Each row is one iteration and writes only its own byte range of idata, so rows can
            // run concurrently without sharing written bytes.
            Parallel.For(interest.Top, interest.Bottom,
                         h =>
                         {
                             int w = x;
                             int i = (h * imageWidth + x) << 2;
                             int m = i + channel;

                             while (w < width)
                             {
                                 idata[i + 3] = (byte)Util.Max(idata[i + 3] - mdata[m], 0);

                                 w++;
                                 i += 4;
                                 m += 4;
                             }
                         });
        }

        private static void MaskInvertMT(NBitmap image, NBitmap mask, Rectangle interest, int channel)
        {
            int x = interest.Left;
            int width = interest.Right;
            int imageWidth = image.Width;

            byte[] idata = image.GetData();
            byte[] mdata = mask.GetData();

            Parallel.For(interest.Top, interest.Bottom,
                         h =>
                         {
                             int w = x;
                             int i = (h * imageWidth + x) << 2;
                             int m = i + channel;

                             while (w < width)
                             {
                                 idata[i + 3] = (byte)Util.Max(idata[i + 3] - (255 - mdata[m]), 0);

                                 w++;
                                 i += 4;
                                 m += 4;
                             }
                         });
        }

        #endregion
    }
}
