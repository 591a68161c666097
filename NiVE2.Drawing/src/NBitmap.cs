/*
 * NBitmap holds an image as a flat byte array of 32-bit ARGB pixels, four bytes per pixel, row
 * after row. It can be built from a size, from a GDI+ Bitmap, or from a raw array, and ToBitmap
 * copies the bytes back into a new Bitmap. As cache data it can be swapped: SwapOut compresses the
 * pixels into a stream and drops the array, and SwapIn rebuilds an array of DataSize bytes from
 * such a stream. While swapped, every Copy overload and ToBitmap throws InvalidOperationException,
 * so SwapIn must come first. Dispose clears the fields and raises Disposed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace NiVE2.Drawing
{
    public class NBitmap : NiVE2.Utils.Cache.ICacheData, IDisposable
    {
        
        public NBitmap(int width, int height)
        {
            this.w = width;
            this.h = height;

            // Four bytes per pixel, so 100x50 gives 20000 bytes, all zero.
            size = (width * height) << 2;
            data = new byte[size];
                        
        }

        public NBitmap(Bitmap image)
        {

            this.w = image.Width;
            this.h = image.Height;
            size = (w * h) << 2;
            data = new byte[size];

            // Other formats are first drawn onto a temporary 32bpp ARGB bitmap so the locked bytes
            // have the same layout as data.
            if (image.PixelFormat != PixelFormat.Format32bppArgb)
            {
                using (Bitmap b = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(b))
                    {
                        g.DrawImage(image, new Rectangle(0, 0, w, h));
                    }

                    var bd = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                    // One block copy of the whole buffer works because a 32bpp row is exactly w*4
                    // bytes.
                    Marshal.Copy(bd.Scan0, data, 0, data.Length);

                    b.UnlockBits(bd);
                }

            }
            else
            {
                var bd = image.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                Marshal.Copy(bd.Scan0, data, 0, data.Length);

                image.UnlockBits(bd);
            }

        }

        /// <summary>
        /// Takes the given array as is, without copying it, and size follows its length.
        /// </summary>
        internal NBitmap(int width, int height, byte[] d)
        {

            w = width;
            h = height;
            data = d;
            size = data.LongLength;           

        }

        public int Width
        {
            get { return w; }
        }

        public int Height
        {
            get { return h; }
        }

        public Size Size
        {
            get { return new Size(w, h); }
        }
        

        /// <summary>
        /// Returns the live array, so writes to it change this bitmap.
        /// </summary>
        internal byte[] Data
        {
            get { return data; }
        }

        public NBitmap Copy()
        {
            if (!swaped)
            {
                byte[] d = new byte[data.Length];
                Buffer.BlockCopy(data, 0, d, 0, data.Length);
                return new NBitmap(w, h, d);
            }
            else
                throw new InvalidOperationException("Data is swaped");
        }

        /// <summary>
        /// Crops the top-left width x height corner. For w=10 and a 4x3 copy, dl=16 and sl=40, so
        /// source rows at 0, 40 and 80 go to 0, 16 and 32. A larger size in either direction throws
        /// ArgumentException.
        /// </summary>
        public NBitmap Copy(int width, int height)
        {
            if (width == w && height == h)
            {
                return Copy();
            }
            else if (!swaped)
            {
                if (width <= w && height <= h)
                {
                    byte[] d = new byte[width * height * 4];

                    int dl = width * 4;
                    int sl = w * 4;

                    for (int r = 0, si = 0, di = 0; r < height; r++, si += sl, di += dl)
                        Buffer.BlockCopy(data, si, d, di, dl);

                    return new NBitmap(width, height, d);

                }
                else
                {
                    throw new ArgumentException("Size over at base image");
                }
            }
            else
                throw new InvalidOperationException("Data is swaped");
        }

        public NBitmap Copy(int x, int y, int width, int height)
        {
            if (x == 0 && y == 0 && width == w && height == h)
            {
                return Copy();
            }
            else if (!swaped)
            {
                // The region must lie fully inside the image. For x=2, y=1 and w=10, copying
                // starts at byte (1*10+2)*4=48, then steps one source row (40 bytes) at a time.
                if (x < w && y < h && width + x <= w && height + y <= h)
                {

                    byte[] d = new byte[width * height * 4];

                    int dl = width * 4;
                    int sl = w * 4;

                    for (int r = 0, ss = ((y * w) + x) << 2, di = 0; r < height; r++, ss += sl, di += dl)
                        Buffer.BlockCopy(data, ss, d, di, dl);

                    return new NBitmap(width, height, d);
                }
                else
                {
                    throw new ArgumentException("Size over at base image");
                }
            }
            else
                throw new InvalidOperationException("Data is swaped");
        }

        public Bitmap ToBitmap()
        {
            if (!swaped)
            {

                Bitmap b = new Bitmap(w, h, PixelFormat.Format32bppArgb);

                var bd = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);                

                Marshal.Copy(data, 0, bd.Scan0, data.Length);

                b.UnlockBits(bd);

                return b;
            }
            else
                throw new InvalidOperationException("Data is swaped");
        }

        /// <summary>
        /// Returns the same array as Data, or null after SwapOut or Dispose.
        /// </summary>
        public byte[] GetData() 
        {
            return data;
        }

        /// <summary>
        /// Backing delegate for the Disposed event.
        /// </summary>
        EventHandler ca;

        void OnDisposed()
        {
            if (ca != null)
                ca(this, EventArgs.Empty);            
        }

        public event EventHandler Disposed
        {
            // Rebuilds the combined delegate and publishes it with CompareExchange, retrying if
            // another thread changed ca in between, so concurrent subscriptions are not lost.
            add
            {
                EventHandler h = ca, a;
                do
                {
                    a = h;
                    EventHandler c = (EventHandler)Delegate.Combine(a, value);
                    h = System.Threading.Interlocked.CompareExchange(ref ca, c, a);
                } while (h != a);
            }
            remove
            {
                EventHandler h = ca, a;
                do
                {
                    a = h;
                    EventHandler c = (EventHandler)Delegate.Remove(a, value);
                    h = System.Threading.Interlocked.CompareExchange(ref ca, c, a);
                } while (h != a);
            }
        }

        int w, h;
        long size;
        bool swaped;
        byte[] data;

        #region ICacheData

        public long DataSize
        {
            get { return size; }
        }

        public bool Swaped
        {
            get { return swaped; }
        }


        public void SwapIn(Stream stream)
        {
            // The buffer is sized from the byte count fixed at construction.
            data = new byte[size];

            using (DeflateStream zip = new DeflateStream(stream, CompressionMode.Decompress))
            {
                int read = 0;
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // the stream ends. A short stream leaves the remaining bytes zero.
                while (read < data.Length)
                {
                    int n = zip.Read(data, read, data.Length - read);
                    if (n <= 0)
                        break;
                    read += n;
                }
            }
            swaped = false;
        }

        public void SwapOut(Stream stream)
        {
            // The compressed data is completed when the using block disposes the DeflateStream,
            // which also closes the given stream.
            using (DeflateStream zip = new DeflateStream(stream, CompressionMode.Compress))
            {
                zip.Write(data, 0, data.Length);
                zip.Flush();

                // The pixels are dropped after writing, so only SwapIn can restore them.
                data = null;

                swaped = true;
            }
        }

        #endregion

        
        #region IDisposable メンバ

        /// <summary>
        /// Width and Height become 0 and data null, while swaped and DataSize keep their values.
        /// Handlers run only after the fields are cleared.
        /// </summary>
        public void Dispose()
        {
            w = 0;
            h = 0;
            data = null;

            GC.SuppressFinalize(this);
            OnDisposed();
        }

        #endregion
    }
}
