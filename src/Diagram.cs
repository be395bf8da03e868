/*
 * Shows the grids of one or more patterns stacked top to bottom under a ruler, each with a scale
 * panel in the left margin and a device key to its right. Scrolling works by moving every child
 * control by hand whenever a scroll bar's value changes. addGrid places and wires each grid, and
 * its Resize and LocationChanged handlers keep the device key beside it and refit both scroll
 * ranges. setUpPolygons must be called again after grids are added, since painting pairs
 * polygons[i] with grids[i] and grids[i + 1]. OnPaint draws titles, polygons and alignment bars on
 * the form behind its children, and paintTo draws the same picture unscrolled and scaled for
 * printing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace ExperiScope
{
    /// <summary>
    /// The window that holds the grids of one or more patterns, one under the other,
    /// with the ruler at the top and the scale, device key and title of each grid.
    /// </summary>
    public class Diagram : Form
    {
        /// <summary>
        /// Static, so one value for every diagram; grid_Moved puts each device key this many pixels
        /// below its grid's top.
        /// </summary>
        public static int HeightDivision = 15;

        // Ruler and ScalePanel assume the grids start here
        private const int LEFT_MARGIN = 50;
        // room above a grid for its title and category
        private const int TITLE_SPACE = 35;

        private TaxonomyWindow window;
        private List<Grid> grids;
        private List<PolygonCollection> polygons;
        private Ruler ruler;
        private HScrollBar horizScroll;
        private VScrollBar vertScroll;
        /// <summary>
        /// Both offsets are the negated scroll bar value, so zero or negative; children sit at
        /// their unscrolled position plus the offset, and code that wants unscrolled coordinates
        /// subtracts it.
        /// </summary>
        private int horizontalScrollOffset;
        private int verticalScrollOffset;
        /// <summary>
        /// Alignment bar positions in unscrolled x; -1 means no bar, and OnPaint draws only values
        /// of zero or more.
        /// </summary>
        private int stationaryAlignmentX;
        private int alignmentX;
        private Pen alignmentPen;

        public Diagram()
        {
            grids = new List<Grid>();
            polygons = new List<PolygonCollection>();
            stationaryAlignmentX = alignmentX = -1;
            alignmentPen = new Pen(Color.SlateBlue, 1);
            Text = "Diagram";
            // ResizeRedraw repaints the whole form on a resize, so the alignment bars always reach
            // the new bottom edge.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);

            horizScroll = new HScrollBar();
            horizScroll.Dock = DockStyle.Bottom;
            horizScroll.ValueChanged += new EventHandler(horizScroll_ValueChanged);
            vertScroll = new VScrollBar();
            vertScroll.Dock = DockStyle.Right;
            vertScroll.ValueChanged += new EventHandler(vertScroll_ValueChanged);
            Controls.Add(horizScroll);
            Controls.Add(vertScroll);
            Size = new Size(600, 450);

            // Made after the scroll bars and before the first setScrollBarValues; addGrid measures
            // the first grid's position from ruler.Bottom.
            ruler = new Ruler(this);
            Controls.Add(ruler);
            // With no grids both content sizes are zero, so both bars start disabled.
            setScrollBarValues();
        }

        public TaxonomyWindow Window
        {
            get { return window; }
            set { window = value; }
        }

        public List<Grid> Grids
        {
            get { return grids; }
        }

        public Ruler Ruler
        {
            get { return ruler; }
        }

        public HScrollBar HorizScroll
        {
            get { return horizScroll; }
        }

        public VScrollBar VertScroll
        {
            get { return vertScroll; }
        }

        public int HorizontalScrollOffset
        {
            get { return horizontalScrollOffset; }
        }

        public int StationaryAlignmentX
        {
            get { return stationaryAlignmentX; }
            set { stationaryAlignmentX = value; Invalidate(); }
        }

        public int AlignmentX
        {
            set { alignmentX = value; Invalidate(); }
        }

        public void addGrid(Grid grid)
        {
            grid.Diagram = this;
            grid.ScalePanel = new ScalePanel(grid);

            // The first grid goes TITLE_SPACE below the ruler plus the vertical offset, so it
            // lands right even when the view is scrolled; each later grid goes TITLE_SPACE + 10
            // below the previous grid's Bottom, which already carries the offset. With the ruler
            // ending at y = 20 and no scrolling, the first grid's top is 55 and, if it is 200
            // tall, the second starts at 300.
            int top = ruler.Bottom + TITLE_SPACE + verticalScrollOffset;
            if (grids.Count > 0)
                top = grids[grids.Count - 1].Bottom + TITLE_SPACE + 10;
            grids.Add(grid);

            Controls.Add(grid);
            Controls.Add(grid.ScalePanel);
            Controls.Add(grid.DeviceKey);
            // The grid starts LEFT_MARGIN right of the scrolled left edge, and its scale panel is
            // placed at that edge, inside the margin.
            grid.Location = new Point(LEFT_MARGIN + horizontalScrollOffset, top);
            grid.ScalePanel.Left = horizontalScrollOffset;
            // Both events go to grid_Moved, which is also called once here so the key is placed
            // and the ranges refit before any event fires.
            grid.Resize += new EventHandler(grid_Moved);
            grid.LocationChanged += new EventHandler(grid_Moved);
            grid_Moved(grid, EventArgs.Empty);

            // Each BringToFront puts its control over all others, so afterwards the vertical
            // scroll bar is topmost, then the horizontal one, the ruler, the category label and
            // the scale panel, and grids scrolled under them are covered.
            grid.ScalePanel.BringToFront();
            grid.CategoryLabel.BringToFront();
            ruler.BringToFront();
            horizScroll.BringToFront();
            vertScroll.BringToFront();
        }

        // the device key stays beside its grid, and the scroll bars follow the grids' extent
        private void grid_Moved(object sender, EventArgs e)
        {
            // Only grids are wired to this handler, so the cast holds.
            Grid grid = (Grid)sender;
            grid.DeviceKey.Location = new Point(grid.Right + 10, grid.Top + HeightDivision);
            setScrollBarValues();
            Invalidate();
        }

        public void setScrollBarValues()
        {
            int width = 0, height = 0;
            foreach (Grid grid in grids)
            {
                // Extents are measured unscrolled by subtracting the negative offsets: the width
                // reaches 20 pixels past the rightmost device key, the height 20 pixels past the
                // lowest grid.
                width = Math.Max(width, grid.DeviceKey.Right + 20 - horizontalScrollOffset);
                height = Math.Max(height, grid.Bottom + 20 - verticalScrollOffset);
            }
            // The visible length leaves out the other bar's thickness, since the bars are docked
            // along the bottom and right edges.
            setRange(horizScroll, width, ClientSize.Width - vertScroll.Width);
            setRange(vertScroll, height, ClientSize.Height - horizScroll.Height);
        }

        private static void setRange(ScrollBar bar, int content, int visible)
        {
            // Clamping to 1 keeps LargeChange positive when the client area shrinks to nothing.
            visible = Math.Max(visible, 1);
            // Maximum is at least the visible length, so short content gets a bar whose thumb
            // fills it; the bar is enabled only when content overflows.
            bar.Maximum = Math.Max(content, visible);
            bar.LargeChange = visible;
            bar.Enabled = content > visible;
            // A WinForms scroll bar reaches at most Maximum - LargeChange + 1, so Value is pulled
            // back when the range shrinks, which raises ValueChanged and scrolls the controls
            // back. Content 800 with 550 visible gives Maximum 800, LargeChange 550 and a top
            // value of 251.
            bar.Value = Math.Min(bar.Value, bar.Maximum - bar.LargeChange + 1);
        }

        private void horizScroll_ValueChanged(object sender, EventArgs e)
        {
            // delta is the new offset minus the old one: going from value 0 to 100 gives offset
            // -100 and moves the controls 100 pixels left.
            int delta = -horizScroll.Value - horizontalScrollOffset;
            horizontalScrollOffset = -horizScroll.Value;
            // Device keys are skipped because moving a grid raises LocationChanged and grid_Moved
            // then puts its key beside it; shifting the key here as well would move it twice.
            foreach (Control control in Controls)
                if (!(control is ScrollBar) && !(control is DeviceKey))
                    control.Left += delta;
            // The ruler moves left with the grids, so it is widened by the same amount to keep
            // reaching the form's right edge; at value 100 it becomes Width + 100 wide.
            ruler.Width = Width - horizontalScrollOffset;
            Invalidate();
        }

        private void vertScroll_ValueChanged(object sender, EventArgs e)
        {
            int delta = -vertScroll.Value - verticalScrollOffset;
            verticalScrollOffset = -vertScroll.Value;
            // The ruler is left out here, so it stays at the top while the grids scroll vertically
            // under it.
            foreach (Control control in Controls)
                if (!(control is ScrollBar) && control != ruler && !(control is DeviceKey))
                    control.Top += delta;
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Guards against a resize that comes before the constructor has created the scroll
            // bars.
            if (horizScroll != null)
                setScrollBarValues();
        }

        /// <summary>
        /// Finds the shaded differences between each two consecutive grids.
        /// </summary>
        public void setUpPolygons()
        {
            // Clearing first lets this be called again as grids are added, without keeping
            // polygons for older pairs.
            polygons.Clear();
            // n grids give n - 1 collections and a single grid gives none; polygons[i] lies
            // between grids[i] and grids[i + 1].
            for (int i = 0; i + 1 < grids.Count; i++)
                polygons.Add(new PolygonCollection(grids[i], grids[i + 1], this));
        }

        public void resetStationaryAlignmentBar()
        {
            stationaryAlignmentX = -1;
            Invalidate();
        }

        public void resetMovingAlignmentBar()
        {
            alignmentX = -1;
            Invalidate();
        }

        /// <summary>
        /// Puts every grid back at the margin and clears the alignment bars.
        /// </summary>
        public void resetAlignment()
        {
            foreach (Grid grid in grids)
                grid.resetAlignment(LEFT_MARGIN);
            ruler.reset();
            resetStationaryAlignmentBar();
            resetMovingAlignmentBar();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            for (int i = 0; i < grids.Count; i++)
            {
                Grid grid = grids[i];
                if (grid.Title != null)
                    e.Graphics.DrawString(grid.Title, Font, Brushes.Black, grid.Left, grid.Top - TITLE_SPACE + 5);
                // A polygon index that exists means a next grid exists; the shading runs from this
                // grid's bottom edge to the next grid's top.
                if (i < polygons.Count)
                    polygons[i].paintTo(e.Graphics, grid.Left, grid.Bottom, grids[i + 1].Left, grids[i + 1].Top);
            }
            // Bars are stored unscrolled, so the offset is added; each runs from under the ruler
            // to the bottom of the client area.
            foreach (int x in new int[] { stationaryAlignmentX, alignmentX })
                if (x >= 0)
                    e.Graphics.DrawLine(alignmentPen, x + horizontalScrollOffset, ruler.Bottom,
                        x + horizontalScrollOffset, ClientSize.Height);
        }

        /// <summary>
        /// Paints the whole diagram, from its first grid's title down, scaled to fit availableWidth.
        /// </summary>
        public void paintTo(Graphics graphics, int offsetX, int offsetY, int availableWidth)
        {
            // width starts at 1 so an empty diagram cannot divide by zero; it is measured
            // unscrolled to the rightmost device key.
            int width = 1, top = 0;
            foreach (Grid grid in grids)
                width = Math.Max(width, grid.DeviceKey.Right - horizontalScrollOffset);
            // top moves the first grid's title band to y = 0 of the output, so the first grid is
            // drawn at y = TITLE_SPACE.
            if (grids.Count > 0)
                top = grids[0].Top - TITLE_SPACE;
            // The picture is only ever shrunk: 1800 pixels of content in 1200 available gives a
            // scale of 0.667, while narrower content keeps 1.
            float scale = Math.Min(1f, (float)availableWidth / width);
            graphics.TranslateTransform(offsetX, offsetY);
            graphics.ScaleTransform(scale, scale);

            for (int i = 0; i < grids.Count; i++)
            {
                Grid grid = grids[i];
                int x = grid.Left - horizontalScrollOffset, y = grid.Top - top;
                grid.PaintTo(graphics, x, y);
                grid.DeviceKey.paintTo(graphics, grid.DeviceKey.Left - horizontalScrollOffset, grid.DeviceKey.Top - top);
                if (grid.Title != null)
                    graphics.DrawString(grid.Title, Font, Brushes.Black, x, y - TITLE_SPACE + 2);
                if (i < polygons.Count)
                    polygons[i].paintTo(graphics, x, y + grid.Height,
                        grids[i + 1].Left - horizontalScrollOffset, grids[i + 1].Top - top);
            }
            // Clears the translation and scaling, together with any transform the caller had set
            // on the Graphics beforehand.
            graphics.ResetTransform();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Refreshes the tree's node colours whenever this diagram becomes active; the window
            // or its tree may be missing, so both are checked.
            if (window != null && window.Tree != null)
                window.Tree.setNodeColors();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Takes each grid out of its matching node's GridsShown, so viewing that node later
            // builds a new grid rather than finding this closed one.
            foreach (Grid grid in grids)
                if (grid.Data.MatchingNode != null)
                    grid.Data.MatchingNode.GridsShown.Remove(grid);
            // A diagram made without a window has no list to leave.
            if (window != null)
                window.removeDiagram(this);
            base.OnFormClosed(e);
        }
    }
}
