namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Axis-aligned box of the ray tracer's space division: one cell that primitives are tested
    /// against (IGetBoundingBox.CheckHitBox) when the scene is split up for shadow rays.
    /// </summary>
    internal class ShadowBox
    {
        private double minX, maxX, minY, maxY, minZ, maxZ;

        public ShadowBox(double minX, double maxX, double minY, double maxY, double minZ, double maxZ)
        {
            this.minX = minX;
            this.maxX = maxX;
            this.minY = minY;
            this.maxY = maxY;
            this.minZ = minZ;
            this.maxZ = maxZ;
        }

        public double MinX
        {
            get { return minX; }
        }

        public double MaxX
        {
            get { return maxX; }
        }

        public double MinY
        {
            get { return minY; }
        }

        public double MaxY
        {
            get { return maxY; }
        }

        public double MinZ
        {
            get { return minZ; }
        }

        public double MaxZ
        {
            get { return maxZ; }
        }
    }
}
