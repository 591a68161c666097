using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Vertex arithmetic that takes its operands by reference, so the hot loops of the ray tracer
    /// and the sphere renderers do not copy them. The operands are never changed.
    /// </summary>
    internal static class VertexUtil
    {
        public static Vertex Add(ref Vertex a, ref Vertex b)
        {
            return new Vertex(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vertex Subtract(ref Vertex a, ref Vertex b)
        {
            return new Vertex(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vertex Multiple(ref Vertex a, double b)
        {
            return new Vertex(a.X * b, a.Y * b, a.Z * b);
        }

        public static double DotProduct(ref Vertex a, ref Vertex b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static Vertex CrossProduct(ref Vertex a, ref Vertex b)
        {
            return new Vertex(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
    }
}
