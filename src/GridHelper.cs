/*
 * Paints the background of a Grid and the overlays that sit on it, and manages two helpers it
 * owns: a dashed aim crosshair and a floating label showing the length of the line being drawn.
 * drawGrid draws the horizontal band dividers for the dominant hand and, on a TwoHandedGrid, for
 * the non-dominant hand too. It then adds section ticks, the right border, user-drawn content and
 * speed graphs. drawUserDrawnLines stacks highlight rectangles, special events, the crosshair, the
 * selection, committed lines and the line in progress in that order, so later items cover earlier
 * ones. Every paint method takes pixel offsets, so the same drawing can go to the control or to
 * another Graphics through PaintTo.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ExperiScope
{
    public class GridHelper
    {
        private Grid grid;
        private Pen pen;
        private Pen rectanglePen;
        private SolidBrush rectangleBrush;
        private SolidBrush textBrush;
        private Line verticalAim;
        private Line horizontalAim;
        private Label deltaLabel;
        private Pen thinPen;
        /// <summary>
        /// Creates the pens and brushes the paint methods share, sets the grid's font, and adds the
        /// hidden delta label to the grid's controls.
        /// </summary>
        public GridHelper(Grid grid)
        {
            this.grid = grid;
            this.pen = new Pen(Color.LightBlue, 2);

            this.thinPen = new Pen(Color.LightBlue, 1);
            this.rectanglePen = new Pen(Color.LightBlue, 1);
            this.rectangleBrush = new SolidBrush(rectanglePen.Color);
            this.textBrush = new SolidBrush(Color.Black);
            grid.Font = new Font(FontFamily.GenericSansSerif, 16f);
            Pen aimPen = new Pen(Color.DarkSlateGray, 1);
            aimPen.DashStyle = DashStyle.Dash;
            // Both aim lines start with a coordinate of -1, which drawUserDrawnLines treats as
            // hidden.
            verticalAim = new Line(new Point(-1, 0), new Point(-1, grid.Height), aimPen.Color, false);
            verticalAim.Pen = aimPen;
            horizontalAim = new Line(new Point(0, -1), new Point(grid.Width, -1), aimPen.Color, false);
            horizontalAim.Pen = aimPen;

            deltaLabel = new Label();
            deltaLabel.Font = new Font(FontFamily.GenericSansSerif, 9f);
            deltaLabel.BackColor = Color.LightYellow;
            deltaLabel.Visible = false;
            deltaLabel.Size = new Size(25, 15);
            deltaLabel.AutoSize = true;
            deltaLabel.Text = "0";
            deltaLabel.TextAlign = ContentAlignment.MiddleCenter;
            deltaLabel.UseCompatibleTextRendering = true;
            grid.Controls.Add(deltaLabel);
        }

        public virtual void drawGrid(Graphics graphics, int offsetX, int offsetY)
        {
            paintDomCommand(graphics, offsetX, offsetY);
            paintDomTask(graphics, offsetX, offsetY);

            int rightmostX = grid.Width + offsetX;
            // Ticks along the bottom mark sections two WidthDivisions wide. With WidthDivision 14
            // on a 100-pixel grid they fall at x = 28, 56 and 84.
            int sectionWidth = 2 * grid.WidthDivision;
            float rightTopLine = grid.TopLineY + offsetY;
            graphics.DrawLine(this.pen, offsetX, rightTopLine, rightmostX, rightTopLine);

            // Non-dominant bands exist only on a TwoHandedGrid, and their paint methods cast grid
            // to that type.
            if (grid is TwoHandedGrid)
            {
                this.paintNonDomTask(graphics, offsetX, offsetY);
                this.paintNonDomCommand(graphics, offsetX, offsetY);
            }
            float sectionEndMarker = 2 * grid.WidthDivision + offsetX;
            while (sectionEndMarker < rightmostX)
            {
                graphics.DrawLine(this.pen, sectionEndMarker, grid.snapY(grid.Height) - 5 + offsetY,
                    sectionEndMarker, grid.snapY(grid.Height) + 5 + offsetY);
                sectionEndMarker += sectionWidth;

            }

            graphics.DrawLine(this.pen, grid.Width + offsetX, offsetY + grid.TopLineY,
                                grid.Width + offsetX, offsetY + grid.snapY(grid.Height));

            this.drawUserDrawnLines(graphics, offsetX, offsetY);


            foreach (SpeedGraph graph in grid.SpeedGraphs)
            {
                // Graphs that reach past the grid's height, or that have AllowPaint off, are
                // skipped.
                if ((graph.MaxY < grid.Height) && graph.AllowPaint)
                    graph.paintTo(graphics, offsetX, offsetY);
            }
        }

        private void paintDomTask(Graphics graphics, int offsetX, int offsetY)
        {
            if (grid.ContainsDomTask)
            {
                
                // Commands sit above tasks. The thin divider lies NumDomCommandLines rows below
                // FirstDomLineY, and the thick bottom edge lies a further NumDomTaskLines - 1 rows
                // down. With FirstDomLineY 40, 2 command lines, 3 task lines and HeightDivision
                // 20, the lines fall at 80 and 120.
                float lineUnderCommands = grid.FirstDomLineY +
                    grid.NumDomCommandLines * Diagram.HeightDivision + offsetY;

                float lineUnderTasks = lineUnderCommands + (grid.NumDomTaskLines - 1) *
                    Diagram.HeightDivision;

                float rightmostX = grid.Width + offsetX;

                // Without commands the divider is not drawn.
                if (grid.ContainsDomCommand)
                    graphics.DrawLine(thinPen,
                        offsetX, lineUnderCommands, rightmostX, lineUnderCommands);

               graphics.DrawLine(this.pen,
                    offsetX, lineUnderTasks, rightmostX, lineUnderTasks);
            }
        }

        private void paintDomCommand(Graphics graphics, int offsetX, int offsetY)
        {
            float rightmostX = grid.Width + offsetX;
            if (grid.ContainsDomCommand)
            {
                // Measured from y = 0: with 2 command lines and HeightDivision 20, the line sits
                // at 60 plus offsetY.
                float lineUnderCommands = (grid.NumDomCommandLines + 1) *
                   Diagram.HeightDivision + offsetY;

                graphics.DrawLine(this.thinPen,
                    offsetX, lineUnderCommands, rightmostX, lineUnderCommands);
            }
        }

        private void paintNonDomTask(Graphics graphics, int offsetX, int offsetY)
        {
            TwoHandedGrid twoHandedGrid = (TwoHandedGrid)grid;
            // The line under the tasks is a thin divider when commands follow below it, and the
            // thick band edge otherwise.
            Pen dividerPen = this.thinPen;
            if (!twoHandedGrid.ContainsNonDomCommand)
                dividerPen = this.pen;
            if (twoHandedGrid.ContainsNonDomTask)
            {
                float lineAboveTasks = twoHandedGrid.TopNonDomY + offsetY;

                float lineUnderTasks = lineAboveTasks + (twoHandedGrid.NumNonDomTaskLines - 1) *
                    Diagram.HeightDivision;

                float rightmostX = grid.Width + offsetX;

                // Each line is skipped when it would fall at or below the grid's height.
                if (lineAboveTasks < grid.Height)
                    graphics.DrawLine(this.pen,
                        offsetX, lineAboveTasks, rightmostX, lineAboveTasks);

                if (lineUnderTasks < grid.Height)
                    graphics.DrawLine(dividerPen,
                        offsetX, lineUnderTasks, rightmostX, lineUnderTasks);
            }
        }

        private void paintNonDomCommand(Graphics graphics, int offsetX, int offsetY)
        {
            TwoHandedGrid twoHandedGrid = (TwoHandedGrid)grid;
            // The line above the commands is thin when tasks sit above it, and thick when it is
            // the band's top edge.
            Pen dividerPen = this.thinPen;
            if (!twoHandedGrid.ContainsNonDomTask)
                dividerPen = this.pen;
            if (twoHandedGrid.ContainsNonDomCommand)
            {
                // Commands start NonDomTaskHeight below the top of the non-dominant band and end
                // at BottomNonDomY.
                float lineAboveCommands = twoHandedGrid.TopNonDomY + twoHandedGrid.NonDomTaskHeight + offsetY;

                float lineUnderCommands = twoHandedGrid.BottomNonDomY + offsetY;

                float rightmostX = grid.Width + offsetX;

                graphics.DrawLine(dividerPen,
                    offsetX, lineAboveCommands, rightmostX, lineAboveCommands);

                graphics.DrawLine(this.pen,
                    offsetX, lineUnderCommands, rightmostX, lineUnderCommands);
            }
        }

        public virtual void OnPaint(PaintEventArgs e)
        {
            this.drawGrid(e.Graphics, 0, 0);
        }

        /// <summary>
        /// Renders the grid into another Graphics at the given offsets. It adds icon outlines, the
        /// scale panel drawn 50 pixels to the left, and the category text 15 pixels above.
        /// </summary>
        public virtual void PaintTo(Graphics g, int offsetX, int offsetY)
        {
            this.drawGrid(g, offsetX, offsetY);
            this.drawUserDrawnLines(g, offsetX, offsetY);

            foreach (ActionIcon icon in grid.Icons)
            {
                Point location = icon.Location;
                // Only icons above snapY(Height - 2 * HeightDivision) are drawn, so icons in the
                // last two rows are left out.
                if (location.Y < grid.snapY(grid.Height - 2 * Diagram.HeightDivision))
                    icon.paintTo(g, icon.Left + offsetX, icon.Top + offsetY);
            }
            grid.ScalePanel.PaintTo(g, offsetX - 50, offsetY);
            SolidBrush brush = new SolidBrush(Color.Black);
            g.DrawString(grid.Category, grid.CategoryLabel.Font, brush,
                grid.CategoryLabel.Left + offsetX, offsetY - 15);
            brush.Dispose();
        }

        public virtual void drawUserDrawnLines(Graphics graphics, int offsetX, int offsetY)
        {
            // Rectangles go first so that lines and markers draw over them.
            this.drawRectangles(graphics, offsetX, offsetY);
            grid.SpecialEvents.paintTo(graphics, offsetX, offsetY);
            // An X of -1, set by resetAim, hides the crosshair; an X of 0 also hides it.
            if (verticalAim.StartPoint.X > 0)
            {
                this.verticalAim.drawLine(graphics, offsetX, offsetY);
                this.horizontalAim.drawLine(graphics, offsetX, offsetY);
            }
            if (grid.Selection.AllowDraw)
                grid.Selection.paintTo(graphics);
            grid.Lines.drawLines(graphics, offsetX, offsetY);
            // The line in progress is drawn only while the left button is held and both end points
            // have been set; until then their X is -1. Its pen takes the toolbar's current color
            // on each paint.
            if (grid.GridState.MouseState == MouseButtons.Left &&
                grid.LineBeingDrawn.StartPoint.X != -1 &&
                grid.LineBeingDrawn.EndPoint.X != -1)
            {
                
                grid.LineBeingDrawn.Pen.Color = DrawingToolBar.ToolBar.Color;
                grid.LineBeingDrawn.drawLine(graphics, offsetX, offsetY);
            }
        }

        private void drawRectangles(Graphics graphics, int offsetX, int offsetY)
        {
            // Each unordered pair of lines is tested once, since j stays below i. Each distinct
            // point with a positive X becomes a highlight column WidthDivision wide, centered on
            // that X.
            ArrayList pointList = new ArrayList();
            for (int i = 0; i < grid.Lines.Count; i++)
            {
                for (int j = i - 1; j >= 0; j--)
                {
                    PointF currentPoint = this.requiresAttentionShift(grid.Lines[i], grid.Lines[j]);
                    if (currentPoint.X > 0)
                    {
                        if (!pointList.Contains(currentPoint))
                            pointList.Add(currentPoint);
                    }

                }
            }
            foreach (PointF point in pointList)
            {
                // A point in the dominant area fills DominantHeight + HeightDivision downward. A
                // point below that area fills the non-dominant height, which requires a
                // TwoHandedGrid.
                float rectHeight = grid.DominantHeight + Diagram.HeightDivision;
                if (point.Y > grid.DominantHeight)
                    rectHeight = ((TwoHandedGrid)grid).NonDomHeight;

                RectangleF bounds = new RectangleF((int)(point.X - grid.WidthDivision / 2) +
                        offsetX,
                        (int)(point.Y) + offsetY,
                        grid.WidthDivision,
                        rectHeight);
                graphics.FillRectangle(this.rectangleBrush, bounds);
            }
        }

        /// <summary>
        /// Two lines of the same color that share an X, with one end in a command row and the other
        /// in a task row, mark an attention shift. The result is that X plus the top of the hand's
        /// area: TopLineY when the point's Y is no greater than BottomDomLineY, otherwise one row
        /// below BottomDomLineY. line1's start point is tested before its end point. No match
        /// returns (-1, -1), which drawRectangles drops through its X &gt; 0 test.
        /// </summary>
        private PointF requiresAttentionShift(Line line1, Line line2)
        {
            float x = -1;
            float y = -1;
            if (line1.Pen.Color == line2.Pen.Color)
            {
                if (this.differentScopesSameX(line1.StartPoint, line2.StartPoint) ||
                    this.differentScopesSameX(line1.StartPoint, line2.EndPoint))
                {
                    x = line1.StartPoint.X;
                    if (line1.StartPoint.Y <= grid.BottomDomLineY)
                        y = grid.TopLineY;
                    else
                        y = grid.BottomDomLineY + Diagram.HeightDivision;
                }
                else if (this.differentScopesSameX(line1.EndPoint, line2.StartPoint) ||
                    this.differentScopesSameX(line1.EndPoint, line2.EndPoint))
                {
                    x = line1.EndPoint.X;
                    if (line1.EndPoint.Y <= grid.BottomDomLineY)
                        y = grid.TopLineY;
                    else
                        y = grid.BottomDomLineY + Diagram.HeightDivision;
                }
            }
            return new PointF(x, y);
        }

        private bool differentScopesSameX(PointF point1, PointF point2)
        {
            // topPoint ends up with the larger Y and lowerPoint with the smaller; when the Y
            // values are equal, point1 stays topPoint.
            PointF topPoint = point1;
            PointF lowerPoint = point2;
            if (point2.Y > point1.Y)
            {
                topPoint = point2;
                lowerPoint = point1;
            }
            if (point1.X == point2.X)
            {
                // True when the smaller-Y point lies in the dominant command rows, from
                // FirstDomLineY up to but not including the row after the last command, and the
                // larger-Y point lies between that boundary and BottomDomLineY inclusive. With
                // FirstDomLineY 40, 2 commands, HeightDivision 20 and BottomDomLineY 120, Y 50
                // with Y 90 qualifies, but Y 50 with Y 70 does not.
                if (lowerPoint.Y >= grid.FirstDomLineY &&
                    lowerPoint.Y < grid.FirstDomLineY +
                    grid.NumDomCommandLines * Diagram.HeightDivision &&
                    topPoint.Y >= grid.FirstDomLineY +
                    grid.NumDomCommandLines * Diagram.HeightDivision &&
                    topPoint.Y <= grid.BottomDomLineY)
                {
                    return true;
                }

                // The non-dominant test works the same way from TopNonDomY, with no upper bound on
                // the larger Y.
                if (grid is TwoHandedGrid &&
                    lowerPoint.Y >= ((TwoHandedGrid)grid).TopNonDomY &&
                    lowerPoint.Y < ((TwoHandedGrid)grid).TopNonDomY +
                    ((TwoHandedGrid)grid).NumNonDomCommandLines * Diagram.HeightDivision &&
                    topPoint.Y >= ((TwoHandedGrid)grid).TopNonDomY +
                    ((TwoHandedGrid)grid).NumNonDomCommandLines * Diagram.HeightDivision)
                    return true;
            }
            return false;
        }

        public void resetAim()
        {
            // Repaints only when the crosshair was showing; the -1 values set next then hide it.
            if (verticalAim.StartPoint.X > 0)
                grid.Invalidate();
            verticalAim.EndPoint.X = verticalAim.StartPoint.X = -1;
            horizontalAim.EndPoint.Y = horizontalAim.StartPoint.Y = -1;
        }

        public void setAim(int X, int Y)
        {
            // The old crosshair area is invalidated before the lines move, so their previous
            // position gets repainted.
            verticalAim.InvalidateLine(grid);
            horizontalAim.InvalidateLine(grid);
            // Both lines snap to the grid and span its full width or full height.
            verticalAim.EndPoint.X = verticalAim.StartPoint.X = grid.snapX(X);
            horizontalAim.EndPoint.Y = horizontalAim.StartPoint.Y = grid.snapY(Y);
            horizontalAim.EndPoint.X = grid.Width;
            verticalAim.EndPoint.Y = grid.Height;
        }

        public void adjustDeltaLabel(int X, int Y)
        {
            int deltaX;
            int deltaY;
            // Places the label 5 pixels right of the line's end point and one label height plus 5
            // above it. Past the right edge, the label is pinned to that edge and moved two label
            // heights down, below the point. A negative Y is clamped to 0.
            deltaX = (int)grid.LineBeingDrawn.EndPoint.X + 5;
            deltaY = (int)grid.LineBeingDrawn.EndPoint.Y - deltaLabel.Height - 5;

            if (deltaX >= grid.Width)
            {
                deltaX = grid.Width - deltaLabel.Width;
                deltaY += 2 * deltaLabel.Height;
            }
            if (deltaY <= 0)
                deltaY = 0;
            deltaLabel.Location = new Point(deltaX, deltaY);
            // The text is the line's horizontal length at 100 units per WidthDivision, truncated.
            // A 35-pixel span with WidthDivision 14 shows 250.
            int timeDelta = (int)(100f * grid.LineBeingDrawn.deltaX() / grid.WidthDivision);
            this.setDeltaText(timeDelta.ToString());
            deltaLabel.BringToFront();
        }

        public void showDelta()
        {
            this.deltaLabel.Visible = true;
        }

        public void hideDelta()
        {
            this.deltaLabel.Visible = false;
        }

        public void setDeltaText(string text)
        {
            this.deltaLabel.Text = text;
        }
    }
}
