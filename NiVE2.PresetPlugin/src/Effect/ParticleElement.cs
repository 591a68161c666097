using System.Drawing;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Effect
{
    /// <summary>
    /// State of one particle of the Particle effect. Rotate is in degrees about X, Y and Z;
    /// MoveVector and RotateVector are the changes per unit of time; Life is the time left; Size
    /// is the edge length of the particle's quad.
    /// </summary>
    internal class ParticleElement
    {
        private Vertex position;
        private Vertex rotate;
        private Vertex rotateVector;
        private Vertex moveVector;
        private Color color;
        private double life;
        private double size;

        public Vertex Position
        {
            get { return position; }
            set { position = value; }
        }

        public Vertex Rotate
        {
            get { return rotate; }
            set { rotate = value; }
        }

        public Vertex RotateVector
        {
            get { return rotateVector; }
            set { rotateVector = value; }
        }

        public Vertex MoveVector
        {
            get { return moveVector; }
            set { moveVector = value; }
        }

        public Color Color
        {
            get { return color; }
            set { color = value; }
        }

        public double Life
        {
            get { return life; }
            set { life = value; }
        }

        public double Size
        {
            get { return size; }
            set { size = value; }
        }
    }
}
