/*
 * Draws a time scale above a Diagram and tracks two markers on it: a hover marker that follows the
 * mouse, and a stationary marker pinned by a left click or by setStationary. Both positions are
 * passed to the diagram as alignment X values. The labels shift so that the stationary marker
 * reads zero. The width follows the diagram's width minus its horizontal scroll offset whenever
 * the diagram resizes, and a position of -1 means no marker.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ExperiScope
{
    public class Ruler : Panel
    {
        private Diagram diagram;
        private Pen pen;
        private Pen mouseOverPen;
        private Pen mouseDownPen;
        private int mouseOverX;
        private MouseButtons mouseButton;
        private int mouseDownX;
        private SolidBrush brush;
        private String label;
        /// <summary>
        /// Half of this value is the tick spacing, and twice it is the spacing of the 200-unit
        /// labels, which start at x = 50 + 28 = 78.
        /// </summary>
        private int widthDivision = 14;
        private int rulerHeight = 10;
        public Ruler(Diagram diagramIn)
        {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.diagram = diagramIn;
            this.diagram.Resize += new EventHandler(diagram_Resize);
            this.pen = new Pen(Color.LightBlue, 0.5f);
            this.mouseOverPen = new Pen(Color.Blue, 2);
            this.mouseDownPen = new Pen(Color.SlateBlue, 2.5f);
            this.Width = diagram.Width - diagram.HorizontalScrollOffset;
            this.Height = 30;
            this.brush = new SolidBrush(Color.Black);
            this.label = "Time (ms)";
            this.Font = new Font(FontFamily.GenericSerif, 8.5f);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                pen.Dispose();
                mouseOverPen.Dispose();
                mouseDownPen.Dispose();
                brush.Dispose();
                Font.Dispose();
            }
            base.Dispose(disposing);
        }

        private void diagram_Resize(object sender, EventArgs e)
        {
            this.Width = diagram.Width - diagram.HorizontalScrollOffset;
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            SizeF stringSize = e.Graphics.MeasureString(label, this.Font);
            // The axis title is right-aligned to end at x = 60.
            e.Graphics.DrawString(label, this.Font, this.brush, 60 - stringSize.Width, 2);
            
            int height;
            float lineNum = 50 + 2 * widthDivision;
            float i = 0;
            while (lineNum < this.Width)
            {
                // Every fourth tick, once per label, is full height; the rest are half height.
                height = (i % 4 == 0) ? rulerHeight : rulerHeight / 2;
                e.Graphics.DrawLine(this.pen, lineNum, 0, lineNum, height);
                lineNum += (float)widthDivision / 2;
                i++;
            }

            int time = 0;
            if (mouseDownX > 0)
            {
                e.Graphics.DrawLine(this.mouseDownPen, mouseDownX, 0, mouseDownX, this.rulerHeight);
                // The labels shift so the pinned point reads 0. The pixel distance from x = 78
                // converts at 200 per 28 pixels, is rounded to the nearest 50, then negated. A pin
                // at x = 106 gives 200, so labels start at -200 and read 0 at the pin. A pin at x
                // = 80 gives 14, which rounds to 0.
                time = (200 * (mouseDownX - 2 * widthDivision - 50)) / (2 * widthDivision);
                int mod = time % 50;
                if (mod < 25)
                    time = time - mod;
                else
                    time = time + (50 - mod);
                time = -time;
            }
            if (this.mouseOverX > 0)
                e.Graphics.DrawLine(this.mouseOverPen, this.mouseOverX, 0, mouseOverX, rulerHeight);
            float height2 = rulerHeight + 1;
            float width = 2 * this.widthDivision;
            float x = 50 + width;
            int t = time;

            while (x < this.Width)
            {
                SizeF stringSize2 = e.Graphics.MeasureString(t.ToString(), this.Font);
                // A label is drawn if it fits in one 28-pixel slot, or if it is 200 plus a
                // multiple of 400, so crowded numbers alternate. A negative label is also drawn if
                // it is at most 2 pixels wider than a slot.
                if (stringSize2.Width <= width
                    || Math.Abs(t % 400) == 200
                    || (stringSize2.Width <= width + 2 && t < 0))
                {
                    e.Graphics.DrawString(t.ToString(), this.Font, brush, x - stringSize2.Width / 2, height2);
                }
                t += 200;
                x += width;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Invalidates a 4-pixel strip around the old marker, moves the marker, then
            // invalidates the strip around the new one; a -1 from snapX is passed to the diagram
            // as well.
            this.Invalidate(new Rectangle(mouseOverX - 2, 0, 4, rulerHeight + 2));
            this.mouseOverX = (int)snapX(e.X);
            diagram.AlignmentX = this.mouseOverX;
            this.Invalidate(new Rectangle(mouseOverX - 2, 0, 4, rulerHeight + 2));
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            this.Invalidate(new Rectangle(mouseOverX - 2, 0, 4, rulerHeight + 2));
            this.mouseOverX = -1;
            // Leaving clears the diagram's stationary bar only when no marker is pinned; the
            // moving bar is always cleared.
            if (this.mouseButton == MouseButtons.None)
                diagram.resetStationaryAlignmentBar();
            diagram.resetMovingAlignmentBar();
        }

        public void setStationary(float x)
        {
            // Pins a marker at x as if left-clicked, without snapping.
            this.Invalidate(new Rectangle(mouseDownX - 2, 0, 4, rulerHeight + 2));
            this.mouseButton = MouseButtons.Left;
            this.mouseDownX = (int)x;
            diagram.StationaryAlignmentX = (int)x;
            this.Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            this.Invalidate();
            // A left click toggles the pin: it unpins when pinned, and otherwise pins at the
            // current hover position. Other buttons keep the pin state, but while pinned they
            // still move the pin to the hover position.
            if (mouseButton == MouseButtons.Left && e.Button == MouseButtons.Left)
                mouseButton = MouseButtons.None;
            else if (e.Button == MouseButtons.Left)
                mouseButton = MouseButtons.Left;

            if (mouseButton == MouseButtons.Left)
            {
                mouseDownX = mouseOverX;
                diagram.StationaryAlignmentX = mouseDownX;
            }
            else
            {
                mouseDownX = -1;
                diagram.resetStationaryAlignmentBar();
            }
            this.Invalidate();
        }

        public void reset()
        {
            this.mouseOverX = -1;
            this.mouseDownX = -1;
            this.mouseButton = MouseButtons.None;
            this.Invalidate();
        }

        private float snapX(int X)
        {
            float right = -1;
            // Snaps to the nearest 7-pixel step counted from x = 50, rounding a remainder of 3.5
            // or more up, so 80 goes to 78 and 83 goes to 85. Any result left of x = 78, the first
            // label, returns -1.
            float firstOffset = (X - 50) % (widthDivision / 2);
            if (firstOffset < widthDivision / 4f)
                right = X - firstOffset;
            else
                right = X + (widthDivision / 2 - firstOffset);
            if (right < 50 + 2 * widthDivision)
                right = -1;
            return right;
        }
    }
}
