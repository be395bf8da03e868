/*
 * Holds a diagram's plotted lines and keeps three views in step: the full list, per-pen-colour
 * lists in sepByColor, and the lines drawn in the primary device's default colour. Adding a line
 * also links it to existing lines of the same colour that share an end point, through StartConnect
 * and EndConnect, and removing a line clears links that point to it. The hit-test helpers build on
 * Line.distance and on unconnected ends to snap mouse points. drawLines sorts by left X, shades
 * spans between an increasing line and the next vertical one per colour, paints each Hatch, then
 * draws the lines.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ExperiScope
{
    public class LineCollection
    {
        private List<Line> lines;
        private Grid grid;
        /// <summary>
        /// Maps a pen Color to a List&lt;Line&gt; of that colour; entries are created on first use
        /// in addLine and stay even when their list empties.
        /// </summary>
        private Hashtable sepByColor;
        /// <summary>
        /// Filled only when a grid with a primary device was given, with lines whose colour equals
        /// that device's default colour.
        /// </summary>
        private List<Line> primaries;

        public Hashtable SepByColor
        {
            get { return sepByColor; }
        }

        public List<Line> PrimaryLines
        {
            get { return primaries; }
        }

        public int Count
        {
            get { return lines.Count; }
        }

        public List<Line> Lines
        {
            get { return lines; }
        }

        public LineCollection(Grid gridIn)
        {
            sepByColor = new Hashtable();
            lines = new List<Line>();
            grid = gridIn;
            primaries = new List<Line>();
        }

        public LineCollection()
        {
            sepByColor = new Hashtable();
            lines = new List<Line>();
            primaries = new List<Line>();
        }

        /// <summary>
        /// Sentinel (-1,-1) meaning no point. LastPoint and findClosestEndPoint return it when
        /// nothing is found, and the end-point searches measure from it as their first best
        /// distance.
        /// </summary>
        private static PointF nullPoint = new PointF(-1.0f, -1.0f);

        public PointF LastPoint
        {
            get
            {
                // Walks backwards so the latest ordinary line wins, skipping TwoHandedLine
                // entries; once Sort has run, latest means furthest right by left X rather than
                // last added.
                for (int i = lines.Count - 1; i >= 0; i--)
                {
                    if (!(lines[i] is TwoHandedLine))
                        return lines[i].EndPoint;
                }
                return nullPoint;
            }
        }

        public void Add(Line l)
        {
            addLine(l);
        }

        public Line this[int i]
        {
            get { return lines[i]; }
        }

        private void addLine(Line l)
        {
            // Primary membership is recorded before the zero-length check, so a degenerate line
            // can sit in PrimaryLines without being in lines.
            if (grid != null && grid.PrimaryDevice != null && l.Pen.Color == grid.PrimaryDevice.DefaultColor)
                PrimaryLines.Add(l);

            // Zero-length lines, where start equals end, get no colour group and no connections,
            // and are not stored.
            if (!l.StartPoint.Equals(l.EndPoint))
            {
                if (sepByColor.ContainsKey(l.Pen.Color))
                    ((List<Line>)sepByColor[l.Pen.Color]).Add(l);
                else
                {
                    sepByColor.Add(l.Pen.Color, new List<Line>());
                    ((List<Line>)sepByColor[l.Pen.Color]).Add(l);
                }

                // Each existing line of the same colour is tested once, and the first matching end
                // pair wins for it. A later match overwrites the new line's StartConnect or
                // EndConnect, so when several lines touch the same end, the last one in list order
                // is kept.
                foreach (Line line in lines)
                {
                    if (line.Pen.Color == l.Pen.Color)
                    {
                        // Example: new (0,0)-(0,5) against existing (0,5)-(3,5): only the new end
                        // equals the existing start, so the third branch sets new.EndConnect and
                        // existing.StartConnect. Points must match exactly, as floats.
                        if (l.StartPoint.Equals(line.StartPoint))
                        {
                            l.StartConnect = line;
                            line.StartConnect = l;
                        }
                        else if (l.StartPoint.Equals(line.EndPoint))
                        {
                            l.StartConnect = line;
                            line.EndConnect = l;
                        }
                        else if (l.EndPoint.Equals(line.StartPoint))
                        {
                            l.EndConnect = line;
                            line.StartConnect = l;
                        }
                        else if (l.EndPoint.Equals(line.EndPoint))
                        {
                            l.EndConnect = line;
                            line.EndConnect = l;
                        }
                    }
                }

                // Appended only after the pass, so the new line is never compared with itself.
                lines.Add(l);
            }
        }

        public void Sort()
        {
            lines.Sort(compareLines);
        }

        private int compareLines(Line line1, Line line2)
        {
            // Orders by the smaller X of each line's two ends; List.Sort is not stable, so lines
            // with equal left X may swap places.
            return Math.Min(line1.StartPoint.X, line1.EndPoint.X).CompareTo(Math.Min(line2.StartPoint.X, line2.EndPoint.X));
        }

        public void Remove(Line l)
        {
            removeLine(l);
        }

        public bool Contains(Line l)
        {
            return lines.Contains(l);
        }

        public void Clear()
        {
            lines.Clear();
            sepByColor.Clear();
            primaries.Clear();
        }

        private int comparePoints(PointF point1, PointF point2)
        {
            return (int)(point1.X - point2.X);
        }

        private void removeLine(Line l)
        {
            // The colour key is kept even if its list becomes empty; drawLines skips empty groups.
            if (sepByColor.ContainsKey(l.Pen.Color))
                ((List<Line>)sepByColor[l.Pen.Color]).Remove(l);
            primaries.Remove(l);
            // Every line whose StartConnect or EndConnect points at the removed line is unlinked;
            // the removed line's own links are left as they were.
            foreach (Line line in lines)
            {
                if (line.StartConnect != null && line.StartConnect.Equals(l))
                    line.StartConnect = null;
                if (line.EndConnect != null && line.EndConnect.Equals(l))
                    line.EndConnect = null;
            }
            lines.Remove(l);
        }

        public List<Line>.Enumerator GetEnumerator()
        {
            return lines.GetEnumerator();
        }

        /// <summary>
        /// Finds the closest line and returns it. If no lines found within the search distance, 
        /// null is returned.
        /// </summary>
        /// <param name="X">X value of reference point</param>
        /// <param name="Y">Y value of reference point</param>
        /// <param name="withInThisDistance">Distance to search, if a line is found that is within this distance, it will be returned</param>
        /// <returns>The Line closest to the given point, or null</returns>
        public Line findClosest(float X, float Y, float withInThisDistance)
        {
            // minDistance stays -1 until a non-negative distance is seen, and negative results
            // from Line.distance are never taken.
            float minDistance = -1;
            float temp = -1;
            Line closest = null;
            foreach (Line l in lines)
            {
                temp = l.distance(X, Y);
                if (minDistance == -1 || temp < minDistance)
                    if (temp >= 0)
                    {
                        minDistance = temp;
                        closest = l;
                    }
            }
            // Example: distances 30, 12 and 40 with a limit of 25 give 12, so the second line is
            // returned; with a limit of 10 the result is null.
            return (minDistance < withInThisDistance && minDistance >= 0) ? closest : null;
        }

        /// <summary>
        /// Takes the point assumed to be trying to be clicked on and snaps it to the closest point on a line if its close enough,
        /// if not the point is simply returned.
        /// </summary>
        /// <param name="X">X coordinate of potential point</param>
        /// <param name="Y">Y coordinate of potential point</param>
        /// <returns>
        /// Closest point on line if line found, otherwise a point with the same coordinates given
        /// </returns>
        public PointF snapToClosest(float X, float Y)
        {

            // Searches within 25 units. A TwoHandedLine hit is not snapped, so the raw point comes
            // back.
            Line l = findClosest(X, Y, 25);
            if (l != null && !(l is TwoHandedLine))
                return l.snapTo(X, Y);
            else
                return new PointF(X, Y);
        }

        public PointF[] Points
        {
            get
            {
                // Two entries per line, start then end, in the current list order; a shared point
                // appears once for each line that has it.
                PointF[] points = new PointF[lines.Count * 2];
                for (int i = 0; i < lines.Count; i++)
                {
                    points[2 * i] = lines[i].StartPoint;
                    points[2 * i + 1] = lines[i].EndPoint;
                }
                return points;
            }
        }

        public PointF findClosestEndPoint(float X, float Y)
        {
            // Looks again at both ends of the line chosen by findClosestEndLine and returns the
            // nearer unconnected end, or nullPoint if neither beats the distance to (-1,-1).
            PointF point = nullPoint;
            Line line = findClosestEndLine(X, Y);
            if (line != null)
            {
                if (line.StartConnect == null &&
                    Line.distanceBetweenPoints(X, Y, line.StartPoint.X, line.StartPoint.Y) <
                    Line.distanceBetweenPoints(X, Y, point.X, point.Y))
                    point = line.StartPoint;
                if (line.EndConnect == null &&
                    Line.distanceBetweenPoints(X, Y, line.EndPoint.X, line.EndPoint.Y) <
                    Line.distanceBetweenPoints(X, Y, point.X, point.Y))
                    point = line.EndPoint;
            }
            return point;
        }

        public Line findClosestEndLine(float X, float Y)
        {
            PointF point = nullPoint;
            Line foundLine = null;
            foreach (Line line in lines)
            {
                // Only free ends count, meaning ends with no StartConnect or EndConnect. The best
                // distance starts as the distance to (-1,-1), so an end farther from the query
                // than that point is not chosen.
                if (line.StartConnect == null &&
                    Line.distanceBetweenPoints(X, Y, line.StartPoint.X, line.StartPoint.Y) <
                    Line.distanceBetweenPoints(X, Y, point.X, point.Y))
                {
                    point = line.StartPoint;
                    foundLine = line;
                }
                if (line.EndConnect == null &&
                    Line.distanceBetweenPoints(X, Y, line.EndPoint.X, line.EndPoint.Y) <
                    Line.distanceBetweenPoints(X, Y, point.X, point.Y))
                {
                    point = line.EndPoint;
                    foundLine = line;
                }
            }
            return foundLine;
        }

        public void drawLines(Graphics graphics, int offsetX, int offsetY)
        {
            // Lines with an end whose Y exceeds hBottom are not drawn; without a grid the bound is
            // Grid.DEFAULT_DOUBLE_HEIGHT.
            float hBottom = Grid.DEFAULT_DOUBLE_HEIGHT;
            if (grid != null)
            {
                hBottom = grid.BottomY;
            }
            // Sorts the main list in place, which sets the drawing order below; the per-colour
            // lists keep their insertion order.
            Sort();

            // Shared by every colour group in this call, so each Hatch is painted at most once per
            // call.
            List<Hatch> paintedHatches = new List<Hatch>();

            foreach (List<Line> ls in sepByColor.Values)
            {
                if (ls.Count > 0)
                {
                    // The group's first line picks the branch: the first loop runs when there is
                    // no grid or that line starts at or above grid.BottomDomLineY.
                    if (grid == null || ls[0].StartPoint.Y <= grid.BottomDomLineY)
                    {
                        // Loops with y = 0 at the top
                        for (int i = 0; i < ls.Count; i++)
                        {
                            // For each increasing, non-two-handed line, scan forward in the same
                            // colour to the next vertical line, stopping at a TwoHandedLine. The
                            // shaded rectangle runs from this line's X to that line's X, with this
                            // line's top and height.
                            if (ls[i].Increase && !(ls[i] is TwoHandedLine))
                            {
                                int j;
                                for (j = i + 1; j < ls.Count && !ls[j].isVertical() && !(ls[j] is TwoHandedLine); j++)
                                { }
                                if (j < ls.Count && ls[j].isVertical() && !(ls[j].Hatch != null && ls[i].Hatch != null && (ls[i].Hatch == null || ls[j].Hatch == ls[i].Hatch)))
                                    using (HatchBrush hatchBrush = new HatchBrush(HatchStyle.Percent10, ls[i].Pen.Color, Color.Transparent))
                                        graphics.FillRectangle(hatchBrush, ls[i].StartPoint.X + offsetX, Math.Min(ls[i].StartPoint.Y, ls[i].EndPoint.Y) + offsetY, ls[j].StartPoint.X - ls[i].StartPoint.X, ls[i].height());
                            }
                        }
                    }
                    else
                    {
                        // Loops with y = 0 at the bottom
                        for (int i = 0; i < ls.Count; i++)
                        {
                            if (ls[i].Increase && !(ls[i] is TwoHandedLine))
                            {
                                int j;
                                for (j = i + 1; j < ls.Count && !ls[j].isVertical() && !(ls[j] is TwoHandedLine); j++)
                                { }
                                // Here the span is skipped when both lines belong to the same
                                // Hatch, which fills that area itself through paintTo.
                                if (j < ls.Count && ls[j].isVertical() && !(ls[j].Hatch != null && ls[i].Hatch != null && ls[j].Hatch == ls[i].Hatch))
                                    using (HatchBrush hatchBrush = new HatchBrush(HatchStyle.Percent10, ls[i].Pen.Color, Color.Transparent))
                                        graphics.FillRectangle(hatchBrush, ls[i].StartPoint.X + offsetX, Math.Min(ls[i].StartPoint.Y, ls[i].EndPoint.Y) + offsetY, ls[j].StartPoint.X - ls[i].StartPoint.X, ls[i].height());
                            }
                        }
                    }
                    // This loop sits inside the colour loop, so each line is drawn again for every
                    // non-empty colour group.
                    for (int i = 0; i < lines.Count; i++)
                    {
                        if (lines[i].Hatch != null && !paintedHatches.Contains(lines[i].Hatch))
                        {
                            lines[i].Hatch.paintTo(graphics, offsetX, offsetY);
                            paintedHatches.Add(lines[i].Hatch);
                        }
                        // A line is drawn only if both ends lie within hBottom, and it has no
                        // Hatch or its hatch's second line starts less than 1 unit in X from the
                        // first line's end.
                        if ((lines[i].StartPoint.Y <= hBottom && lines[i].EndPoint.Y <= hBottom) && (lines[i].Hatch == null || Math.Abs(lines[i].Hatch.SecondConnected.StartPoint.X - lines[i].Hatch.FirstConnected.EndPoint.X) < 1))
                            lines[i].drawLine(graphics, offsetX, offsetY);
                    }
                    // Primary device lines are drawn over the rest after each group's pass.
                    if (grid != null && grid.PrimaryDevice != null)
                        foreach (Line l in grid.PrimaryDevice.Lines)
                            l.drawLine(graphics, offsetX, offsetY);
                }
            }
        }
    }
}
