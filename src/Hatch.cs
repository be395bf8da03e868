/*
 * Draws a shaded rectangle between two vertical lines of one device. It holds the pair of lines
 * and points the second line's Hatch at itself; the two-line constructor also points the first
 * line's Hatch at itself. It fills the area with a diagonal brush tinted from the first line's pen
 * colour. LineCollection.drawLines calls paintTo at most once per hatch in each call.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing;

namespace ExperiScope
{
    public class Hatch
    {
        private Line[] lines;
        private HatchBrush brush;

        public Line FirstConnected
        {
            get { return lines[0]; }
        }

        public Line SecondConnected
        {
            get { return lines[1]; }
            set { lines[1] = value; }
        }

        public Hatch(Line line, float dur, LineCollection collectionToAddTo)
        {
            lines = new Line[2];
            lines[0] = line;
            // The partner line is the given line moved right by dur, keeping its Y range, colour
            // and Increase flag; e.g. a line at X=10 with dur 30 gives a partner at X=40.
            lines[1] = new Line(new PointF(line.StartPoint.X + dur, line.StartPoint.Y), new PointF(line.StartPoint.X + dur, line.EndPoint.Y), line.Pen.Color, line.Increase);
            lines[1].Hatch = this;
            collectionToAddTo.Add(lines[1]);
            // Red goes up by 7 and green down by 10, each clamped to 0..255, so the fill is a
            // shade off the outline colour.
            Color hatchColor = Color.FromArgb(Math.Min(line.Pen.Color.R + 7, 255), Math.Max(line.Pen.Color.G - 10, 0), Math.Max(line.Pen.Color.B - 7, 0));
            brush = new HatchBrush(HatchStyle.LightUpwardDiagonal, hatchColor, Color.Transparent);
        }

        public Hatch(Line line1, Line line2)
        {
            lines = new Line[2];
            lines[0] = line1;
            lines[1] = line2;
            lines[0].Hatch = this;
            lines[1].Hatch = this;
            Color hatchColor = Color.FromArgb(Math.Min(line1.Pen.Color.R + 7, 255), Math.Max(line1.Pen.Color.G - 7, 0), Math.Max(line1.Pen.Color.B - 7, 0));
            brush = new HatchBrush(HatchStyle.LightUpwardDiagonal, hatchColor, Color.Transparent);
        }

        public void paintTo(Graphics graphics, int offsetX, int offsetY)
        {
            float x1 = Math.Min(lines[0].StartPoint.X, lines[1].StartPoint.X);
            float x2 = Math.Max(lines[0].StartPoint.X, lines[1].StartPoint.X);
            float y = Math.Min(lines[0].StartPoint.Y, lines[0].EndPoint.Y);
            // The rectangle runs between the two X positions whatever their order, and takes its
            // top and height from the first line only; values are cut to int after the offset is
            // added.
            Rectangle rect = new Rectangle((int)(x1 + offsetX), (int)(y + offsetY), (int)(x2 - x1), (int)lines[0].height());
            graphics.FillRectangle(brush, rect);
            graphics.DrawRectangle(lines[0].Pen, rect);
        }
    }
}
