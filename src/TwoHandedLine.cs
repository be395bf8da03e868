using System.Drawing;
using System.Drawing.Drawing2D;
namespace ExperiScope
{
    public class TwoHandedLine : Line
    {
        private Pen endPointPen;
        public TwoHandedLine(PointF startIn, PointF endIn, Color colorIn, bool increase)
            : base(startIn, endIn, colorIn, increase)
        {
            // Replaces the base pen with a 0.5-wide dashed one in the given colour.
            Pen = new Pen(colorIn, .5f);
            Pen.DashStyle = DashStyle.Dash;
            endPointPen = new Pen(Color.Black, .5f);
            StartConnect = EndConnect = null;
        }

        /// <summary>
        /// Keeps the base pen and changes only its width and dash style.
        /// </summary>
        public TwoHandedLine(PointF startIn, PointF endIn, string colorIn, bool increase)
            : base(startIn, endIn, colorIn, increase)
        {
            Pen.Width = .5f;
            Pen.DashStyle = DashStyle.Dash;
            endPointPen = new Pen(Color.Black, .5f);
            StartConnect = EndConnect = null;
        }

        //There aren't end points for two handed lines so we have to override the standard way to
        //draw the line and draw our own circles for the end points
        public override void drawLine(Graphics graphics, int offsetX, int offsetY)
        {
            PointF start = new PointF(StartPoint.X + offsetX, StartPoint.Y + offsetY);
            PointF end = new PointF(EndPoint.X + offsetX, EndPoint.Y + offsetY);

            // Each end gets a 10 by 10 circle, shifted by 5 so it is centred on the point.
            graphics.DrawEllipse(endPointPen, start.X - 5, start.Y - 5, 10, 10);
            graphics.DrawEllipse(endPointPen, end.X - 5, end.Y - 5, 10, 10);

            graphics.DrawLine(Pen, start, end);

        }
    }
}
