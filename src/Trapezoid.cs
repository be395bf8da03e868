/*
 * Holds the X coordinates of a trapezoid's four corners; the Y values are supplied when it is
 * drawn.
 */
namespace ExperiScope
{
    public struct Trapezoid
    {
        public int upperLeft;
        public int upperRight;
        public int lowerLeft;
        public int lowerRight;
        public Trapezoid(int upLeft, int upRight, int lowLeft, int lowRight)
        {
            upperLeft = upLeft;
            upperRight = upRight;
            lowerLeft = lowLeft;
            lowerRight = lowRight;
        }
    }
}
