namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Greyscale mask of one lens-flare spread shape: one byte of coverage (0..255) per pixel, row
    /// after row.
    /// </summary>
    internal class SpreadMask : System.IDisposable
    {
        private int width;
        private int height;
        private byte[] data;

        public SpreadMask(int width, int height)
        {
            this.width = width;
            this.height = height;
            this.data = new byte[width * height];
        }

        public int Width
        {
            get { return width; }
        }

        public int Height
        {
            get { return height; }
        }

        public byte[] Data
        {
            get { return data; }
        }

        public void Dispose()
        {
            data = null;
        }
    }
}
