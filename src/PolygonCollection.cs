/*
 * Builds light-gray trapezoids that link matching vertical lines of two grids, then paints them.
 * The constructor stores both grids and the diagram and runs findDifferences. That method collects
 * the qualifying vertical lines from each grid's primary device, pairs them by index and converts
 * their X positions through screen coordinates into diagram space. Each trapezoid keeps only X
 * values relative to its grid's location, so paintTo adds the caller's offsets and fixed Y values
 * when drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ExperiScope
{
    public class PolygonCollection
    {
        private SolidBrush brush;
        /// <summary>
        /// Filled only by findDifferences; each call appends to the list without clearing it.
        /// </summary>
        private List<Trapezoid> polygons;
        private Grid top;
        private Grid bottom;
        private Diagram diagram;

        public PolygonCollection(Grid top, Grid bottom, Diagram diagram)
        {
            brush = new SolidBrush(Color.LightGray);
            polygons = new List<Trapezoid>();

            this.top = top;
            this.bottom = bottom;
            this.diagram = diagram;
            findDifferences();
        }

        /// <summary>
        /// Each trapezoid's top edge lies on topOffsetY and its bottom edge on bottomOffsetY, and
        /// the stored X values are shifted by the matching X offsets.
        /// </summary>
        public void paintTo(Graphics graphics, int topOffsetX, int topOffsetY, int bottomOffsetX, int bottomOffsetY)
        {
            foreach(Trapezoid t in polygons)
            {
                Point[] poly = new Point[4];

                poly[0] = new Point(t.upperLeft + topOffsetX, topOffsetY);
                poly[1] = new Point(t.upperRight + topOffsetX, topOffsetY);
                poly[2] = new Point(t.lowerRight + bottomOffsetX, bottomOffsetY);
                poly[3] = new Point(t.lowerLeft + bottomOffsetX, bottomOffsetY);

                graphics.FillPolygon(brush, poly);
            }
        }

        public void findDifferences()
        {
            List<Line> topTensionChangeLines = getTensionChangeLines(top);
            List<Line> bottomTensionChangeLines = getTensionChangeLines(bottom);
            
            List<Line> smallList;
            List<Line> largeList;
            if (topTensionChangeLines.Count <= bottomTensionChangeLines.Count)
            {
                smallList = topTensionChangeLines;
                largeList = bottomTensionChangeLines;
            }
            else
            {
                smallList = bottomTensionChangeLines;
                largeList = topTensionChangeLines;
            }

            // Lines are used two at a time. With 5 and 7 lines, i takes 0 and 2, giving two
            // trapezoids, and the fifth line stays unpaired. Indexing both lists stays in range
            // because each holds at least smallList.Count lines.
            for (int i = 0; i < smallList.Count - 1; i += 2)
            {
                Point topLeft = diagram.PointToClient(top.PointToScreen(Point.Round(new PointF(topTensionChangeLines[i].StartPoint.X, top.Height))));
                Point topRight = diagram.PointToClient(top.PointToScreen(Point.Round(new PointF(topTensionChangeLines[i + 1].StartPoint.X, top.Height))));
                Point bottomLeft = new Point(diagram.PointToClient(bottom.PointToScreen(Point.Round(new PointF(bottomTensionChangeLines[i].StartPoint.X, bottom.Height)))).X, bottom.Top - 5);
                Point bottomRight = new Point(diagram.PointToClient(bottom.PointToScreen(Point.Round(new PointF(bottomTensionChangeLines[i + 1].StartPoint.X, bottom.Height)))).X, bottom.Top - 5);

                Point upperLeft = topLeft;
                Point upperRight = topRight;
                // The swap keeps left below right, whatever order the grid lists its lines in.
                if (topLeft.X > topRight.X)
                {
                    upperLeft = topRight;
                    upperRight = topLeft;
                }
                Point lowerLeft = bottomLeft;
                Point lowerRight = bottomRight;
                if (bottomLeft.X > bottomRight.X)
                {
                    lowerLeft = bottomRight;
                    lowerRight = bottomLeft;
                }

                // Only X is kept. Subtracting each grid's location makes the values relative to
                // that grid, and paintTo's offsets undo this.
                polygons.Add(new Trapezoid(upperLeft.X - top.Location.X, upperRight.X - top.Location.X, 
                    lowerLeft.X - bottom.Location.X, lowerRight.X - bottom.Location.X));
            }
        }

        private List<Line> getTensionChangeLines(Grid grid)
        {
            List<Line> result = new List<Line>();
            if (grid.PrimaryDevice != null)
                foreach (Line line in grid.PrimaryDevice.Lines)
                    if (float.IsInfinity(line.slope) && grid is TwoHandedGrid && !((TwoHandedGrid)grid).isNonDominant(line))
                        result.Add(line);
            return result;
        }
    }
}
