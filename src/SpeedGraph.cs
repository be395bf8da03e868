/*
 * Turns one device's speed samples into pixel points on a Grid, and draws them as a smooth curve
 * with a small circle at each sample. The constructor keeps the raw samples untouched and converts
 * the percentage samples at once, so Points holds pixel coordinates afterwards. MaxY lets
 * GridHelper skip graphs that reach below the grid.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace ExperiScope
{
    public class SpeedGraph
    {
        private int width;
        private Pen pen;
        private List<PointF> points;
        private List<PointF> rawDataPoints;
        private Grid grid;
        private float lastTime;
        private Device device;
        /// <summary>
        /// Largest converted Y; stays 0 if every point lies above y = 0.
        /// </summary>
        private float maxY = 0;
        private bool allowPaint = true;

        public bool AllowPaint
        {
            get { return allowPaint; }
            set { allowPaint = value; }
        }

        public float MaxY
        {
            get { return this.maxY; }
        }

        public List<PointF> Points
        {
            get { return points; }
        }

        public List<PointF> RawPoints
        {
            get { return rawDataPoints; }
        }

        public Device Device
        {
            get { return device; }
            set { device = value; }
        }

        public int Width
        {
            get { return width; }
            set { this.width = value; }
        }

        public Color Color
        {
            get { return pen.Color; }
            set { pen.Color = value; }
        }

        private void convertPoints()
        {
            float x;
            float y;

            List<PointF> converted = new List<PointF>();

            foreach (PointF point in points)
            {
                // X is a fraction of lastTime. For the dominant hand, Y rises from BottomDomLineY
                // by a fraction of DominantHeight. For the other hand, it descends from TopNonDomY
                // by a fraction of NonDomHeight, which requires a TwoHandedGrid. With
                // BottomDomLineY 200 and DominantHeight 100, a Y of 0.5 maps to 150.
                x = grid.convertTimeToX(point.X * lastTime);
                if (device.Hand == Hand.Dominant)
                    y = grid.BottomDomLineY - point.Y * grid.DominantHeight;
                else
                    y = ((TwoHandedGrid)(grid)).TopNonDomY + point.Y * ((TwoHandedGrid)(grid)).NonDomHeight;

                if (y > maxY)
                    maxY = y;

                converted.Add(new PointF(x, y));
            }
            this.points = converted;
        }

        public SpeedGraph(Device deviceIn, Grid gridIn, List<PointF> truePoints, List<PointF> percentagePoints, float lastTimeIn)
        {
            this.device = deviceIn;
            this.grid = gridIn;
            this.pen = new Pen(device.DefaultColor, 1);
            this.lastTime = lastTimeIn;
            this.points = percentagePoints;
            this.rawDataPoints = truePoints;
            convertPoints();
        }

        public void paintTo(Graphics graphics, int offsetX, int offsetY)
        {
            PointF[] shifted = new PointF[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                shifted[i] = new PointF(points[i].X + offsetX, points[i].Y + offsetY);
            }
            // The points are shifted into a copy, so the stored pixels stay unchanged; the curve
            // is drawn with tension 0.2.
            graphics.DrawCurve(pen, shifted, 0.2f);

            foreach (PointF point in shifted)
            {
                graphics.DrawEllipse(pen, new RectangleF(point.X - 1, point.Y - 1, 2, 2));
            }


        }
    }
}
