using System.Drawing;

namespace NiVE2.Drawing {
    /// <summary>
    /// Represents an rectangle image.
    /// </summary>
    public class Roi {
        /// <summary>
        /// Both rectangles are value types stored by value, so this instance shares no state with
        /// the constructor arguments or with anything read back from it.
        /// </summary>
        private Rectangle image = new Rectangle();
        private Rectangle interest = new Rectangle();

        /// <summary>
        /// Initialize a new instance of the Roi class.
        /// </summary>
        /// <param name="imageRect">A Drawing.Rectangle that represents an entire image.</param>
        /// <param name="interestRect">A Drawing.Rectangle that represents an rectangle captured in the entire image.</param>
        public Roi(Rectangle imageRect, Rectangle interestRect) {
            // Nothing checks that the interest lies inside the image or that any size is positive;
            // both rectangles are stored as given.
            image = imageRect;
            interest = interestRect;
        }

        /// <summary>
        /// Gets or sets the x-coordinate of the entire image.
        /// </summary>
        public int ImageX {
            get { return image.X; }
            // Setting a single member works here because it writes the field itself. Through the
            // Image property it would not compile, since that getter yields a copy.
            set { image.X = value; }
        }

        /// <summary>
        /// Gets or sets the y-coordinate of the entire image.
        /// </summary>
        public int ImageY {
            get { return image.Y; }
            set { image.Y = value; }
        }

        /// <summary>
        /// Gets or sets the width of the entire image.
        /// </summary>
        public int ImageWidth {
            get { return image.Width; }
            set { image.Width = value; }
        }

        /// <summary>
        /// Gets or sets the height of the entire image.
        /// </summary>
        public int ImageHeight {
            get { return image.Height; }
            set { image.Height = value; }
        }

        /// <summary>
        /// Gets or sets the x-coordinate of the rectangle interest captured in the entire image.
        /// </summary>
        public int InterestX {
            get { return interest.X; }
            set { interest.X = value; }
        }

        /// <summary>
        /// Gets or sets the y-coordinate of the rectangle interest captured in the entire image.
        /// </summary>
        public int InterestY {
            get { return interest.Y; }
            set { interest.Y = value; }
        }

        /// <summary>
        /// Gets or sets the width of the rectangle interest captured in the entire image.
        /// </summary>
        public int InterestWidth {
            get { return interest.Width; }
            set { interest.Width = value; }
        }

        /// <summary>
        /// Gets or sets the height of the rectangle interest captured in the entire image.
        /// </summary>
        public int InterestHeight {
            get { return interest.Height; }
            set { interest.Height = value; }
        }

        /// <summary>
        /// Gets or sets a Drawing.Rectangle that represents an entire image.
        /// </summary>
        public Rectangle Image {
            // The getter returns a copy, so edits to the returned rectangle never reach this
            // instance. Assign a whole rectangle or use the single-member setters.
            get { return image; }
            set { image = value; }
        }

        /// <summary>
        /// Gets or sets a Drawing.Rectangle that represents an rectangle captured in the entire image.
        /// </summary>
        public Rectangle Interest {
            get { return interest; }
            set { interest = value; }
        }
    }
}
