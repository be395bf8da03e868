/*
 * Keeps the rectangle the user drags over one grid and the lines and ActionIcons picked with it,
 * so they can be moved as a group or deleted. While dragging, Location and Size describe the raw
 * drag; collectItems then takes the items inside, and adjust fits the rectangle to their bounds.
 * MouseDown records a snapped start point, and each MouseMove shifts the group by the snapped
 * distance since the previous call. invalidate repaints the rectangle with a 3-pixel margin and is
 * called before and after each change so both the old and the new outline are redrawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ExperiScope
{
    /// <summary>
    /// The rectangle the user right-drags over a grid, and the lines and icons inside it,
    /// which can then be moved together or deleted.
    /// </summary>
    public class Selection
    {
        private Grid grid;
        private bool allowDraw;
        private Point location;
        private Size size;
        /// <summary>
        /// Snapped mouse position at the previous MouseDown or MouseMove; MouseMove measures each
        /// step from it.
        /// </summary>
        private Point lastPoint;
        private List<Line> lines;
        private List<ActionIcon> icons;
        private Pen pen;

        public Selection(Grid grid)
        {
            this.grid = grid;
            this.lines = new List<Line>();
            this.icons = new List<ActionIcon>();
            this.pen = new Pen(Color.SlateGray, 1);
            this.pen.DashStyle = DashStyle.Dash;
        }

        public bool AllowDraw
        {
            get { return allowDraw; }
            set { allowDraw = value; }
        }

        public Point Location
        {
            get { return location; }
            set { location = value; }
        }

        public Size Size
        {
            get { return size; }
            set { size = value; }
        }

        /// <summary>
        /// The selected area, whichever way it was dragged.
        /// </summary>
        public Rectangle Rectangle
        {
            get
            {
                // Size may be negative after dragging up or left: location (100, 80) with size
                // (-40, 30) gives a rectangle at (60, 80), 40 by 30.
                return new Rectangle(Math.Min(location.X, location.X + size.Width),
                    Math.Min(location.Y, location.Y + size.Height),
                    Math.Abs(size.Width), Math.Abs(size.Height));
            }
        }

        public void clear()
        {
            // Invalidated first, while the rectangle still has its size, so the old dashed outline
            // is erased; Location is kept.
            invalidate();
            lines.Clear();
            icons.Clear();
            size = Size.Empty;
            allowDraw = false;
        }

        public bool isEmpty()
        {
            // Empty means no items are selected, whatever the rectangle's size.
            return lines.Count == 0 && icons.Count == 0;
        }

        /// <summary>
        /// Takes the grid's lines and icons that lie inside the rectangle.
        /// </summary>
        public void collectItems()
        {
            Rectangle rect = Rectangle;
            // The 3-pixel margin lets items lying on the edge count; a line needs both rounded
            // ends inside, an icon only its center.
            rect.Inflate(3, 3);
            foreach (Line line in grid.Lines)
                if (rect.Contains(Point.Round(line.StartPoint)) && rect.Contains(Point.Round(line.EndPoint)))
                    lines.Add(line);
            foreach (ActionIcon icon in grid.Icons)
                if (rect.Contains(icon.Center))
                    icons.Add(icon);
        }

        public void selectSingleItem(Line line)
        {
            lines.Add(line);
            adjust();
        }

        /// <summary>
        /// Fits the rectangle around what is selected.
        /// </summary>
        public void adjust()
        {
            // An empty selection keeps the dragged rectangle as it is.
            if (isEmpty())
                return;
            invalidate();
            Rectangle bounds = Rectangle.Empty;
            foreach (Line line in lines)
                bounds = union(bounds, Line.generateSurroundingRectangle(line.StartPoint, line.EndPoint, 6));
            foreach (ActionIcon icon in icons)
                bounds = union(bounds, icon.Bounds);
            location = bounds.Location;
            size = bounds.Size;
            invalidate();
        }

        private static Rectangle union(Rectangle a, Rectangle b)
        {
            // Rectangle.Union with an empty rectangle would stretch the result to (0, 0), so the
            // first rectangle is taken as it is.
            return a.IsEmpty ? b : Rectangle.Union(a, b);
        }

        public void invalidate()
        {
            Rectangle rect = Rectangle;
            rect.Inflate(3, 3);
            grid.Invalidate(rect, true);
        }

        public void MouseDown(Point p)
        {
            lastPoint = Point.Round(grid.snapPoint(p.X, p.Y));
        }

        /// <summary>
        /// Moves everything selected by the snapped distance the mouse went since the last call,
        /// the selected icons with their connector lines, and the selected lines with their icons.
        /// </summary>
        public void MouseMove(Point p)
        {
            Point point = Point.Round(grid.snapPoint(p.X, p.Y));
            // With lastPoint (40, 60) and a snapped point (50, 60), dx is 10 and dy 0; a move that
            // snaps to the same point returns without repainting.
            int dx = point.X - lastPoint.X, dy = point.Y - lastPoint.Y;
            if (dx == 0 && dy == 0)
                return;
            // Copies, so the selection itself stays unchanged: the connector of each selected icon
            // is added, then every icon on any moved line, and the Contains checks keep each item
            // once so nothing moves twice.
            List<Line> movedLines = new List<Line>(lines);
            List<ActionIcon> movedIcons = new List<ActionIcon>(icons);
            foreach (ActionIcon icon in icons)
                if (icon.Connector != null && !movedLines.Contains(icon.Connector))
                    movedLines.Add(icon.Connector);
            foreach (Line line in movedLines)
                foreach (ActionIcon icon in line.Icons)
                    if (!movedIcons.Contains(icon))
                        movedIcons.Add(icon);

            invalidate();
            foreach (Line line in movedLines)
                line.shift(0, 0, dx, dy);
            foreach (ActionIcon icon in movedIcons)
                icon.Location = new Point(icon.Location.X + dx, icon.Location.Y + dy);
            // location is a field, so Offset changes it in place and the rectangle follows the
            // items.
            location.Offset(dx, dy);
            lastPoint = point;
            invalidate();
        }

        /// <summary>
        /// Removes what is selected from the grid.
        /// </summary>
        public void delete()
        {
            // Each line is taken from the grid and from the Lines of every device that holds it.
            foreach (Line line in lines)
            {
                grid.removeLine(line);
                foreach (Device device in grid.Devices)
                    if (device.Lines.Contains(line))
                        device.Lines.Remove(line);
            }
            foreach (ActionIcon icon in icons)
            {
                // Icons are child controls of the grid, so they leave both its Controls and its
                // Icons list.
                grid.Controls.Remove(icon);
                grid.Icons.Remove(icon);
            }
            clear();
            grid.Invalidate();
        }

        public void paintTo(Graphics graphics)
        {
            // Dashed outline, without the 3-pixel margin that invalidate adds.
            graphics.DrawRectangle(pen, Rectangle);
        }
    }
}
